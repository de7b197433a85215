/*
 * Represents one named device on an IPS host node and loads its signals, parameters, alarm slot
 * names and device connections from that node when first asked, then keeps them. A name with a
 * port/address prefix places the device on a sub-node; the command handle, paths and lookups are
 * derived by walking the node hierarchy up to the client root. Most cached state is guarded by
 * _lock, and drop_connection clears the handle, connections and alarm slots so they are rebuilt on
 * the next access. Signal subscriptions are retried from a timer until every signal's requested
 * state matches its activated state.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using ABB.Robotics.Paint.Logging;

namespace ici.ips
{
	/**
	 * VITAL:
	 * 
	 * Once a Device object is created for a (Node, device name) combination, it will not be
	 * created again. So we don't refresh signals, parameters, alarm slots, connections...
	 * 
	 * Once a Signal is created for a device, it will not be created again. If the Signal is
	 * subscribed for, the subscription will be restarted if necessary. If it isn't subscribed,
	 * it will not be subscribed later, unless the user specifically asks for it.
	 **/
	public class Device
	{
		private Device _parent = null;
		private List<DeviceConnection> _children = null;
		private Timer _subscription_timer = null;
		private string[] _alarm_slots = null;

		private readonly bool _isFixed;
		readonly string _ips_host_path;
		readonly string _ips_host_name;
		private IciNode _ips_host_node;
		
		/// <summary>
		/// Device handle on the root node; 0 means none yet, which makes Handle create one and
		/// makes RestartSubscription treat every subscription as inactive.
		/// </summary>
		internal UInt16 _handle;
		private XYCurve[] _curves;
		public ElogSignal Alarm;

		/// <summary>
		/// Holds only the status signal after construction; get_sigs_and_params treats a count of
		/// exactly one as "rest not loaded yet".
		/// </summary>
		private List<Signal> _signals = new List<Signal>();
		private List<Parameter> _params = new List<Parameter>();
		private object _lock = new object();
		
		/// <summary>
		/// Only queries the boot state of the client root; the signal list stays empty, so
		/// get_sigs_and_params never loads anything for such an instance.
		/// </summary>
		public Device()
		{
			BootWatch.GetState(IciClientNode.Instance);
		}

		internal Device(IciNode host_node, string host_path, string name, bool fxdev, uint status)
		{
			_ips_host_node = host_node;
			_ips_host_path = host_path;
			_ips_host_name = name;
			// A name that get_vici_host resolves onto a different node forces the device to be
			// fixed, whatever fxdev says.
			if (!fxdev && HostNode != host_node)
			{
				fxdev = true;
			}
			_isFixed = fxdev;
			Alarm = new ElogSignal(this);
			Signal statusSignal = new StatusSignal(this, status);
			_signals.Add(statusSignal);
		}

		public override string ToString()
		{
			return Name;
		}

		public IciNode HostNode
		{
			get
			{
				IciNode node;
				string name;
				get_vici_host(out node, out name);
				return node;
			}
		}

		public string Name
		{
			get
			{
				IciNode node;
				string name;
				get_vici_host(out node, out name);
				return name;
			}
		}

		/// <summary>
		/// Resolves a prefixed name to a sub-node: "P1/3/Pump" picks the node under ipsHostNode
		/// with port name P1 and address 3 and yields the name "Pump"; with no matching node, no
		/// slash, or a part count other than 2 or 3, the host node and full name are returned
		/// unchanged.
		/// </summary>
		private void get_vici_host(out IciNode node, out string name)
		{
			if (ipsHostName.IndexOf('/') >= 0)
			{
				string[] parts = ipsHostName.Split('/');
				if (parts.Length == 2 || parts.Length == 3)
				{
					foreach (IciNode candidate in IciClientNode.Instance.Nodes)
					{
						if (candidate.ParentNode == ipsHostNode
							&& candidate.HostPort.PortName == parts[0]
							&& candidate.Address == parts[1])
						{
							// With two parts the address itself becomes the device name.
							name = parts[parts.Length - 1];
							node = candidate;
							return;
						}
					}
				}
			}
			node = ipsHostNode;
			name = ipsHostName;
		}

		internal string ipsHostPath { get { return _ips_host_path; } }
		internal string ipsHostName { get { return _ips_host_name; } }
		internal IciNode ipsHostNode { get { return _ips_host_node; } set { _ips_host_node = value; } }

		public string FullName
		{
			get
			{
				return _ips_host_path + '/' + _ips_host_name;
			}
		}

		public bool IsFixed
		{
			get
			{
				return _isFixed;
			}
		}

		/// <summary>
		/// Created on first use from the root node id and the path relative to the root; a returned
		/// 0 is kept, so the next read tries again.
		/// </summary>
		private ushort Handle
		{
			get
			{
				if (_handle == 0)
				{
					_handle = util_ips.CreateDevice(ipsHostNode.RootId, RootNodeDevPath);
				}
				return _handle;
			}
		}

		private string RootNodeDevPath
		{
			get
			{
				string path = ipsHostName;
				// Prepends "port/address/" for each node below the top-level node, e.g. "Pump" on
				// port P1 address 3 of a top node gives "P1/3/Pump"; the top node itself adds
				// nothing.
				for (IciNode node = ipsHostNode; node.ParentNode != IciClientNode.Instance; node = node.ParentNode)
				{
					path = node.HostPort.PortName + '/' + node.Address + '/' + path;
				}
				return path;
			}
		}

		internal string[] AlarmSlots
		{
			get
			{
				lock (_lock)
				{
					// Not asked for until the whole node chain has finished loading; a failed
					// command leaves the cache null, so the next read asks again.
					if (_alarm_slots == null && ConfigStructureComplete)
					{
						object args = new object[] { (byte)3, ipsHostName };
						object res = typeof(string[]);
						string ret = cmd.execute(ipsHostNode, (ushort)CmdObject.vici.AlarmInfo, args, ref res);
						if (ret == null)
						{
							_alarm_slots = res as string[];
						}
					}
					return _alarm_slots;
				}
			}
		}

		internal bool ConfigStructureComplete
		{
			get
			{
				lock (_lock)
				{
					// Once alarm slots are cached the walk is skipped and true is returned;
					// otherwise any node up to the client root that reports an unfinished load
					// makes this false, while a node with no state counts as complete.
					if (_alarm_slots == null)
					{
						IciNode node = ipsHostNode;
						do
						{
							config_info state = BootWatch.GetState(node);
							if (state != null && state.load_complete == false)
							{
								return false;
							}
							node = node.ParentNode;
						}
						while (node != IciClientNode.Instance);
					}
				}
				return true;
			}
		}

		private Signal SelectorDeviceNo()
		{
			return FindSignal("DeviceNo");
		}

		/// <summary>
		/// Only devices with a "DeviceNo" signal act as selectors: their index 0 connection is
		/// replaced by one "OutputN" entry with index -N per sibling device named this name plus a
		/// number.
		/// </summary>
		private void BuildSelectorConnections(List<DeviceConnection> children)
		{
			if (SelectorDeviceNo() != null)
			{
				foreach (DeviceConnection conn in children)
				{
					if (conn.Index == 0)
					{
						children.Remove(conn);
						break;
					}
				}
				foreach (Device dev in IciClientNode.Instance.GetDevicesFromNode(ipsHostNode))
				{
					if (dev.ipsHostName.ToLower().StartsWith(ipsHostName.ToLower()))
					{
						// For "Sel" and a sibling "Sel2" this yields "2", giving "Output2" at
						// index -2; an empty or non-numeric suffix, including the device itself,
						// fails to parse and is skipped.
						string str_num = dev.ipsHostName.Substring(ipsHostName.Length);
						try
						{
							int num = Int32.Parse(str_num);
							Signal value = dev.SignalByIndex((int)CmdObject.StdSignals.Value);
							children.Add(new DeviceConnection("Output" + num, -num, value));
						}
						catch (Exception)
						{
						}
					}
				}
			}
		}

		private static DeviceConnection child_by_index(DeviceConnection[] list, int index)
		{
			if (list != null)
			{
				foreach (DeviceConnection conn in list)
				{
					if (conn.Index == index)
					{
						return conn;
					}
				}
			}
			return null;
		}

		internal DeviceConnection child_by_index(int index)
		{
			// For a selector, index 0 means the currently selected output, so DeviceNo 2 becomes
			// index -2 to match the entry BuildSelectorConnections added.
			Signal selector = index == 0 ? SelectorDeviceNo() : null;
			if (selector != null)
			{
				int device_no = (int)selector.Value;
				index = -device_no;
			}
			return child_by_index(Children, index);
		}

		public Calibration[] Calibrations
		{
			get { return Calibration.GetCalibrations(this); }
		}

		public XYCurve[] Curves
		{
			get
			{
				if (_curves == null)
				{
					InitCurves();
				}
				return _curves;
			}
			internal set
			{
				_curves = value;
			}
		}

		private void InitCurves()
		{
			XYCurve.GetCurveOwnersFrom(ipsHostNode);
		}

		public string Path
		{
			get
			{
				return FilePath.GetFrom(this);
			}
		}

		public Device Parent
		{
			get
			{
				lock (_lock)
				{
					// Connections are built on the first read of Parent or Children, and both come
					// from that same build.
					build_device_connections();
					return _parent;
				}
			}
		}

		public DeviceConnection[] Children
		{
			get
			{
				lock (_lock)
				{
					build_device_connections();
					// Returns a copy, so callers cannot change the cached list.
					return _children != null ? _children.ToArray() : null;
				}
			}
		}

		public Signal[] Signals
		{
			get
			{
				lock (_lock)
				{
					get_sigs_and_params();
					return _signals.ToArray();
				}
			}
		}

		public Parameter[] Parameters
		{
			get
			{
				lock (_lock)
				{
					get_sigs_and_params();
					return _params.ToArray();
				}
			}
		}

		public StatusSignal Status
		{
			get
			{
				return SignalByIndex((int)CmdObject.StdSignals.Status) as StatusSignal;
			}
		}

		public Signal Enable
		{
			get
			{
				return SignalByIndex((int)CmdObject.StdSignals.Enable, "Enable");
			}
		}

		public Signal Connect
		{
			get
			{
				return SignalByIndex((int)CmdObject.StdSignals.Connect, "Connect");
			}
		}

		public Signal Value
		{
			get
			{
				return SignalByIndex((int)CmdObject.StdSignals.Value);
			}
		}

		public string StatusText
		{
			get { return Status.FullDescription; }
		}

		/// <summary>
		/// Retries every timer tick and disposes the timer only when all signals are in their
		/// requested state.
		/// </summary>
		private void subscription_timer_cb(object state)
		{
			lock (_lock)
			{
				if (RestartSubscription())
				{
					if (_subscription_timer != null)
					{
						_subscription_timer.Dispose();
						_subscription_timer = null;
					}
				}
			}
		}

		/// <summary>
		/// Returns true only when every signal's activated state matches its request; it stops at
		/// the first mismatch, leaving later signals for the next tick.
		/// </summary>
		private bool RestartSubscription()
		{
			/* makes sure the signals ststus is up to date and optionally re-subscribes to
			 * the signals that have been listed for eventual subscription.
			 **/
			if (_handle == 0)
			{
				lock (_lock)
				{
					foreach (Signal s in _signals)
					{
						s.SubscribeActivated = false;
					}
				}
			}
			// ok, now make sure that all the subscriptions are activated.
			lock (_lock)
			{
				foreach (Signal s in _signals)
				{
					SubscribeSignal(s);
					if (s.SubscribeRequested != s.SubscribeActivated)
					{
						return false;
					}
				}
				return true;
			}
		}

		private void get_sigs_and_params()
		{
			/* IMPORTANT: _lock must be held when this method is caled.
			 * If the lists are already created, we return. If not, we download the
			 * list and create them.
			 **/
			if (_signals.Count == 1)
			{
				util_ips.signal_info[] list = util_ips.SignalList(ipsHostNode, ipsHostName);
				DateTime date = System.DateTime.Now;
				foreach (util_ips.signal_info info in list)
				{
					SignalBase sig;
					if (info.is_param == true)
					{
						ParamInfo pinfo = info.settable ? new ParamInfo((IpsUnit)info.unit, info.dflt_val, info.min_val, info.max_val) : null;
						sig = new Parameter(this, info.name, (IpsUnit)info.unit, info.signo, pinfo);
						_params.Add(sig as Parameter);
					}
					else
					{
						sig = new Signal(this, info.name, (IpsUnit)info.unit, info.signo);
						_signals.Add(sig as Signal);
					}
					sig.InternalUpdate(info.value, date);
				}
				// Appending Alarm lifts the count above one, so the list is not downloaded again
				// even when the device reported no signals.
				_signals.Add(Alarm);
			}
		}
	            
		/* class Device helpers */

		private void build_device_connections()
		{
			if (_children == null)
			{
				// A null result, from a failure or an unfinished config, leaves _children null so
				// the next access rebuilds.
				_children = BuildDeviceConnections(this, ref _parent);
			}
		}

		/// <summary>
		/// The first entry of the connection list names the owner used to find the parent; the
		/// remaining entries are children, indexed by their position minus one, so a child whose
		/// device is not found leaves a gap in the indexes instead of shifting them.
		/// </summary>
		private static List<DeviceConnection> BuildDeviceConnections(Device dev, ref Device parent)
		{
			try
			{
				if (BootWatch.WaitForConfigComplete(dev))
				{
					IciNode host_node = dev.ipsHostNode;
					DeviceConnectionInfo[] list = util_ips.GetDeviceConnections(host_node, dev.ipsHostName);
					if (list != null && list.Length > 0)
					{
						parent = find_parent_connection(host_node, list[0].DeviceName);
						List<DeviceConnection> children = new List<DeviceConnection>();
						for (int i = 1; i < list.Length; i++)
						{
							DeviceConnectionInfo info = list[i];
							Device child_dev = find_child_device(host_node, info.DeviceName);
							if (child_dev != null)
							{
								Signal signal = child_dev.SignalByIndex(info.SignalNumber);
								children.Add(new DeviceConnection(info.Name, i - 1, signal));
							}
						}
						dev.BuildSelectorConnections(children);
						return children;
					}
				}
			}
			catch (Exception exc)
			{
				// Errors are logged and turned into a null result, which makes callers rebuild on
				// the next access.
				Log.Exception(exc);
			}
			return null;
		}

		private static Device find_child_device(IciNode node, string child_path)
		{
			// Both sides have ':' replaced by '/' so node address paths and device full names
			// compare in the same form.
			string full_path = node.AddressPath.Replace(':', '/') + '/' + child_path;
			foreach (Device dev in IciClientNode.Instance.GetDevicesFromNode(node))
			{
				if (dev.FullName.Replace(':', '/') == full_path)
				{
					return dev;
				}
			}
			return null;
		}

		private static Device find_parent_connection(IciNode host_node, string owner_name)
		{
			// An owner name of three space-separated words is looked up by its third word among
			// the devices of the top-level node; any other name is looked up on the host node.
			string[] parts = owner_name.Split(' ');
			if (parts.Length == 3)
			{
				// this is really a *parent* connection, but it's outside the loaded structure
				while (host_node.ParentNode != IciClientNode.Instance)
				{
					host_node = host_node.ParentNode;
				}
				foreach (Device dev in IciClientNode.Instance.GetDevicesFromNode(host_node))
				{
					if (dev.Name == parts[2])
					{
						return dev;
					}
				}
				return null;
			}
			return IciClientNode.Instance.FindDevice(host_node, owner_name);
		}

		/* more clever stuff when one device subscribes to something on another */

		internal void SubscribeSignal(Signal signal)
		{
			// Does nothing when the signal is already in its requested state; otherwise it
			// subscribes or unsubscribes through the handle and refreshes the value on success.
			bool r = signal.SubscribeRequested;
			// Indexes with bit 0x80 set, the bit ParamByIndex adds, are marked as matching the
			// request without any subscribe call.
			if ((signal.Index & 0x80) != 0)
			{
				signal.SubscribeActivated = r;
			}
			if (r != signal.SubscribeActivated)
			{
				UInt16 handle = Handle;
				if (handle != 0)
				{
					bool ok = util_ips.SignalSubscribe(ipsHostNode.RootId, handle, signal.Index, r);
					if (ok)
					{
						signal.SubscribeActivated = r;
						signal.UpdateCurrentValue();
					}
					if (!ok)
					{
						Log.Msg(Log.Severity.Error, FullName, "subscription fail, signal " + signal.Index + " ; handle = " + handle);
					}
				}
				else
				{
					// No handle could be created, so the periodic timer is started to retry later.
					RekickSubscription(false);
				}
			}
		}

		/// <summary>
		/// Clears everything tied to the host connection; requested subscriptions stay requested,
		/// so the next RestartSubscription subscribes them again.
		/// </summary>
		internal void drop_connection()
		{
			lock (_lock)
			{
				_handle = 0;
				_children = null;
				_parent = null;
				_alarm_slots = null;
				foreach (Signal s in _signals)
				{
					s.SubscribeActivated = false;
				}
			}
		}

		/// <summary>
		/// The timer ticks every 5 s; start_soon brings the first tick forward to 200 ms. An
		/// existing timer is reused.
		/// </summary>
		internal void RekickSubscription(bool start_soon)
		{
			lock (_lock)
			{
				if (_subscription_timer == null)
				{
					_subscription_timer = new Timer(subscription_timer_cb, null, 5000, 5000);
				}
				if (start_soon)
				{
					_subscription_timer.Change(200, 5000);
				}
			}
		}

		/// <summary>
		/// Returns the standard signal only if it also has the expected name, otherwise null;
		/// StatusSignal treats a missing Enable as enabled.
		/// </summary>
		private Signal SignalByIndex(int index, string name)
		{
			Signal signal = SignalByIndex(index);
			if (signal != null && signal.Name != name)
			{
				signal = null;
			}
			return signal;
		}

		internal Signal SignalByIndex(int index)
		{
			// Reading Signals loads the signal list first if it is not loaded yet.
			uint ix = (uint)index;
			Signal[] sigs = Signals;
			foreach (Signal s in sigs)
			{
				if (s.Index == ix)
				{
					return s;
				}
			}
			return null;
		}

		internal Parameter ParamByIndex(uint index)
		{
			// Parameter indexes carry bit 0x80, so 5 is looked up as 0x85; the early break stops
			// at the first larger index, so a match is found only if the parameters come in
			// ascending index order.
			index |= 0x80;
			foreach (Parameter p in Parameters)
			{
				if (p.Index == index)
				{
					return p;
				}
				if (p.Index > index)
				{
					break;	
				}
			}
			return null;
		}

		internal double ReadSignal(uint index)
		{
			return util_ips.ReadSignal(ipsHostNode, ipsHostName, index);
		}

		internal void WriteSignal(uint index, object value, DateTime? trig = null)
		{
			// A failed write is raised as an exception instead of returning a status.
			bool result = util_ips.WriteSignal(ipsHostNode, ipsHostName, index, IpsUnit.Convert(value), trig);
			if (!result)
			{
				throw new Exception("Signal could not be set");
			}
		}

		public void UtilIpsOnDeviceCreated()
		{
			/* some other function has created a new device. If we have outstanding subscription requests, refresh
			 * outstanding the timer to meke sure that we get subscribed right away.
			 **/
			foreach (Signal s in _signals)
			{
				if (s.SubscribeRequested)
				{
					RekickSubscription(true);
					break;
				}
			}
		}

		/// <summary>
		/// Returns the first signal with that exact, case-sensitive name, loading the signal list
		/// first if needed.
		/// </summary>
		internal Signal FindSignal(string name)
		{
			foreach (Signal s in this.Signals)
			{
				if (s.Name == name)
				{
					return s;
				}
			}
			return null;
		}
	}
}
