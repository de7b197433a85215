using System;
using System.Collections.Generic;
using ici.ips;
using ABB.Robotics.Paint;

namespace ici
{
	public class IciNode : IComparable<IciNode>
	{
		readonly Object _portsLock = new Object();
		readonly Object _clientListLock = new Object();
		readonly Object _stateLock = new Object();

		private String _address;
		private IciPort _hostport;
		private List<IciPort> _ports;
		NodePath _path;

		node_util.client_entry[]  _clientList;

		List<ModuleInfo> _mod_info = new List<ModuleInfo>();

		volatile NodeState _state = NodeState.Deleted;

		private bool _initDevListCreated = false;
		public bool InitDevListCreated
		{
			get { return _initDevListCreated; }
			internal set { _initDevListCreated = value; }
		}

		internal IciNode(IciPort host_port, string address)
		{
			_hostport = host_port;
			_address = address;
			_path = NodePath.Undef;
		}

		internal IciNode(NodePath path)
		{
			_path = path;
		}

		public static implicit operator Byte[](IciNode node)
		{
			return (Byte[])node.Path;
		}

		internal NodePath Path
		{
			get { return _path; }
			set { _path = value; }
		}

		/// <summary>
		/// Collection of ports that are exported by this node.
		/// A node that is not exported by any ports may still have
		/// nodes attached through one of its exported ports.
		/// </summary>
		public IList<IciPort> Ports
		{
			get
			{
				// A new node, or one whose cache was reset when it came online, reads its ports
				// first.
				if (_ports == null)
					GetClientPorts(null);
				lock (_portsLock)
					return _ports != null ? _ports.ToArray() : new IciPort[0];
			}
		}

		public NodeState State
		{
			get { return _state; }
		}

        /// <summary>
        /// Returns the port through which this node can be reached.
        /// Undefined for the local node.
        /// </summary>
        public IciPort HostPort
        {
            get { return GetHostPort(); }
        }

        /// <summary>
		/// Returns the list of ports that are either exported by this node
		/// or exported by nodes that are attached to any of this node's ports.
		/// </summary>
		public IList<IciPort> AttachedPorts // includes Ports
		{
			get
			{
				GetClientPorts(null);

				return Ports;
			}
		}

		/// <summary>
		/// Returns the address this node is reachable through. Undefined
		/// for the local node.
		/// </summary>
		public String Address
		{
			get { return GetAddress(); }
		}

		/// <summary>
		/// Generates a textual representation of a path from this
		/// address to the local node.
		/// </summary>
		public String FullAddress
		{
			get
			{
				String s = ((this != IciClientNode.Instance) && (HostPort != null)) ? HostPort.PortName + ":" : "";
				return s + Address;
			}
		}

		/// <summary>
		/// Generates a textual representation of a path from this
		/// node to the gateway.
		/// </summary>
		public String AddressPath
		{
			get
			{
				return path_from(this == IciClientNode.Instance ? null : IciClientNode.Instance);
			}
		}

		/// <summary>
		/// Generates a textual representation of a path from this
		/// node to the gateway.
		/// </summary>
		public String FullAddressPath
		{
			get { return path_from(null); }
		}

		/// <summary>
		/// Return the node from which this node can be reached.
		/// Null if the current node is the local node.
		/// </summary>
		public IciNode ParentNode
		{
			get
			{
				if ((this == IciClientNode.Instance) || (HostPort == null))
					return null;

				return HostPort.HostNode;
			}
		}

		public ModuleInfo Application
		{
			get 
			{
				foreach (ModuleInfo i in ModuleInfoList)
					if (i.Category == ModuleInfo.InfoCategory.Application)
						return i;
				return null;
			}
		}

		public ModuleInfo[] Libraries
		{
			get
			{
				List<ModuleInfo> libraries = new List<ModuleInfo>();
				foreach (ModuleInfo info in ModuleInfoList)
				{
					if (info.Category == ModuleInfo.InfoCategory.Library)
						libraries.Add(info);
				}
				return libraries.ToArray();
			}
		}

        public ModuleInfo[] ModuleInfoList
		{
			get { return get_modinfo(); }
		}

		/// <summary>
		/// The RootId of a node is the ID of the station directly under
		/// the gateway station. That is the station to which login commands
		/// should be sent to log in to this node's application.
		/// </summary>
		public byte RootId
		{
			get { return _path.RootId; }
		}

