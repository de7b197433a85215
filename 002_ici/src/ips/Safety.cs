using ABB.Robotics.Paint.Logging;

namespace ici.ips
{
    /// <summary>
    /// This class is used to access Safety. Not all of the methods in the class description are implemented,
    /// only the ones need to access Safety and for Debug.
    /// </summary>
    public static class Safety
    {
        internal static Existing IsSafetyExisting(IciNode host)
        {
            var ret = cmd.execute(host,264, (byte)0); // use: 264.0
            return ToExisting(ret);
        }

        internal static Existing IsPurgeExisting(IciNode host)
        {
            var ret = cmd.execute(host, 264, (byte)1); // use: 264.1
            return ToExisting(ret);
        }  

        private static Existing ToExisting(string result)
        {
            if (result == null)
            {
                return Existing.True;
            }
            else if (result == cmd.false_return)
            {
                return Existing.False;
            }
            else
            {
                Log.Msg(Log.Severity.Warning, "Safety:  264.x : 'get .. existing' failed!");
                return Existing.Unknown;
            }
        }
    }
}
