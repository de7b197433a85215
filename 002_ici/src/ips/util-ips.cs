using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using ABB.Robotics.Paint.Logging;

/*************************************************************************************************
 * PROJECT: Inter-Client Interface (ICI) API for .NET Clients
 *
 * PURPOSE: Managed ICI utilities - mostly ICI client api calls.
 *
 *************************************************************************************************/

namespace ici.ips {

    internal class util_ips {

        /// <summary> IPS: Signal change event-data (5-Tuple) - passed as an array to the
        /// SignalChangeHandler event callback delegate with a trigger for notification
        /// delivery. </summary>
        public struct signal_data
        {
            public readonly byte server;            ///< ID of server-connection originating change-event.
            public readonly UInt16 handle;          ///< Device handle as set by ICI - only unique on a given server.
            public readonly double value;           ///< Signal data.
            readonly Int64 ftime;                   ///< File time - timestamp for signal change.
            /// <summary> Data/time for signal notification on local host. </summary>
            public DateTime timestamp { get { return DateTime.FromFileTime(ftime); } }
        }
        public struct device_entry
        {
            public readonly String name;            ///< Device name string.
            public readonly bool fxdev;             ///< Is device fixed or variable?
            public readonly uint status;            ///< Device status code.
            internal device_entry(util.cstr dev_name, bool isfixed, uint status)
            {
                name = dev_name; fxdev = isfixed; this.status = status;
            }
        }
        public class signal_info // not needing Marshal.sizeof(signal_info), not a struct.
        {
            public readonly String name;
            native.signal_info m_inner;
            // Convenient accessors with ici_signal_info-native struct hidden away from
            // the managed API. Marshalling to *us* by the native callback-interface.
            public bool is_param { get { return (m_inner.type != native.signal_info.signal_type.signal); } }
            public bool settable { get { return (m_inner.type != native.signal_info.signal_type.ro_param); } }
            public uint signo { get { return m_inner.signo; } }
            public uint unit { get { return m_inner.unit; } }
            public double value { get { return m_inner.value; } }
            public double dflt_val { get { return m_inner.dflt_val; } }
            public double min_val { get { return m_inner.min_val; } }
            public double max_val { get { return m_inner.max_val; } }
            internal signal_info(util.cstr signame, native.signal_info inner)
            { name = signame; m_inner = inner; }
        }
        public struct unit_info // not needing Marshal.sizeof(unit_info) as we don't marshal this ever.
        {
            public readonly uint code;              // see ici.h unit codes for sample list.
            public readonly String text;
            public readonly TypeCode type;
            internal unit_info(uint code, util.cstr text, native.unit_vt type)
            {
                this.code = code; this.text = text;
                if (type == native.unit_vt.vt_bool) { this.type = TypeCode.Boolean; } else 
                if (type == native.unit_vt.vt_long) { this.type = TypeCode.Int32; } else { this.type = TypeCode.Double; }
            }
        }

        /// <summary>
        /// Signal changed event args.
        /// </summary>
        public delegate void SignalChangedDelegate(signal_data[] change_list);

        #region Callback implementations
        /// <summary>
        /// Device created event args
        /// </summary>
        public delegate void DeviceCreatedDelegate(IciNode node, string devname, bool isfixed, uint status);   // data received in callback
        public static event DeviceCreatedDelegate OnDeviceCreated;
        // dev_create_cb(IntPtr server, IntPtr devname, bool isfixed, uint status)
        private static void on_dev_create(IntPtr server, IntPtr devname, bool isfixed, uint status)
        {
            NodePath node = server;
            string device = (util.cstr)devname;
            ThreadPool.QueueUserWorkItem((_) => { if (OnDeviceCreated != null) OnDeviceCreated(IciClientNode.Instance.FindOrCreateNode(node), device, isfixed, status); });
        }

        /// <summary>
        /// Parameter changed event args
        /// </summary>
        public delegate void ParamChangedDelegate(IciNode node, string devname, uint parno, double value, DateTime ts);   // data received in callback
        public static event ParamChangedDelegate OnParamChanged;
        // par_change_cb(IntPtr server, IntPtr devname, uint parno, double value, long ftime)
        private static void on_par_change(IntPtr server, IntPtr devname, uint parno, double value, long ftime)
        {
            NodePath node = server;
            string device = (util.cstr)devname;
            ThreadPool.QueueUserWorkItem((_) => { if (OnParamChanged != null) OnParamChanged(IciClientNode.Instance.FindOrCreateNode(node), device, parno, value, DateTime.FromFileTime(ftime)); });
        }

