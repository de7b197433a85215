/*
 * Manages the IPS controller connections behind an external OPC server process and keeps them in
 * step with config.xml in the common application data folder. Initialize loads the language and
 * the stored controllers and creates a live ips.IPS object for each. It then hooks node state
 * changes and launches IPSOPC.exe if no such process is running; Terminate kills it. Two static
 * dictionaries hold the shared state: live controllers mapped to their connection names, and
 * connection names mapped to Connection records whose userevent marks a pending file change. Add
 * and remove calls update these dictionaries. When asked to persist, they set ConfigChanged so
 * SaveControllersToConfigFile writes the pending entries, and OnServerEvent subscribers hear of
 * each added, removed or changed controller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using System.Xml;


using ABB.Robotics.Paint.Logging;
using ici;
using ici.ips;
using ips = ici.ips;
using ABB.Robotics.Paint;



namespace IPSOPCServerApp
{
    /// <summary>
    /// Every member is static, so the class acts as one process-wide hub. Its dictionaries are
    /// shared by all callers, and every write to them locks on the dictionary object itself.
    /// </summary>
    public class OPCServerApp
    {
        /// <summary>
        /// Application Parameters
        /// </summary>


        public static string strIPSAppDataPath = Path.Combine(
            // At Startup, ApplicationData is the common application data
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "ABB Industrial IT/Robotics IT/IPS OPC Server");

        /// <summary>
        /// Used both as the log source name and as the friendly name returned for the top-level
        /// client node.
        /// </summary>
        public static string strApplicationName = "IPSOPCServerApp";


        /// <summary>
        /// Live controller objects, keyed by instance and mapped to the connection name they were
        /// added under. GetFriendlyName and both FindIPS overloads read it.
        /// </summary>
        private static Dictionary<ips.IPS, string> m_ipsconnectionlist = new Dictionary<ips.IPS, string>();
        /// <summary>
        /// Configured connections keyed by connection name. An entry marked Removed stays here
        /// until SaveControllersToConfigFile has deleted it from the file.
        /// </summary>
        private static Dictionary<string, Connection> m_ipsConfigConnectionlist = new Dictionary<string, Connection>();

        /// <summary>
        /// Full path of config.xml. It is set by Initialize, so every load and save method depends
        /// on Initialize having run first.
        /// </summary>
        private static string m_ConfigFile;

        /// <summary>
        /// Connection is a struct, so reading an entry from the dictionary yields a copy. Any
        /// change must be stored back through the indexer, as CreateConnection and RemoveConnection
        /// do.
        /// </summary>
        private struct Connection
        {
            public string ConnectionName;
            /// <summary>
            /// Set to the same value as ConnectionName wherever a Connection is built here.
            /// </summary>
            public string OldConnectionName;
            /// <summary>
            /// The address is kept as text. It is parsed back with ConvertIPAddressFromString and
            /// compared as text when looking for duplicates.
            /// </summary>
            public string ConnectionAddress;
            public string IPSAppName;
            public string IPSAppVersion;
            /// <summary>
            /// Pending file action. Added entries are appended by the next save unless their
            /// address is already in the file. Removed entries are deleted from the file and from
            /// the dictionary. Configured entries are left as they are.
            /// </summary>
            public UserEvent userevent;
        }
        /// <summary>
        /// Event Handler
        /// </summary>
        public delegate void ServerEventHandler(ips.IPS ips, ServerEvent evt);
        /// <summary>
        /// Reported through OnServerEvent: Added after CreateConnection succeeds, Removed from
        /// RemoveConnection, and Changed when a registered controller's main node changes state.
        /// </summary>
        public enum ServerEvent
        {
            Added,
            Removed,
            Changed
        }

        /// <summary>
        /// configchanged event is triggered if a configuration in OPC server is changed
        /// </summary>
        public enum UserEvent
        {
            Added,
            Removed,
            Changed,
            Configured,
        }

        /// <summary>
        /// Handlers run synchronously on whichever thread calls the add, remove or state-change
        /// path. FireServerEvent skips the call when nobody has subscribed.
        /// </summary>
        public static event ServerEventHandler OnServerEvent;

        /// <summary>
        /// Segment placed after the friendly name at the root of every built node path, for example
        /// "Robot1.Nodes".
        /// </summary>
        private const string NODES_PATH = "Nodes";
        public static string PIBversionstat = string.Empty;

        ///
        /// OPC Server Application Initialize & Terminate functions
        /// 
        /// 
        public static string PIBVersionStat
        {
            get {return PIBversionstat;}
            set { PIBversionstat = value;}
        }

        //server application "Configuration Changed" parameters
        private static Boolean m_bConfigChanged = false;

        /// <summary>
        /// Gate for SaveControllersToConfigFile. It is set true by CreateConnection and
        /// RemoveConnection when they persist, and cleared only after a save finishes without an
        /// exception.
        /// </summary>
        public static Boolean ConfigChanged
        {
            get {return m_bConfigChanged;}
            set{m_bConfigChanged=value;}
        }

        //Local vairable to store the Language infomation
        private static string m_Language="en";

        /// <summary>
        /// store the language
        /// </summary>
        public static string Language
        {
            get {return m_Language;}
            set{m_Language=value;}

        }

        /// <summary>
        /// Kept as text and written verbatim into SubScrPollTime by SaveCommunicationToConfigFile.
        /// </summary>
        private static string m_Polltime="1000";

        public static string PollTime
        {
            get { return m_Polltime; }
            set { m_Polltime = value; }

        }



        /// <summary>
        /// Sets the config path, loads the language settings before the controllers, attaches the
        /// state-change handler and finally launches the OPC server executable from configPath. The
        /// vendor argument is only logged.
        /// </summary>
        public static void Initialize(string configPath, Version version, string vendor, string description)
        {
            LogHub.Send(Log.Severity.Application, strApplicationName, String.Format("Vendor - {0}", vendor));

            /// get configuration
            m_ConfigFile = Path.Combine(strIPSAppDataPath, "config.xml");

            // Loading the settings first means LanguageSupport is initialized before any
            // controller is added and logged.
            LoadSettingsFromConfigFile();
            // Creates a live IPS for each stored connection and fills both dictionaries. A missing
            // or empty file just returns false, and start-up continues.
            LoadControllersFromConfigFile();

            /// initialize the OPC server and the IPS device nodes
            IciClientNode.Instance.OnStateChange += new OnStateChangeDelegate(IciNode_OnStateChange);
            IciClientNode.Instance.SignalUpdateRate = 0;
            // Called once by hand with the top-level node. The handler ignores that node, so this
            // fires no server event.
            IciNode_OnStateChange(IciClientNode.Instance, IciClientNode.Instance.State, NodeState.Idle);


            // start the OPC server
            StartOPCServer(configPath);

        }

        /// <summary>
        /// Kills every process named IPSOPC, not only one started here. Any failure is ignored,
        /// such as a process that has already exited.
        /// </summary>
        public static void StopOPCServer()
        {
            try
            {
                foreach (Process i in Process.GetProcessesByName("IPSOPC"))
                {
                    i.Kill();
                }
                // Kill does not wait for the process to end, so the one-second pause gives the
                // killed servers time to exit before the caller goes on.
                Thread.Sleep(1000);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Failures, including a failed launch, are logged rather than thrown, so Initialize
        /// continues.
        /// </summary>
        public static void StartOPCServer(string configPath)
        {
            try
            {

                String ipsopcExePath = Path.Combine(configPath, "IPSOPC.exe");

                // The server starts only when IPSOPC.exe exists in configPath and no process named
                // IPSOPC is running, so a second call does not start a second instance.
                if (OPCServerFileAvailable(ipsopcExePath) && (OPCServerGetStatus() == OPCServerStatus.Stopped))
                {


                    // Disposing the Process object releases only its handle; the launched server
                    // keeps running.
                    using (Process p = new Process()
                    {
                        StartInfo = new ProcessStartInfo(ipsopcExePath)
                    })
                    {

                        // The server runs with a hidden window and no console window.
                        p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        p.StartInfo.CreateNoWindow = true;
                        p.Start();


                    }

                }
            }


            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        private enum OPCServerStatus
        {
            Running,
            Stopped
        }

        /// <summary>
        /// Any process named IPSOPC counts as Running, wherever its executable lives.
        /// </summary>
        private static OPCServerStatus OPCServerGetStatus()
        {
            Process[] Processes;

            Processes = Process.GetProcessesByName("IPSOPC");
            if (Processes.Length > 0)
            {
                return OPCServerStatus.Running;
            }
            else
            {
                return OPCServerStatus.Stopped;
            }

        }

        private static Boolean OPCServerFileAvailable(String IpsOPCExePath)
        {
            return File.Exists(IpsOPCExePath);
        }





        /// <summary>
        /// Reloads the stored controllers and logs the start. Errors are logged and swallowed.
        /// </summary>
        private static void startup(object arg)
        {
            try
            {
                // get configuration
                LoadControllersFromConfigFile();


                //log started
                LogHub.Send(Log.Severity.Application, strApplicationName, "Starting OPC interfaces");
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Called from Main after the main form closes. It stops every IPSOPC process.
        /// </summary>
        public static void Terminate()
        {
            // Shutdown the OPC server
            StopOPCServer();
        }
        public static void Terminate1()
        {
        }


        /// <summary>
        /// event task to noticfy OPC create/delete IPS controller events to OPC client
        /// </summary>
        /// <param name="ips"></param>
        /// <param name="evt"></param>
        private static void FireServerEvent(ips.IPS ips, ServerEvent evt)
        {
            if (OnServerEvent != null)
            {
                OnServerEvent(ips, evt);
            }
        }



        /// <summary>
        /// Root of the node tree. Controller nodes sit under it, and the path helpers below stop
        /// climbing when they reach it.
        /// </summary>
        public static IciNode GetTopNode()
        {
            return IciClientNode.Instance;
        }

        /// <summary>
        /// add a new IPS controller connection
        /// </summary>
        /// <param name="connectionName"></param>
        /// <param name="connectionAddress"></param>
        public static Boolean AddConnection(string connectionName, IPAddress connectionAddress, Boolean configSaved)
        {
         
            // Same as CreateConnection, including its return value.
            return CreateConnection(connectionName, connectionAddress, configSaved);
                
           
        }
        /// <summary>
        /// create new OPC connection to IPS
        /// </summary>
        /// <param name="connectionName"></param>
        /// <param name="connectionAddress"></param>
        public static Boolean CreateConnection(string connectionName, IPAddress connectionAddress, Boolean configSaved)
        {

            // connectionAddress must not be null. ToString runs here, outside the try, so a null
            // address throws to the caller.
            LogHub.Send(Log.Severity.Application, strApplicationName, "IPS controller named '" + connectionName + "' with address '" + connectionAddress.ToString() + "' has been added.");


            try
            {
                // connect to IPS
                ips.IPS ips = new ips.IPS(connectionAddress);

               // The controller is registered before any event fires, so handlers can resolve its
               // name through GetFriendlyName or FindIPS.
               lock (m_ipsconnectionlist)
                {
                    m_ipsconnectionlist.Add(ips, connectionName);
                }
                // Only user-initiated adds persist. Loading from the file passes false because
                // those entries are already in the config dictionary and in the file.
                if (configSaved)
                {
                    Connection conn;

                    conn.ConnectionName = conn.OldConnectionName = connectionName;
                    conn.ConnectionAddress = connectionAddress.ToString();
                    // The app name and version come from the live controller when it reports them.
                    // For a new name the fallback lookup finds no config entry yet, so they can be
                    // empty strings.
                    conn.IPSAppName = GetIPSAppName(ips, connectionName);
                    conn.IPSAppVersion = GetIPSAppVersion(ips, connectionName);
                    conn.userevent = UserEvent.Added;
                    lock (OPCServerApp.m_ipsConfigConnectionlist)
                    {
                        // Dictionary.Add throws ArgumentException for a name that is already
                        // configured. The general catch below then returns false.
                        m_ipsConfigConnectionlist.Add(connectionName, conn);
                    }
                    // The flag must be set before the save, because SaveControllersToConfigFile
                    // does nothing while ConfigChanged is false.
                    OPCServerApp.ConfigChanged = configSaved;
                    SaveControllersToConfigFile();
                    // After the save the entry is switched to Configured, so a later save does not
                    // try to append it again. The struct copy is stored back through the indexer.
                    conn.userevent = OPCServerApp.UserEvent.Configured;
                    lock (OPCServerApp.m_ipsConfigConnectionlist)
                    {
                        m_ipsConfigConnectionlist[connectionName] = conn;
                    }

                }

                Thread.Sleep(200);
                FireServerEvent(ips, ServerEvent.Added);
                

                return true;
            }
            catch (System.NullReferenceException ex)
            {
                Log.Exception(ex);
                if (ex.Message.Contains("failed") && ex.Message.Contains(connectionAddress.ToString()))
                {
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any other exception, such as a duplicate name, is logged, and the method falls
                // through to return false.
                LogHub.Send(Log.Severity.Application, "Exception", "Exception");
                ABB.Robotics.Paint.Logging.Log.Exception(ex);
            }
            return false;
        }


        /// <summary>
        /// refresh the existing OPC connection
        /// </summary>
        public static void RefreshConnections()
        {
            // The config dictionary is locked and enumerated while AddConnection runs with
            // configSaved false. That path never writes to this dictionary, so the enumeration
            // stays valid. Each call creates a new live IPS for the entry.
            lock (OPCServerApp.m_ipsConfigConnectionlist)
            {
                foreach (KeyValuePair<string, Connection> i in OPCServerApp.m_ipsConfigConnectionlist)
                {

                    OPCServerApp.AddConnection(i.Key, ConvertIPAddressFromString(i.Value.ConnectionAddress), false);
                }
            }
        }

        /// <summary>
        /// remove IPS connection from the OPC server side
        /// </summary>
        /// <param name="ips"></param>
        public static void RemoveConnection(ips.IPS ips, string connectionName, Boolean configSaved)
        {
            // The friendly name is looked up before the controller leaves the live dictionary;
            // after removal it would come back as an empty string.
            LogHub.Send(Log.Severity.Application, strApplicationName, "IPS controller named '" + GetFriendlyName(ips) + "' with address '" + ips.Address.ToString() + "' has been removed.");

            lock (OPCServerApp.m_ipsconnectionlist)
            {
                m_ipsconnectionlist.Remove(ips);
            }
            // Subscribers are told of the removal whether or not the change is persisted.
            FireServerEvent(ips, ServerEvent.Removed);

            if (configSaved)
            {
                // A name with no config entry changes nothing on disk.
                if (m_ipsConfigConnectionlist.ContainsKey(connectionName))
                {
                    // The entry is only marked Removed here. SaveControllersToConfigFile then
                    // deletes its Connection node by name and drops it from the dictionary.
                    Connection conn = m_ipsConfigConnectionlist[connectionName];
                    conn.userevent = UserEvent.Removed;
                    OPCServerApp.ConfigChanged = configSaved;
                    lock (OPCServerApp.m_ipsConfigConnectionlist)
                    {
                        m_ipsConfigConnectionlist[connectionName] = conn;
                    }
                    SaveControllersToConfigFile();

                }
            }

        }




        /// <summary>
        /// remove all items from IPS controller that's is removed
        /// </summary>
        /// <param name="ips"></param>
        private static void RemoveItems(ips.IPS ips)
        {
        }



        private static IPAddress ConvertIPAddressFromString(string addr)
        {
            IPAddress ip;

            if (!IPAddress.TryParse(addr, out ip))
            {
                return IPAddress.None;
            }
            return ip;
        }
        /// <summary>
        /// Writes PollTime into /Config/IpsOPCServer/SubScrPollTime, creating the Config and
        /// IpsOPCServer elements when absent. Any error, including a missing config.xml, is logged
        /// and nothing is saved.
        /// </summary>
        public static void SaveCommunicationToConfigFile()
        {

            try
            {


                XmlDocument mDoc = new XmlDocument();
                // Load needs config.xml to exist already; this method does not create the file.
                mDoc.Load(m_ConfigFile);


                XmlNode xNode_connectCfg = mDoc.SelectSingleNode("/Config/IpsOPCServer");
                if (xNode_connectCfg == null)
                {
                    // <Config> node
                    XmlNode root = mDoc.SelectSingleNode("Config");
                    if (root == null)
                    {
                        root = mDoc.CreateElement("Config");
                        mDoc.AppendChild(root);
                    }

                    // <IpsOPCServer> node
                    xNode_connectCfg = root.SelectSingleNode("IpsOPCServer");
                    if (xNode_connectCfg == null)
                    {
                        xNode_connectCfg = mDoc.CreateElement("IpsOPCServer");
                        root.AppendChild(xNode_connectCfg);
                    }
                }
                // SubScrPollTime
                XmlNode xNode_pollTime = xNode_connectCfg.SelectSingleNode("SubScrPollTime");
                if (xNode_pollTime == null)
                {
                    xNode_pollTime = mDoc.CreateElement("SubScrPollTime");

                }
                xNode_pollTime.InnerText = PollTime;

                // When the element already exists, AppendChild moves it to the end of IpsOPCServer
                // instead of adding a second copy.
                xNode_connectCfg.AppendChild(xNode_pollTime);

                mDoc.Save(m_ConfigFile);

                LogHub.Send(Log.Severity.Application, strApplicationName, "Communication settings saved.");

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

        }

        /// <summary>
        /// If the IpsOPCServer node is absent, Language and LanguageSupport are left untouched. If
        /// the node exists without a Language element, the indexer yields null and the resulting
        /// exception falls back to English, as a missing or unreadable file does.
        /// </summary>
        public static void LoadSettingsFromConfigFile()
        {
            XmlDocument mDoc = new XmlDocument();
            try
            {
                mDoc.Load(m_ConfigFile);


                XmlNode xNode_connectCfg = mDoc.SelectSingleNode("/Config/IpsOPCServer");
                if (xNode_connectCfg != null)
                {
                    //Language
                    Language = xNode_connectCfg["Language"].InnerText;
                    LanguageSupport.Init(Language);

                }


            }
            catch (Exception)
            {
                //Enhancements to Language
                LanguageSupport.Init("en");
            }

        }




        /// <summary>
        /// Here a missing IpsOPCServer node leads to SelectSingleNode being called on null, which
        /// throws and falls back to English. A missing Language element also gives English but
        /// leaves the Language property unchanged.
        /// </summary>
        public static void LoadLanguageFromConfigFile()
        {

            try
            {


                XmlDocument mDoc = new XmlDocument();
                mDoc.Load(m_ConfigFile);


                XmlNode xNode_connectCfg = mDoc.SelectSingleNode("/Config/IpsOPCServer");
                XmlNode xNode_language = xNode_connectCfg.SelectSingleNode("Language");
                if (xNode_language != null)
                {


                    Language = xNode_language.InnerText;

                    LanguageSupport.Init(Language);
                }
                else
                {
                    LanguageSupport.Init("en");
                }

                LogHub.Send(Log.Severity.Application, strApplicationName, "Language settings loaded.");

            }
            catch (Exception)
            {
                //Enhancements to Language
                LanguageSupport.Init("en");
            }

        }
        /// <summary>
        /// save language to the configuration file
        /// </summary>
        public static void SaveLanguageToConfigFile()
        {

            // Creates Config and IpsOPCServer as needed, stores Language and applies it through
            // LanguageSupport before saving. Any failure, on load or save, leaves LanguageSupport
            // set to English while the Language property keeps the new value.
            try
            {

                XmlDocument mDoc = new XmlDocument();
                mDoc.Load(m_ConfigFile);


                XmlNode xNode_connectCfg = mDoc.SelectSingleNode("/Config/IpsOPCServer");
                if (xNode_connectCfg == null)
                {
                    // <Config> node
                    XmlNode root = mDoc.SelectSingleNode("Config");
                    if (root == null)
                    {
                        root = mDoc.CreateElement("Config");
                        mDoc.AppendChild(root);
                    }

                    // <IpsOPCServer> node
                    xNode_connectCfg = root.SelectSingleNode("IpsOPCServer");
                    if (xNode_connectCfg == null)
                    {
                        xNode_connectCfg = mDoc.CreateElement("IpsOPCServer");
                        root.AppendChild(xNode_connectCfg);
                    }
                }

                // Language
                XmlNode xNode_language = xNode_connectCfg.SelectSingleNode("Language");
                if (xNode_language == null)
                {
                    xNode_language = mDoc.CreateElement("Language");

                }
                xNode_language.InnerText = Language;

                // AppendChild moves an existing Language element rather than duplicating it, as in
                // SaveCommunicationToConfigFile.
                xNode_connectCfg.AppendChild(xNode_language);

                LanguageSupport.Init(Language);

                mDoc.Save(m_ConfigFile);

                LogHub.Send(Log.Severity.Application, strApplicationName, "Language settings saved.");

            }

            catch (Exception)
            {
                //Enhancements to Language
                LanguageSupport.Init("en");
            }
        }

        /// <summary>
        /// load IPS controller's configuration from application configuration file(config.xml)
        /// </summary>
        /// <returns></returns>
        public static Boolean LoadControllersFromConfigFile()
        {
            // Returns false when the file cannot be loaded, has no Connection nodes, or every
            // counted add failed; otherwise it returns true.
            XmlDocument mDoc = new XmlDocument();
            try
            {


                mDoc.Load(m_ConfigFile);

                Connection conn;
                int configuredCount = mDoc.SelectNodes("/Config/Connections/Connection").Count;
                if (configuredCount == 0)
                {

                    LogHub.Send(Log.Severity.Application, strApplicationName, "No controllers configured.");
                    return false;

                }


                int addconn_failcount = 0;

                //* Connection list order is based on connection added order

                foreach (XmlNode xNodeConn in mDoc.SelectNodes("/Config/Connections/Connection"))
                {
                    try
                    {
                        // A node missing the Name attribute, or an Address, IPSAppName or
                        // IPSVersion element, throws inside this per-node try. It is then logged
                        // and skipped.
                        conn.ConnectionName = conn.OldConnectionName = xNodeConn.Attributes["Name"].Value;
                        conn.ConnectionAddress = xNodeConn["Address"].InnerText;
                        conn.IPSAppName = xNodeConn["IPSAppName"].InnerText;
                        conn.IPSAppVersion = xNodeConn["IPSVersion"].InnerText;
                        conn.userevent = UserEvent.Configured;
                        lock (OPCServerApp.m_ipsConfigConnectionlist)
                        {
                            // A duplicate name throws here, so that node is skipped before any
                            // live connection is made. Calling this method again therefore skips
                            // every node already loaded.
                            m_ipsConfigConnectionlist.Add(conn.ConnectionName, conn);
                        }
                        // Only a false return from AddConnection counts as a failure; nodes
                        // skipped by an exception above are not counted.
                        if (!(AddConnection(conn.ConnectionName, ConvertIPAddressFromString(conn.ConnectionAddress), false)))
                        {
                            addconn_failcount += 1;
                        }


                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex);
                    }


                }

                LogHub.Send(Log.Severity.Application, strApplicationName, "Controller settings loaded.");
                // Every node must fail for false. With 3 configured and 3 failed adds it logs the
                // network message and returns false; with 3 configured and 2 failed it returns
                // true.
                if (configuredCount == addconn_failcount)
                {
                    LogHub.Send(Log.Severity.Error, strApplicationName, "Please check Network Connection.");
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// Does nothing and returns false unless ConfigChanged is set. Otherwise it applies the
        /// pending Added and Removed entries to the file and returns true, or shows a message box
        /// and returns false on error.
        /// </summary>
        public static Boolean SaveControllersToConfigFile()
        {
            if (OPCServerApp.ConfigChanged)
            {
                XmlDocument mDoc = new XmlDocument();
                try
                {
                    // A missing file is first created with a declaration, a Config root and an
                    // empty Connections element, then saved. A new file therefore has the
                    // /Config/Connections section used below.
                    if (!File.Exists(m_ConfigFile))
                    {
                        // Create XML declaration node
                        XmlNode xmlDecl = mDoc.CreateNode(XmlNodeType.XmlDeclaration, "", "");
                        mDoc.AppendChild(xmlDecl);

                        // Create Config
                        XmlElement xmlConfigure = mDoc.CreateElement("", "Config", "");
                        mDoc.AppendChild(xmlConfigure);

                        // Create Connections
                        XmlElement xmlConnections = mDoc.CreateElement("", "Connections", "");
                        // Item(1) is the Config element, because the declaration is child 0.
                        mDoc.ChildNodes.Item(1).AppendChild(xmlConnections);
                        mDoc.Save(m_ConfigFile);
                    }
                    else
                    {


                        mDoc.Load(m_ConfigFile);

                    }

                    XmlNode nodeSection = mDoc.SelectSingleNode("/Config/Connections");

                    lock (OPCServerApp.m_ipsConfigConnectionlist)
                    { 
                        // ToList iterates a snapshot, so entries can be removed from the
                        // dictionary inside the loop.
                        foreach (KeyValuePair<string, Connection> i in m_ipsConfigConnectionlist.ToList())
                        {
                            if (i.Value.userevent == OPCServerApp.UserEvent.Added )
                            {
                                // An Added entry whose address already has a Connection node is
                                // not written again, even under a different name.
                                XmlNode search = FindConnectionByAddress(nodeSection, i.Value.ConnectionAddress);
                                if (search == null)
                                {
                                    XmlElement xmlConnection = mDoc.CreateElement("Connection");
                                    XmlAttribute xmlName = mDoc.CreateAttribute("Name");
                                    xmlName.Value = i.Key;
                                    xmlConnection.Attributes.Append(xmlName);

                                    XmlElement xmlAddress = mDoc.CreateElement("Address");
                                    xmlAddress.InnerText = i.Value.ConnectionAddress.ToString();
                                    xmlConnection.AppendChild(xmlAddress);


                                    XmlElement xmlIPSAppName = mDoc.CreateElement("IPSAppName");
                                    xmlIPSAppName.InnerText = (i.Value.IPSAppName).ToString();
                                    xmlConnection.AppendChild(xmlIPSAppName);

                                    XmlElement xmlIPSVersion = mDoc.CreateElement("IPSVersion");
                                    xmlIPSVersion.InnerText = (i.Value.IPSAppVersion).ToString();
                                    xmlConnection.AppendChild(xmlIPSVersion);


                                    nodeSection.AppendChild(xmlConnection);
                                    mDoc.Save(m_ConfigFile);

                                }

                            }
                            else if (i.Value.userevent == OPCServerApp.UserEvent.Removed )
                            {
                                XmlNode search = FindConnectionByName(nodeSection, i.Key);
                                if (search != null)
                                {
                                    nodeSection.RemoveChild(search);
                                }
                                // The file is saved after each entry it writes or removes, so
                                // entries handled before an exception stay on disk.
                                mDoc.Save(m_ConfigFile);
                                // A Removed entry leaves the dictionary only here, after the file
                                // no longer lists it.
                                m_ipsConfigConnectionlist.Remove(i.Key);


                            }

                        }
                    }


                    // Reached only if no exception occurred, so a failed save leaves ConfigChanged
                    // set for the next attempt.
                    ConfigChanged = false;

                }
                catch (Exception ex)
                {
                    string msg = ex.Message;
                    // The error is shown in a modal box on the calling thread instead of being
                    // logged.
                    MessageBox.Show(msg, "Failure to Save Controllers", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return false;
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// find the configured connection node with the given address
        /// </summary>
        /// <param name="nodeSection"></param>
        /// <param name="connectionAddress"></param>
        /// <returns></returns>
        private static XmlNode FindConnectionByAddress(XmlNode nodeSection, string connectionAddress)
        {
            // Compares the Address text exactly and returns the first matching Connection node, or
            // null.
            foreach (XmlNode xNodeConn in nodeSection.SelectNodes("Connection"))
            {
                XmlNode xNode_address = xNodeConn["Address"];
                if (xNode_address != null && xNode_address.InnerText == connectionAddress)
                {
                    return xNodeConn;
                }
            }
            return null;
        }

        /// <summary>
        /// find the configured connection node with the given name
        /// </summary>
        /// <param name="nodeSection"></param>
        /// <param name="connectionName"></param>
        /// <returns></returns>
        private static XmlNode FindConnectionByName(XmlNode nodeSection, string connectionName)
        {
            // Matches the Name attribute exactly, case included, and returns the first match, or
            // null.
            foreach (XmlNode xNodeConn in nodeSection.SelectNodes("Connection"))
            {
                XmlAttribute xName = xNodeConn.Attributes["Name"];
                if (xName != null && xName.Value == connectionName)
                {
                    return xNodeConn;
                }
            }
            return null;
        }



        /// <summary>
        /// return the name of the IPS controller, which the node belongs to
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        private static ips.IPS GetHostIPS(IciNode node)
        {
            // Climbs parent links up to the node directly under the top-level client node. That
            // node is then compared with each controller's MainNode.
            while ((node != null) && (node.ParentNode != IciClientNode.Instance))
            {
                node = node.ParentNode;
            }
            return FindIPS(node);
        }

        /// <summary>
        /// return the friendlyName of the controller
        /// </summary>
        /// <param name="ips"></param>
        /// <returns></returns>
        public static string GetFriendlyName(ips.IPS ips)
        {
            // Returns an empty string for null or for a controller no longer in the live
            // dictionary.
            lock (m_ipsconnectionlist)
            {
                return ((ips != null) && m_ipsconnectionlist.ContainsKey(ips))
                    ? m_ipsconnectionlist[ips]
                    : string.Empty;
            }
        }
        /// <summary>
        /// return the IPS app name
        /// </summary>
        /// <param name="ipsController"></param>
        /// <returns></returns>
        public static string GetIPSAppName(ips.IPS ipsController, string connectionName)
        {
            // Prefers the name reported by the live controller. If that is missing or empty, it
            // uses the value stored for connectionName in the config dictionary, and otherwise
            // returns an empty string.
            var ipsappname = "";
            if (ipsController != null && ipsController.MainNode != null && ipsController.MainNode.Application != null && ipsController.MainNode.Application.Name != null)
            {
                ipsappname = ipsController.MainNode.Application.Name;

            }
            if (string.IsNullOrEmpty(ipsappname))
            {
                lock (OPCServerApp.m_ipsConfigConnectionlist)
                {
                    if (m_ipsConfigConnectionlist.ContainsKey(connectionName))
                    {
                        ipsappname = (m_ipsConfigConnectionlist[connectionName].IPSAppName);
                    }
                }
            }

           return ipsappname;
        }
        /// <summary>
        /// returns the IPS app version
        /// </summary>
        /// <param name="ipsController"></param>
        /// <returns></returns>
        public static string GetIPSAppVersion(ips.IPS ipsController, string connectionName)
        {
            // Same order as GetIPSAppName: the live application version as text, then the stored
            // IPSAppVersion, then an empty string.
            string ipsappversion = string.Empty;
            if (ipsController != null && ipsController.MainNode != null && ipsController.MainNode.Application != null && ipsController.MainNode.Application.Version !=null )
            {
                ipsappversion = ipsController.MainNode.Application.Version.ToString();

            }
            if (string.IsNullOrEmpty(ipsappversion))
            {
                lock (OPCServerApp.m_ipsConfigConnectionlist)
                {
                    if (m_ipsConfigConnectionlist.ContainsKey(connectionName))
                    {
                        ipsappversion = (m_ipsConfigConnectionlist[connectionName].IPSAppVersion);
                    }
                }
            }

            return ipsappversion;
        }
        /// <summary>
        /// return the friendlyName for the given node
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        private static String GetFriendlyHostName(IciNode node)
        {
            // The top-level node is reported under the application name; any other node under the
            // friendly name of the controller it belongs to.
            if (node != IciClientNode.Instance)
            {
                return GetFriendlyName(GetHostIPS(node));
            }

            return strApplicationName;
        }

        /// <summary>
        /// return friendlyName of full node path
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public static String GetFriendlyNodePath(IciNode node)
        {
            // Gives the friendly host name followed by the node's AddressPath in braces. The
            // top-level node gets the application name with no braces.
            return GetFriendlyHostName(node) +
                   (node == IciClientNode.Instance ? string.Empty : " {" + node.AddressPath + "}");
        }

        private static String BuildNodeRoot(ips.IPS ips)
        {
            // For a controller named Robot1 this gives "Robot1.Nodes"; an unregistered controller
            // gives ".Nodes".
            return GetFriendlyName(ips) + string.Format(".{0}", NODES_PATH);
        }

        private static String BuildNodePath(ips.IPS ips, IciNode node)
        {
            IciNode parent = node.ParentNode;

            // Recurses up to the child of the top-level node, then appends each FullAddress with
            // dots turned into "·" and colons into dots. "a.b:c" becomes "a·b.c", so a top-level
            // child of Robot1 yields "Robot1.Nodes.a·b.c". Dots are replaced first so that dots
            // made from colons are kept.
            return ((parent != IciClientNode.Instance) ? BuildNodePath(ips, parent) : BuildNodeRoot(ips)) +
                   "." + node.FullAddress.Replace(".", "·").Replace(":", ".");
        }

        /// <summary>
        /// Check whether the address is already exists
        /// </summary>
        /// <param name="connectionAddress"></param>
        /// <returns></returns>
        public static Boolean IsAddressExists(string connectionAddress)
        {
            // Exact text comparison against the stored addresses, including entries marked Removed
            // that have not been saved yet.
            foreach (KeyValuePair<string, Connection> i in m_ipsConfigConnectionlist)
            {
                if (i.Value.ConnectionAddress == connectionAddress)
                {
                    return true;
                }
            }
            return false;

        }


        /// <summary>
        /// Check whether the Name is already exists
        /// </summary>
        /// <param name="nameConnection"></param>
        /// <returns></returns>
        public static Boolean IsNameExists(string connectionName)
        {
            // Case-sensitive, whereas FindIPS(string) ignores case.
            foreach (KeyValuePair<string, Connection> i in m_ipsConfigConnectionlist)
        {
        if (i.Value.ConnectionName == connectionName)
            {
                return true;
            }
        }
            return false;

        }
        /// <summary>
        /// find detailed IPS controller information by connection name
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static ips.IPS FindIPS(string name)
        {
            // Matches the connection name ignoring case and returns the first controller found, or
            // null. name must not be null.
            lock (m_ipsconnectionlist)
            {
                foreach (KeyValuePair<ips.IPS, string> i in m_ipsconnectionlist)
                {
                    if (i.Value.ToLower() == name.ToLower())
                    {
                        return i.Key;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// find detailed IPS controller information by node
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        private static ips.IPS FindIPS(IciNode node)
        {
            // Matches by MainNode reference, so only a controller's main node resolves here, not a
            // node below it.
            lock (m_ipsconnectionlist)
            {
                foreach (KeyValuePair<ips.IPS, string> i in m_ipsconnectionlist)
                {
                    if (i.Key.MainNode == node)
                    {
                        return i.Key;
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// Event to notify states change in ips node
        /// </summary>
        /// <param name="node"></param>
        /// <param name="newState"></param>
        /// <param name="oldState"></param>
        private static void IciNode_OnStateChange(IciNode node, NodeState newState, NodeState oldState)
        {
            // State changes of the top-level node are ignored. Other nodes are reported as Changed
            // only when they are the main node of a registered controller.
            if (node != IciClientNode.Instance)
            {
                try
                {
                    ips.IPS ips = FindIPS(node);

                    if (ips != null)
                    {
                        FireServerEvent(ips, ServerEvent.Changed);
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
            }
        }

        /// <summary>
        /// Event to notify changes in ips connection
        /// </summary>
        /// <param name="node"></param>
        /// <param name="newState"></param>
        /// <param name="oldState"></param>
        private static void ConnectionChanged(IciNode node, NodeState newState, NodeState oldState)
        {
        }

        /// <summary>
        /// create new items in device under this node
        /// </summary>
        /// <param name="ips"></param>
        /// <param name="connectionAddress"></param>
        /// <param name="node"></param>

        private static void CreateDeviceandNodeItems(ips.IPS ips, String connectionAddress, IciNode node)
        {
        }

        /// <summary>
        /// find new items in client
        /// </summary>
        /// <param name="ips"></param>
        /// <param name="node"></param>
        private static void FindAndUpdateNodeItems(ips.IPS ips, IciNode node)
        {
        }

        /// <summary>
        /// Visits each node directly attached to any of this node's ports, one level deep, and
        /// passes it to FindAndUpdateNodeItems. Exceptions are logged.
        /// </summary>
        private static void FindAndUpdateNodeChildren(ips.IPS ips, IciNode node)
        {
            try
            {
                foreach (IciPort port in node.AttachedPorts)
                {
                    foreach (IciNode child in port.AttachedNodes)
                    {
                        FindAndUpdateNodeItems(ips, child);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
        private static void FindOrCreateSignalItem(string path, SignalBase sig)
        {

        }



        private static void Device_OnDeviceCreate(ips.Device dev)
        {
            CreateDeviceItems(dev);
        }

        /// <summary>
        /// if new device detected, create new device items for this device
        /// </summary>
        /// <param name="dev"></param>
        private static void CreateDeviceItems(ips.Device dev)
        {

        }

        private static void m_OPCServer_OnUnknownItemAdd(string itempath)
        {

        }




    }
}
