/*
 * Reads a node's CPU uptime through a native system-parameter command and derives the node's
 * startup time from it in local clock time.
 */
using System;
using native = ici.util.native;
using cmd = ici.util.cmd;
using util = ici.util;

namespace ici
{
    public class NodeInfo
    {
        public static TimeSpan GetUptime(IciNode node)
        {
            // The result starts out holding the expected type, and after the call it is read back
            // as a UInt32 count of seconds; the command's status goes to util.ThrowIciRes.
            object result = typeof(UInt32);
            util.ThrowIciRes(cmd.execute(node, 0x0101, (byte)ici.ips.sys_parm_nr.CPU_uptime, ref result));

            return TimeSpan.FromSeconds((UInt32)result);
        }

        public static DateTime GetStartupTime(IciNode node)
        {
            // Subtracts the uptime from the local time now, so an uptime of 3600 seconds gives a
            // startup one hour ago.
            return DateTime.Now - GetUptime(node);
        }
    }
}