		public bool IsConfigLoaded
		{
			get
			{
				config_info info = BootWatch.GetState(this);
				return info != null && info.load_complete;
			}
		}

		#region Implementation

		private bool HasInitialPortList
		{
			get 
			{
				lock (_portsLock)
					return  (_ports != null) && _initialPortList;
			}
			set
			{
				lock (_portsLock)
					_initialPortList = value;
			}
		}

		private bool _initialPortList;

		/// <summary>
		/// Updates this node's list of ports along with information about the
		/// nodes that are connected to the ports. This is done synchronously,
		/// so the information should be available after this call.
		/// </summary>
		private IciNode[] GetClientPorts(List<IciNode> node_list)
		{
			IciNode[] nodes = null;
			bool force_update;

			try
			{
				force_update = node_list != null;

				if (!HasInitialPortList || force_update)
				{
					if (IsConfigLoaded)
						HasInitialPortList = true;

					node_util.port_entry[] ports = node_util.PortList(this, force_update);

					lock (_portsLock)
					{
						if (_ports == null)
							_ports = new List<IciPort>();
					}

					foreach (node_util.port_entry port in ports)
					{
						if (port.host_address != null)
						{
							IciPort p = FindOrCreatePort(
								port.network_name, port.host_portname, port.host_address);
							if (port.server_address != null)
							{
								IciNode n = IciClientNode.Instance.FindOrCreateNode(
									p, port.server_address);
								if (node_list != null)
									node_list.Add(n);
							}
						}
					}
				}

				if (node_list != null)
					node_list.Sort();

				nodes = force_update ? node_list.ToArray() : null;
			}
			catch (Exception)
			{
				HasInitialPortList = false;
				throw;
			}
			return nodes;
		}

		private ModuleInfo[] get_modinfo()
		{
			ModuleInfo[] module_info;

			lock (_mod_info)
			{
				if (_mod_info.Count == 0)
					_mod_info.AddRange(ModuleInfo.GetFrom(this));

				module_info = _mod_info.ToArray();
			}
			return module_info;
		}

		/// <summary>
		/// Generates a textual representation of a path from this
		/// node to the given root node.
		/// </summary>
		/// <param name="root">The root node to generate the path to.</param>
		/// <returns>The string path, or an empty string</returns>
		private String path_from(IciNode root)
		{
			String s = String.Empty;
			if (this != root)
			{
				IciNode n = this.ParentNode;
				if (n != null && n != root)
					s = n.path_from(root) + @"/";

				s += FullAddress;
			}
			return s;
		}

		/// <summary>
		/// Searches for a port that matches the search criteria.
		/// If no port is found, one is created and added to the list.
		/// </summary>
		/// <returns>An existing port that matches the search criteria or a
		/// newly created one.</returns>
		private IciPort FindOrCreatePort(
			String network_name, String host_portname, String host_address)
		{
			lock (_portsLock)
			{
				foreach (IciPort ici_port in _ports)
					if (ici_port.PortName == host_portname)
						return ici_port;

				IciPort p = new IciPort(this, network_name, host_portname, host_address);
				_ports.Add(p);
				return p;
			}
		}

		private void ResetCache()
		{
			lock (_portsLock)
			{
				_ports = null;
				_initialPortList = false;
			}
			lock (_clientListLock)
			{
				_clientList = null;
			}
			lock (_mod_info)
			{
				_mod_info.Clear();
			}
		}

		private void RebuildCache()
		{
			List<IciNode> nodes = new List<IciNode>();
			foreach (IciNode n in IciClientNode.Instance.Nodes)
			{
				if (n.State == default(NodeState)
					&& n.Path.Parent == _path)
					nodes.Add(n);
			}

			// PORTS -- the nodes may have been updated
			//
			UpdateChildNodes();

			foreach (IciNode n in nodes)
			{
				if (n.State == default(NodeState))
				{
					// removed
					n.SetState(NodeState.Deleted);
				}
			}
		}

		private void SetChildrenState(NodeState new_state)
		{
			foreach (IciNode child in IciClientNode.Instance.Nodes)
				if (child.Path.Parent == _path)
					child.SetState(new_state);
		}

		private void FireStateChange(NodeState newState, NodeState oldState)
		{
			IciClientNode.Instance.FireStateChange(this, newState, oldState);
		}

