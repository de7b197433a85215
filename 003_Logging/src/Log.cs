/*
 * The log that the program and the client library write to. The static Msg and Exception calls
 * build one MsgType and hand it to the Show method of every Log instance made so far; a class that
 * derives from Log (such as the program's LogHub) overrides Show to route the messages on.
 */
using System;
using System.Collections.Generic;

namespace ABB.Robotics.Paint.Logging
{
    public struct MsgType
    {
        public DateTime timestamp;
        public Log.Severity severity;
        public string source;
        public string message;
    }

    public class Log
    {
        /// <summary>
        /// 0 is no severity. Warn, Note and debug name the same levels as Warning, Notice and Debug.
        /// </summary>
        public enum Severity
        {
            Application = 1,
            Error,
            Warning,
            Warn = Warning,
            Notice,
            Note = Notice,
            Informational,
            Low,
            Debug,
            debug = Debug
        }

        private static readonly List<Log> _logs = new List<Log>();

        public Log()
        {
            lock (_logs)
                _logs.Add(this);
        }

        public virtual void Show(List<MsgType> messages)
        {
        }

        public static void Msg(Severity severity, string source, string format, params object[] args)
        {
            MsgType msg = new MsgType();
            msg.timestamp = DateTime.Now;
            msg.severity = severity;
            msg.source = source;
            msg.message = args.Length > 0 ? string.Format(format, args) : format;
            Show(msg);
        }

        public static void Msg(Severity severity, string message)
        {
            Msg(severity, string.Empty, message);
        }

        public static void Exception(Exception ex)
        {
            Msg(Severity.Error, ex.GetType().Name, ex.Message);
        }

        /// <summary>
        /// Hands one message to every Log instance.
        /// </summary>
        public static void Show(MsgType msg)
        {
            Log[] logs;
            lock (_logs)
                logs = _logs.ToArray();
            foreach (Log log in logs)
                log.Show(new List<MsgType> { msg });
        }
    }
}
