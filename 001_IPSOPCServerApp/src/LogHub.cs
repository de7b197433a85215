/*
 * Collects log messages from the controller client node and routes them to the on-screen list and
 * the log file. The static constructor runs once, the first time LogHub is touched. It subscribes
 * to the client node's log and elog events and saves the language setting. Both events go through
 * distribute, which drops elog messages and replaces the source with a fixed label.
 */
using System;
using System.Collections.Generic;

using ABB.Robotics.Paint.Logging;
using ici;

namespace IPSOPCServerApp
{
    class LogHub : Log
    {
        public static void Send(Log.Severity sev, string source, string message)
        {
            MsgType msgt = new MsgType();
            msgt.timestamp = DateTime.Now;
            msgt.severity = sev;
            msgt.source = source;
            msgt.message = message;
            Log.Show(msgt);
        }
                                
        static LogHub _loghub;
        static LogHub()
        {
            _loghub = new LogHub();

            ici.IciClientNode.Instance.OnLogMessage += new OnLogMessageDelegate(ici_OnLogMessage);
            ici.IciClientNode.Instance.OnElogMessage += new OnElogMessageDelegate(ici_OnElogMessage);

            //Updating the language in config file, so that client utilities is able to launch in the local language.
            OPCServerApp.SaveLanguageToConfigFile();

        }

        /// <summary>
        /// Overrides Log.Show so that each queued message is handed to ici.LogMessage.Distribute.
        /// </summary>
        public override void Show(List<MsgType> messages)
        {
            foreach (MsgType msg in messages)
            {
                ici.LogMessage.Distribute(msg);
            }
        }

        static void distribute(
            IciNode node,
            DateTime timestamp,
            Log.Severity severity,
            string source,
            string message)
        {           
            try
            {
                string strNodePath = OPCServerApp.GetFriendlyNodePath(node);

                // Elog events always carry the source "elog", so they stop here. A plain log
                // message whose own source is "elog" is dropped too.
                if (source != "elog")
                {
                    LogView.ShowMsg(strNodePath, timestamp, severity, "IPS OPC Server", message);
                    // Exceptions from the node-path lookup or either sink are swallowed below, so
                    // a failing logger never reaches the event source.
                    LogFile.ShowMsg(strNodePath, timestamp, severity, "IPS OPC Server", message);
                }
            }
            catch (Exception)
            {
                // ignore - logger exception
            }
        }

        static void ici_OnLogMessage(IciNode node, ici.LogMessage msg)
        {
            distribute(node, msg.TimeStamp, msg.Severity, msg.Source, msg.Message);
        }

        static void ici_OnElogMessage(IciNode node, ElogMessage msg)
        {
            distribute(node, msg.TimeStamp, msg.Severity, "elog", msg.ToString());
        }
    }
}