		private IciPort GetHostPort()
		{
			if (this != IciClientNode.Instance && _hostport == null)
			{
				IciNode n = IciClientNode.Instance.FindOrCreateNode(_path.Parent);
				n.UpdateLocation();
			}

			return _hostport;
		}

		private String GetAddress()
		{
			if (_address == null)
			{
				if (this != IciClientNode.Instance)
				{
					IciNode n = IciClientNode.Instance.FindOrCreateNode(_path.Parent);
					n.UpdateLocation();
				}
				else if (this.Application != null)
					_address = Application.Name;
			}
			return _address;
		}

		private node_util.client_entry[] GetClientList(bool force)
		{
			node_util.client_entry[] clientsCopy = null;

			lock (_clientListLock)
			{
				if (_clientList == null || force)
				{
					_clientList = node_util.ClientList(this);
					clientsCopy = new node_util.client_entry[_clientList.Length];
					_clientList.CopyTo(clientsCopy,0);
				}
			}

			return clientsCopy;
		}

		/// <summary>
		/// intended for ports
		/// </summary>
		private void UpdateLocation()
		{
			node_util.client_entry[] clients = GetClientList(true);
			if (clients != null)
			{
				IciNode n;
				foreach (node_util.client_entry entry in clients)
				{
					n = IciClientNode.Instance.FindOrCreateNode(_path+ entry.connection_id);
					n.SetLocation(this, entry.host_portname, entry.server_address);
				}
			}
		}

		internal void UpdateChildNodes()
		{
			node_util.client_entry[] clients = GetClientList(false);
			if (clients != null)
			{
				IciNode n;
				foreach (node_util.client_entry entry in clients)
				{
					n = IciClientNode.Instance.FindOrCreateNode(_path + entry.connection_id);
					n.SetLocation(this, entry.host_portname, entry.server_address);

					NodeState entry_state = entry.connected ? NodeState.Online : NodeState.Unavailable;
					if (n.State != entry_state)
						n.SetState(entry_state);
				}
			}
		}

		internal void SetLocation(IciNode parent, String portspec, String address)
		{
			_address = address;

			// This is to avoid blocking when no port information is specified
			//
			if (!String.IsNullOrEmpty(portspec))
			{
				// To avoid an empty list from a backreference
				//
				if (parent._ports == null)
					parent.GetClientPorts(null);

				foreach (IciPort p in parent.Ports)
					if (portspec == p.PortName || portspec == p.HostAddress)
					{
						_hostport = p;
						return;
					}

				// Here if no port was found, so update the ports and check again
				//
				parent.HasInitialPortList = false;
				parent.GetClientPorts(null);

				foreach (IciPort p in parent.Ports)
					if (portspec == p.PortName || (portspec == p.HostAddress))
					{
						_hostport = p;
						return;
					}

				util.LogException(new Exception("IciNode::SetLocation internal error"), true);
			}
		}

		internal void SetState(NodeState newState)
		{
			NodeState oldState;
			lock (_stateLock)
			{
				oldState = _state;
				_state = newState;
				UpdateState(oldState, newState);
			}
		}

		private void UpdateState(NodeState oldState, NodeState newState)
		{
			if (newState == NodeState.Online)
			{
				ResetCache();
				RebuildCache();
			}
			else
			{
				if (_path == NodePath.Local)
				{
					util.LogException(new Exception("internal error"), true);
				}
				else if (newState == NodeState.Deleted)
				{
					SetChildrenState(NodeState.Deleted);
                    _path = NodePath.Undef;
				}
                else
                {
					SetChildrenState(NodeState.Unavailable);
				}
			}

			FireStateChange(newState, oldState);
		}

		#endregion

		#region Public methods
		public IciNode[] Who()
		{
			return GetClientPorts(new List<IciNode>());
		}
		/// <summary>
		/// Verify that this node belongs to (or is able to be reached from) the given node.
		/// </summary>
		/// <param name="node">node to verify membership in</param>
		/// <returns>true iff this node belongs to node</returns>
		public bool BelongsTo(IciNode node)
		{
			return _path.BelongsTo(node.Path);
		}
		#endregion

		public override string ToString()
		{
			return AddressPath;
		}

		public int CompareTo(IciNode other)
		{
			return this.Address.CompareTo(other.Address);
		}
	}
}
