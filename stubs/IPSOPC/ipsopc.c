/*
 * STAND-IN for IPSOPC.exe, the OPC server that the program starts from its folder and ends by
 * process name. The real server cannot be had here; this one only stays running until it is
 * ended, so that starting, finding and stopping it can be seen.
 */
#include <unistd.h>

int main(void)
{
	for (;;)
		pause();
}
