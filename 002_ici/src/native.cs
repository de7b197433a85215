using System;
using System.Runtime.InteropServices;
/*************************************************************************************************
 * PROJECT: Inter-Client Interface (ICI) API for .NET Clients
 *
 * PURPOSE: Native ICI API definitions, wrapped as CLR (protected) members.
 *
 * NOTE:    1. Not all of the native API needs .NET wrappers; this is especially true of the
 *          layer to be used by managed (CLR) host applications. We write target methods that
 *          the CLR app can call in such a manner that it will not have to deal with explicit
 *          memory management and marshalling - all wrapped up as simple constructs like use
 *          of StringBuilder or preferably a string.
 *
 *************************************************************************************************/



namespace ici {
    // ----------------------------------------------------------------------------------
    // This class has all the native API import definitions.
    // ----------------------------------------------------------------------------------
    internal class native {
        // import DLL - name
        private const string native_ici_dll = "ici.dll";

        #region Callback Types
        // ================== TYPES, DELEGATE, CALLBACKS =====================
        // int ici_module_list(void (MODLIST_CBD *callback)(const char *library_name,
        //                  unsigned int category, unsigned short major_version,
        //                  unsigned short minor_version, unsigned short revision,
        //                  unsigned short build), void *cookie)
        internal delegate void modinfo_cbd(IntPtr name, int category,
            ushort major, ushort minor, ushort revision, ushort build,
            IntPtr cookie);

        // void (FLIST_CBD *callback)(const char *module_name,
        //                              unsigned short item_size,
        //                              unsigned short list_size,
        //                              unsigned short used_size), void *cookie)
        internal delegate void flist_cbd(IntPtr name, ushort itemsize,
                    ushort listsize, ushort usedsize, IntPtr cookie);

        // void (CLIENT_LIST_CBD *callback)(unsigned char connection_id,
        //                  const char *host_portname, const char *client_address,
        //                  int connected, void *cookie)
        internal delegate void client_list_cbd(byte connection_id, IntPtr host_port,
                IntPtr server_address, [MarshalAs(UnmanagedType.Bool)] bool connected, IntPtr cookie);

        // void (PORT_LIST_CBD *callback)(const char *network_name,
        //                  const char *host_portname, const char *host_address,
        //                  const char *server_address, void *cookie)
        internal delegate void port_list_cbd(IntPtr network_name, IntPtr host_port,
                IntPtr host_address, IntPtr server_address, IntPtr cookie);

        // void (ICI_MISC_MCAST_CB*)(int code, int data_size, void *data, void *cookie)
        internal delegate void log_cbd(IntPtr server, long ftime, int severity,
            IntPtr source, IntPtr message);
        internal delegate void elog_cbd(IntPtr server, long ftime, int unit, int type,
            int code, int argc, IntPtr va_list);

        internal delegate void event_cbd(IntPtr server, int evt);
        internal delegate void ici_misc_mcast_cb(IntPtr server, int data_sz, IntPtr cookie);

        // int ici_device_list(const char *server, ici_device_list_cbd callback, void *cookie)
        // void (*ici_device_list_cbd)(const char *dev_name, int isfixed, unsigned int status, void *cookie)
        internal delegate void device_list_cbd(IntPtr dev_name, [MarshalAs(UnmanagedType.Bool)] bool isfixed,
                                            uint status, IntPtr cookie);

        // int ici_signal_list(const char *server, const char *devname, ici_signal_list_cbd callback, void *cookie)
        // void (*ici_signal_list_cbd)(const char *signame, const ici_signal_info *sig_info, void *cookie)
        internal unsafe delegate void signal_list_cbd(IntPtr signame, ref signal_info sig_info, IntPtr cookie);
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        internal struct signal_info {
            public signal_type type;
            public uint signo;
            public uint unit;
            public double value;
            public double dflt_val;
            public double min_val;
            public double max_val;
            public enum signal_type {
                signal = 0,
                ro_param = 128,
                rw_param = 64
            };
        }

        // void ici_unit_list(ici_unit_list_cbd callback, void *cookie)
        // void (*ici_unit_list_cbd)(unsigned int code, const char *text, ici_unit_vt type, void *cookie)
        internal delegate void unit_list_cbd(uint code, IntPtr text, unit_vt type, IntPtr cookie);
        internal enum unit_vt {
            vt_float = 0,
            vt_long = 1,
            vt_bool = 2
        }