        // module implementation
        private static List<signal_data> _changes; // signal change events
        private static AutoResetEvent _change_event;

        // sig_change_cb(IntPtr list_ptr, uint count)
        private static void on_sig_change(IntPtr ptr, uint element_count)
        {
            // Start-off with an array element count.
            try {
                long address = (long)ptr;
                int element_size = Marshal.SizeOf(typeof(signal_data));
                // Lock the list and add spooled content from dispatch.
                lock (_changes) {
                    for (uint i = 0; i < element_count; i++) {
                        _changes.Add((signal_data)Marshal.PtrToStructure((IntPtr)address, typeof(signal_data)));
                        address += element_size; // memory address jump to next element instance.
                    }
                }
                _change_event.Set();
            } catch ( OutOfMemoryException ) {
                Log.Msg(Log.Severity.Debug, "on_sig_change", "Memory Exception: List size = {0}, element_count = {1}", _changes!=null?_changes.Count:-1, element_count);
                throw;
            }
        }

        // sig-change event should have threaded delivery
        private static void change_delivery_thread()
        {
            while (true) {
                _change_event.WaitOne();
                // Lock the signal list and take a copy
                signal_data[] mirror_list;
                lock (_changes) {
                    mirror_list = _changes.ToArray();
                    _changes.Clear();
                }
                if (OnSignalChanged != null)
                    OnSignalChanged(mirror_list);
            }
        }
        // This is a callback interface for the ici.dll signal change process notify.
        public static event SignalChangedDelegate OnSignalChanged;

        private static void init_once()
        {
            try {
                _changes = new List<signal_data>();
                _change_event = new AutoResetEvent(false);
                Thread thread = new Thread(change_delivery_thread);
                thread.IsBackground = true;
                thread.Priority = ThreadPriority.AboveNormal;
                thread.Start();
                native.dev_create_cb creat_cb = new native.dev_create_cb(on_dev_create);
                native.par_change_cb par_cb = new native.par_change_cb(on_par_change);
                native.sig_change_cb sig_cb = new native.sig_change_cb(on_sig_change);
                // Keep the callbacks referenced so that they are not collected
                // while the native side holds them.
                util.cookie_marshal.MakePtr(creat_cb);
                util.cookie_marshal.MakePtr(par_cb);
                util.cookie_marshal.MakePtr(sig_cb);
                if (!native.ici_ips_initialize(creat_cb, par_cb, sig_cb)) {
                    util.LogIciRes("ici_ips_initialize() failed");
                }
            } catch (Exception Ex) {
                util.LogException(Ex, true);
            }
        } // init_once

        static util_ips()
        {
            // Initialize ici's multi-cast subscriber for signal change
            init_once();
        }

        public static device_entry[] DeviceList(IciNode host)
        {
            var devices = new List<device_entry>();
            // Cast to a local "cookie" pointer. This is available in the callback code
            // - used like a "this closure", a context-marshal for the exposed callback function.
            IntPtr pDevices = util.cookie_marshal.MakePtr(devices);
            var device_list_callback = new native.device_list_cbd(device_list_cb);
            IntPtr rc = native.ici_device_list((byte[])host, device_list_callback, pDevices);
            GC.KeepAlive(device_list_callback);
            util.cookie_marshal.FreePtr(pDevices);
            util.LogIciRes(rc);
            return devices.ToArray();
        }

        private static void device_list_cb(IntPtr dev_name, bool fxdev, uint status, IntPtr cookie)
        {
            var devices = util.cookie_marshal.GetObject(cookie) as List<device_entry>;
            devices.Add(new device_entry(dev_name, fxdev, status));
        }

