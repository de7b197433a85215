/*
 * Writes log lines to "IPS OPC Server App.log" in the application data folder; the static
 * constructor opens it once for appending. Before each write the file size is checked. Past
 * 3,000,000 bytes, the file is copied to a time-stamped name, deleted and reopened empty. The size
 * check and the write share one lock and are flushed at once, and any failure is silently dropped.
 */
using System;
using System.IO;

using ABB.Robotics.Paint.Logging;
using ici;

namespace IPSOPCServerApp
{
    class LogFile
    {
        static string _path;
        static StreamWriter _logFile;
        static readonly object _lock = new object();

        static LogFile()
        {
            _path = Path.Combine(OPCServerApp.strIPSAppDataPath, @"IPS OPC Server App.log");
            CreateFile();
        }

        static void CreateFile()
        {           
            _logFile = new StreamWriter(_path, true);
        }

        public static void ShowMsg(
            string nodePath,
            DateTime logTimestamp,
            Log.Severity logSeverity,
            string logSource,
             string logMessage)
        {
            // Joins severity, source and message into one line; nodePath is not written.
            AppendToLog(logTimestamp, String.Format("{0}: {1}: - {2}", logSeverity, logSource, logMessage));
        }       

        static void AppendToLog(DateTime ts, string msg)
        {
            try
            {
                lock (_lock)
                {
                    if (_logFile == null)
                    {
                        CreateFile();
                    }
                    DeleteFileIfMaximumSizeReached();
                    // Stamped with the message's own time (ts) in 12-hour form.
                    _logFile.WriteLine(ts.ToString("MM/dd/yyyy hh:mm:ss.fff tt") + ": " + msg);
                    _logFile.Flush();
                }
            }

            catch (Exception)
            {
                // Ignore redundant log message exception
            }
        }

        static void DeleteFileIfMaximumSizeReached()
        {
            if (_logFile != null && _logFile.BaseStream.Length > 3000000)  // 3MB
            {
                _logFile.Close();
                // A delete or reopen that throws leaves null, not the closed writer, so the next
                // write opens the file again.
                _logFile = null;
                try
                {
                    // Replacing '/' and ':' makes the current time usable in a file name, so a
                    // time such as 10:05:00 becomes 10-05-00.
                    string strDateTime = System.DateTime.Now.ToString();
                    strDateTime = strDateTime.Replace('/', '-');
                    strDateTime = strDateTime.Replace(':', '-');
                    string filePath = Path.Combine(OPCServerApp.strIPSAppDataPath, "IPS OPC Server App-" + strDateTime + ".log");
                    File.Copy(_path, filePath);
                }
                catch (Exception)
                {
                    // Ignore any exceptions
                }

                try
                {
                    File.Delete(_path);
                }
                catch (Exception)
                {
                    // Still held open elsewhere: it is emptied when it is reopened below.
                }
                _logFile = new StreamWriter(_path, false);

                // Written through AppendToLog again; the reopened file is nearly empty, so the
                // size check passes and the call does not recurse further.
                AppendToLog(System.DateTime.Now, "Log file was truncated as the file size was > 3 MB");
            }

        }

    }

}