        // void (DEV_CREAT_CB)(const char *server, const char *devname,
        //                          unsigned int isfixed, unsigned int status)
        internal delegate void dev_create_cb(IntPtr server, IntPtr devname, bool isfixed, uint status);

        // void (MI_PAR_CHANGE_CB)(const char *server, const char *devname,
        //                  unsigned int parno, double value, long ftime)
        internal delegate void par_change_cb(IntPtr server, IntPtr devname, uint parno,
                                            double value, long ftime);

        // void (mi_sig_change_cb)(mi_change_mcast_t* list_ptr, int element_count)
        internal delegate void sig_change_cb(IntPtr list_ptr, uint count);

        // signal config server related structure and callback sruct
        // int ici_config_info(const char *server, ici_config_info_t *result);
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        internal struct config_info {
            public ushort files_loaded;
            public ushort files_failed;
            public ushort items_loaded;
            /* current file being loaded */
            public ushort curfile_linenumber;
            public ushort curfile_itemcount;
            public ushort load_complete;
            /* char * */
            public IntPtr curfile_filename;
            /* cfg_waiter_name_t * */
            public IntPtr curfile_waiting4;
        }

        // void (conncection_list_cbd)(const char *connectionName, const char *devName, unsigned int signo, void *cookie)
        internal delegate void conn_list_cbd(IntPtr connectionName, IntPtr devName, uint signo, IntPtr cookie);
        #endregion

        #region Native Import
        // ======================== API IMPORTS ==============================
        // # Startup initialization
        // int ici_initialize(ici_log_cbd log_cb, ici_elog_cbd elog_cb, ici_event_cbd event_cb)
        [DllImport(native_ici_dll, EntryPoint = "ici_initialize")]
        [return : MarshalAs(UnmanagedType.Bool)]
        internal static extern bool ici_initialize(log_cbd log_cb, elog_cbd elog_cb, event_cbd event_cb);

        // Connection management
        // unsigned char ici_create_connection(const char *server,
        //                  const char *server_address, char const *port_name)
        [DllImport(native_ici_dll, EntryPoint = "ici_create_connection")]
        internal static extern byte ici_create_connection(byte[] server, sbyte[] port_name, sbyte[] address);
        // int ici_remove_connection(const char *server, unsigned char connection_id)
        [DllImport(native_ici_dll, EntryPoint = "ici_remove_connection")]
        internal static extern IntPtr ici_remove_connection(byte[] server, byte connection_id);

        // # Information gathering functions

        // int ici_execute(const char *server, int cmd_code, const char *cmd_fmt, const ici_argv_t argv,
        //                  const char *rsp_fmt, ici_argv_t rsp_buf, int *rsp_size);
        [DllImport(native_ici_dll, EntryPoint = "ici_execute")]
        internal static extern IntPtr ici_execute(byte[] server, int cmd_code, sbyte[] cmd_fmt, IntPtr[] argv,
                                sbyte[] rsp_fmt, IntPtr rsp_buf, ref int rsp_size);

        // Gets module info from server. Returns 0 on success
        // ici.dll: int ici_module_list(const char *server, void (MODLIST_CBD *callback)(...), void *cookie);
        [DllImport(native_ici_dll, EntryPoint = "ici_module_info")]
        internal static extern IntPtr ici_module_info(byte[] server, modinfo_cbd callback, IntPtr cookie);

        // Gets function list (list of handlers mapped by ici_misc_mcast_subscribe()) of a module.
        // Returns 0 on success, -1 on failure.
        // ici.dll: int ici_flist_info(const char *server, int (FLIST_CBD *callback)(...), void *cookie);
        [DllImport(native_ici_dll, EntryPoint = "ici_flist_info")]
        internal static extern IntPtr ici_flist_info(byte[] server, flist_cbd callback, IntPtr cookie);

        // Gets client list as per server. Returns 0 on success, -1 on failure.
        // ici.dll: int ici_client_list(const char *server, int (CLIENT_LIST_CBD *callback)(), void *cookie);
        [DllImport(native_ici_dll, EntryPoint = "ici_client_list")]
        internal static extern IntPtr ici_client_list(byte[] server, client_list_cbd callback, IntPtr cookie);