        public static signal_info[] SignalList(IciNode host, string devname)
        {
            var signals = new List<signal_info>();
            IntPtr pSignals = util.cookie_marshal.MakePtr(signals);
            var signal_list_callback = new native.signal_list_cbd(signal_list_cb);
            IntPtr rc = native.ici_signal_list((byte[])host, (util.cstr)devname, signal_list_callback, pSignals);
            GC.KeepAlive(signal_list_callback);
            util.cookie_marshal.FreePtr(pSignals);
            util.LogIciRes(rc);
            return signals.ToArray();
        }
        private static void signal_list_cb(IntPtr signame, ref native.signal_info sig_info, IntPtr cookie)
        {
            var signals = util.cookie_marshal.GetObject(cookie) as List<signal_info>;
            signals.Add(new signal_info(signame, sig_info));
        }

        public static unit_info[] UnitList()
        {
            var units = new List<unit_info>();
            IntPtr pUnits = util.cookie_marshal.MakePtr(units);
            var unit_list_callback = new native.unit_list_cbd(unit_list_cb);
            native.ici_unit_list(unit_list_callback, pUnits);
            GC.KeepAlive(unit_list_callback);
            util.cookie_marshal.FreePtr(pUnits);
            return units.ToArray();
        }
        private static void unit_list_cb(uint code, IntPtr text, native.unit_vt type, IntPtr cookie)
        {
            var units = util.cookie_marshal.GetObject(cookie) as List<unit_info>;
            units.Add(new unit_info(code, text, type));
        }

        public static double ReadSignal(IciNode host, string devname, uint signo)
        {
            // NaN is returned if the signal could not be read.
            double val = Double.NaN;
            native.ici_read_signal((byte[])host, (util.cstr)devname, signo, out val);
            return val;
        }
        public static unsafe bool WriteSignal(IciNode host, string devname, uint signo, double value, DateTime? trig)
        {
            if (trig != null) {
                long trigger = ((DateTime)trig).ToFileTime();
                return native.ici_write_signal((byte[])host, (util.cstr)devname, signo, ref value, new IntPtr(&trigger)); // reference the local-pointer.
            } else
                return native.ici_write_signal((byte[])host, (util.cstr)devname, signo, ref value, IntPtr.Zero);

        }

        /// <summary>
        /// Finds or creates a device on a server.
        /// </summary>
        /// <param name="server">The server to create the device on.</param>
        /// <param name="devpath">The device-path.</param>
        /// <returns>Handle to the device as an ushort.</returns>
        public static ushort CreateDevice(byte server, string devpath)
        {
            return native.ici_find_or_create_device(server, (util.cstr)devpath);
        }

        public static DeviceConnectionInfo[] GetDeviceConnections(IciNode host, string devName)
        {
            var conns = new List<DeviceConnectionInfo>();
            IntPtr pConns = util.cookie_marshal.MakePtr(conns);
            var conn_list_callback = new native.conn_list_cbd(on_ici_conn_list);
            IntPtr rc = native.ici_conn_list((byte[])host, (util.cstr)devName, conn_list_callback, pConns);
            GC.KeepAlive(conn_list_callback);
            util.cookie_marshal.FreePtr(pConns);
            util.LogIciRes(rc);
            return conns.ToArray();
        }
        private static void on_ici_conn_list(IntPtr connectionName, IntPtr devName, uint signo, IntPtr cookie)
        {
            var conns = util.cookie_marshal.GetObject(cookie) as List<DeviceConnectionInfo>;
            conns.Add(new DeviceConnectionInfo((string)(util.cstr)connectionName, (string)(util.cstr)devName, (int)signo));
        }

        public static bool SignalSubscribe(byte server, ushort device, uint signal, bool subscribe)
        {
            // int ici_signal_subscribe(const char *server, unsigned short device, unsigned int signal, unsigned char subscribe)
            IntPtr pres = native.ici_signal_subscribe(server, device, signal, subscribe);
            util.LogIciRes(pres);
            return pres == IntPtr.Zero;
        }
        #endregion
    } // util_ips class

    /// <summary> Device connected sources (dependences) information. </summary>
    internal class DeviceConnectionInfo {
        private string _name;
        private string _deviceName;
        private int _signalNumber;

        internal DeviceConnectionInfo(string name, string deviceName, int signalNumber)
        {
            _name = name; _deviceName = deviceName; _signalNumber = signalNumber;
        }

        public string Name { get { return _name; } }
        public string DeviceName { get { return _deviceName; } }
        public int SignalNumber { get { return _signalNumber; } }
    }
} // namespace ici.ips
