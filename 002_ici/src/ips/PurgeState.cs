/*
 * Purge states run from Initializing to PurgingComplete, followed by NonEx.
 */
namespace ici.ips
{
	public enum PurgeState { Initializing, WaitingForHighFlow, Purging, WaitingForNormalFlow, PurgingComplete, NonEx }
}