        // Gets info of port connected to host - optionally also retrieves
        // info on network peer.
        // Returns 0 on success, -1 on failure.
        // ici.so: int ici_port_list(const char *server, int do_who, PORT_LIST_CBD callback, void *cookie)
        [DllImport(native_ici_dll, EntryPoint = "ici_port_list")]
        internal static extern IntPtr ici_port_list(byte[] server, [MarshalAs(UnmanagedType.Bool)] bool do_who,
                                port_list_cbd callback, IntPtr cookie);

        // ici client API - real-time signal support

        // int ici_ips_initialize(ici_dev_create_cb creat_cb, ici_par_change_cb par_cb, ici_sig_change_cb sig_cb)
        [DllImport(native_ici_dll, EntryPoint = "ici_ips_initialize")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool ici_ips_initialize(dev_create_cb creat_cb, par_change_cb par_cb, sig_change_cb sig_cb);

        // unsigned int ici_subscription_rate(unsigned int request_rate_ms)
        [DllImport(native_ici_dll, EntryPoint = "ici_subscription_rate")]
        internal static extern uint ici_subscription_rate(uint request_rate_ms);

        // void ici_misc_mcast_subscribe(short fnCode, char *progFormat, ici_misc_mcast_cb cbProc, void *cookie)
        [DllImport(native_ici_dll, EntryPoint = "ici_misc_mcast_subscribe")]
        internal static extern void ici_misc_mcast_subscribe(int code, sbyte[] fmt, ici_misc_mcast_cb misc_cb,
                                        IntPtr data_buf, int buf_size, IntPtr cookie);

        // int ici_config_info(const char *server, ici_config_info_t *result)
        [DllImport(native_ici_dll, EntryPoint = "ici_config_info")]
        internal static extern IntPtr ici_config_info(byte[] server, ref config_info result);

        // int ici_device_list(const char *server, ici_device_list_cbd callback, void *cookie)
        [DllImport(native_ici_dll, EntryPoint = "ici_device_list")]
        internal static extern IntPtr ici_device_list(byte[] server, device_list_cbd callback, IntPtr cookie);

        // int ici_signal_list(const char *server, const char *devname, ici_signal_list_cbd callback, void *cookie)
        [DllImport(native_ici_dll, EntryPoint = "ici_signal_list")]
        internal static extern IntPtr ici_signal_list(byte[] server, sbyte[] devname, signal_list_cbd callback, IntPtr cookie);

        // void ici_unit_list(ici_unit_list_cbd callback, void *cookie)
        [DllImport(native_ici_dll, EntryPoint = "ici_unit_list")]
        internal static extern void ici_unit_list(unit_list_cbd callback, IntPtr cookie);

        // unsigned short ici_find_or_create_device(const char *server, const char *devpath);
        [DllImport(native_ici_dll, EntryPoint = "ici_find_or_create_device")]
        internal static extern ushort ici_find_or_create_device(byte server, sbyte[] devpath);

        // int ici_signal_subscribe(const char *server, unsigned short device, unsigned int signal, unsigned char subscribe)
        [DllImport(native_ici_dll, EntryPoint = "ici_signal_subscribe")]
        internal static extern IntPtr ici_signal_subscribe(byte server, ushort device, uint signo, [MarshalAs(UnmanagedType.Bool)] bool subscribe);

        // int ici_read_signal(const char *server, const char *dev_name, unsigned int signo, double *value)
        [DllImport(native_ici_dll, EntryPoint = "ici_read_signal")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool ici_read_signal(byte[] server, sbyte[] dev_name, uint signo, out double value);

        // int ici_write_signal(const char *server, const char *dev_name, unsigned int signo, double *value, long *trig)
        [DllImport(native_ici_dll, EntryPoint = "ici_write_signal")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool ici_write_signal(byte[] server, sbyte[] dev_name,
                                                    uint signo, ref double value, IntPtr trig);
        
        // int ici_conn_list(const char *server, const char *devName, conn_list_cbd callback, void* cookie)
        [DllImport(native_ici_dll, EntryPoint = "ici_conn_list")]
        internal static extern IntPtr ici_conn_list(byte[] server, sbyte[] devName, conn_list_cbd callback, IntPtr cookie);

        #endregion
    }
}
