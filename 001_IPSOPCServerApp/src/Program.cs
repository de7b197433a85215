using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using ABB.Robotics.Paint;
using ABB.Robotics.Paint.Logging;
using ici;
using ici.ips;



namespace IPSOPCServerApp
{
    static class Program
    {


      [DllImport("ole32.dll", EntryPoint="CoInitializeSecurity")]
        public static extern int CoInitializeSecurity(IntPtr pVoid, 
            int cAuthSvc,              
            IntPtr asAuthSvc, 
            IntPtr pReserved1, 
            RpcAuthnLevel level,
            RpcImpLevel impers,
            IntPtr pAuthList,
            EoAuthnCap dwCapabilities,        
            IntPtr pReserved3);

        public enum RpcAuthnLevel
        {
            ///rpc negotiates the authentication service.
            Default = 0,

            /// No authentication.
            None = 1,

            /// Authenticates only when the client establishes a relationship with.the server.
            Connect = 2,

            /// Authenticates only at the beginning of each remote procedure call when the server receives the request.             
            Call = 3,

            /// Authenticates that all of the data received is from the expected client. 
            Pkt = 4,

            /// Verifies that none of the data transferred between client and server has been modified.
            PktIntegrity = 5,

            /// Authenticates all previous levels as well as ensures that the data is encrypted.
            PktPrivacy = 6
        }

        public enum RpcImpLevel
        {
            ///rpc negotiates the impersonation level.
            Default = 0,            
            /// Client is anonymous to the server and cannot be impersonated.
            Anonymous = 1,            
            /// Rserver can obtain the identity of the client and can impersonate the client for ACL checking.
            Identify = 2,            
            /// Server can impersonate the client's security context.
            Impersonate = 3,           
            /// Server can impersonate the client's security context.
            Delegate = 4
        }

        public enum EoAuthnCap
        {
            /// rpc defaults apply, namely Mutual auth is NOT requested.
            None = 0x0, 
            /// Mutual authentication is requested.
            MutualAuth = 0x1,
            /// Enables participation in static cloaking
            StaticCloaking = 0x20,
            /// Enables participation in dynamic cloaking
            DynamicCloaking = 0x40,
            /// Not documented in Platform SDK
            AnyAuthority = 0x80,
            /// Not sure if this works for any AuthnSvc
            MakeFullSIC = 0x100,
            /// Default
            Default = 0x800, 
            /// Use Secure RPC where possible
            SecureRefs = 0x02,
            /// Indicates that the COM_RIGHTS_EXECUTE permission should be checked 
            AccessControl = 0x04,
            /// Check app ID
            AppID = 0x08, 
            /// This flag cannot be set programmatically
            Dynamic = 0x10,
            /// A static endpoint is not allowed
            RequireFullSIC = 0x200,
            /// Automatic impersonation
            AutoImpersonate = 0x400,
            /// Automatically use NTLM non-NULL on Win2k, causes failure on Win9x
            NoCustomMarshal = 0x2000,
            /// Disables Activate-As-Activator
            DisableAAA = 0x1000
        } 

        internal static int hCoInitializeSecurity = 0;  //COM Initialization

        internal static void InitDCOM()
        {
            
            //The security implications of setting the authentication level to none may also have relevance for applications written using DCOM-aware environments. For example, Visual Basic prior to version 6 set the authentication level to none whenever GetObject was called. Therefore, Visual Basic 5 or earlier is considered DCOM-aware, but it is not DCOM-secure in this sense.
            //http://msdn.microsoft.com/en-us/library/ms809311.aspx

            hCoInitializeSecurity = CoInitializeSecurity(IntPtr.Zero,
                                                         -1,
                                                         IntPtr.Zero,
                                                         IntPtr.Zero,
                                                         RpcAuthnLevel.Connect,
                                                         RpcImpLevel.Identify,
                                                         IntPtr.Zero,
                                                         EoAuthnCap.None,
                                                         IntPtr.Zero);
        }




        /// <summary>
        /// The main entry point for the application.
        /// </summary>

        private static Mutex mutex = new Mutex(true, "{1689E0A8-464A-4A59-B0B0-E7658421BED0}");
        [STAThread]
        private static void Main()
        {


            if (mutex.WaitOne(TimeSpan.Zero, true))
            {


            try
            {
                InitDCOM();
                Process proc = Process.GetCurrentProcess();
                proc.PriorityClass = ProcessPriorityClass.AboveNormal;
            }
            catch(Exception)
            {
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
             try
             {
                 OPCServerApp.Terminate();
             }
             catch(Exception)
             { }
             mutex.ReleaseMutex();
            }
        }
    }
}
