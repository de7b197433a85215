/*
 * Acts as the process-wide local node: Instance builds it once, and its constructor starts a
 * background distribute thread and then initializes the native library with log, elog and event
 * callbacks. Native node events are queued and drained on that thread, which finds or creates the
 * node by path and then either sets its state or raises the log events. State changes passed to
 * FireStateChange go to an ordered thread pool, which builds a node's device list when it comes
 * online and otherwise drops its devices, filters, paths and calibration. The _nodes and _devices
 * registries are shared across these threads and guarded by locks on themselves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Threading;
using ABB.Robotics.Paint.Logging;
using ici.ips;
using static ici.util;
using ip = ici.ips.util_ips;
#pragma warning disable 1591

namespace ici
{
  public sealed class IciClientNode : IciNode
  {
    public event OnDeviceCreateDelegate OnDeviceCreate;
    public event OnLogMessageDelegate OnLogMessage;
    public event OnElogMessageDelegate OnElogMessage;
    /// <summary>
    /// Subscribers are called by StateChanged on a pool worker while that worker holds a lock on
    /// the affected node.
    /// </summary>
    public event OnStateChangeDelegate OnStateChange
    {
      add
      {
        this._onStateChange += value;
      }
      remove
      {
        this._onStateChange -= value;
      }
    }

    private event OnStateChangeDelegate _onStateChange;
    private List<IciNode> _nodes = new List<IciNode>();
    private List<Device> _devices = new List<Device>();
    private Queue<DistributeMsg> _distributeQueue = new Queue<DistributeMsg>();
    private AutoResetEvent _distributeEvent = new AutoResetEvent(false);
    private static volatile IciClientNode _myself;
    private static volatile bool _constructed;
    private static readonly object _instanceLock = new object();
    private bool _initialized;
    private Thread _iciDistributeThread;

    /// <summary>
    /// Registers itself as the first entry of _nodes, then initializes the native side; the node is
    /// Online only if that initialization succeeded.
    /// </summary>
    private IciClientNode() : base(NodePath.Local)
    {
      _myself = this;
      lock (_nodes)
        _nodes.Add(this);
      _initialized = dll_init_once();
      SetState(_initialized ? NodeState.Online : NodeState.Offline);
    }
    public static IciClientNode Instance
    {
      get
      {
        // The constructor sets _myself first, for the calls it makes itself; other threads wait
        // on the lock until it has finished.
        if (_myself == null || !_constructed)
          lock (_instanceLock)
          {
            if (_myself == null)
            {
              _myself = new IciClientNode();
              _constructed = true;
            }
          }
        return _myself;
      }
    }
    public IList<IciNode> Nodes
    {
      get
      {
        lock (_nodes)
          return _nodes.ToArray();
      }
    }
    public uint SignalUpdateRate
    {
      // The getter passes uint.MaxValue to the native rate call and returns whatever that call
      // returns.
      get { return native.ici_subscription_rate(uint.MaxValue); }
      set { native.ici_subscription_rate(value); }
    }
    /// <summary>
    /// Remove a node from the client repo
    /// </summary>
    private void RemoveNode(IciNode node)
    {
      lock (_nodes)
      {
        _nodes.Remove(node);
      }
    }
    private struct log_msg
    {
      public readonly IciNode node;
      public readonly object message;
      public log_msg(IciNode n, object m)
      {
        node = n; message = m;
      }
    }
    /// <summary>
    /// Starts the distribute thread before ici_initialize, so events queued once native callbacks
    /// are registered already have a consumer. Any exception is logged and leaves the result false.
    /// </summary>
    private bool dll_init_once()
    {
      bool res = false;
      try
      {
        SetupDistributeThread();
        
        native.log_cbd cbdLogMessage = LogMessage.IciLogCallback;
        native.elog_cbd cbdElogMessage = ElogMessage.IciElogCallback;
        native.event_cbd cbd = IciEventCallback;

        cookie_marshal.MakePtr(cbdLogMessage);
        cookie_marshal.MakePtr(cbdElogMessage);
        cookie_marshal.MakePtr(cbd);

        ip.OnDeviceCreated += util_ips_OnDeviceCreated;
        ip.OnSignalChanged += util_ips_OnSignalChanged;
        ip.OnParamChanged += util_ips_OnParamChanged;

        res = native.ici_initialize(cbdLogMessage, cbdElogMessage, cbd);
        if (!res)
          util.LogIciRes("ici_initialize() failed");
      }
      catch (Exception ex)
      {
        util.LogException(ex, true);
      }
      return res;
    }
    /// <summary>
    /// Internal for legacy reasons
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public IciNode Connect(IciNode host, String portname, String address)
    {
      lock (_nodes)
      {
        byte newNodeId = native.ici_create_connection(host, (cstr)portname, (cstr)address);

        // A connection id of 255 signals failure; otherwise the new node's path is the host path
        // extended by the id, and an already registered node with that path is reused.
        if (newNodeId == 255)
          util.ThrowIciRes("connect failed : " + portname + "/" + address);

        IciNode newnode = FindOrCreateNode(host.Path + newNodeId);
        newnode.SetLocation(host, portname, address);
        return newnode;
      }
    }
    /// <summary>
    /// Internal for legacy reasons
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public bool Connect(IciNode node)
    {
      lock (_nodes)
      {
        // A node already in the registry counts as connected and no native call is made; otherwise
        // its path is set from the parent path plus the new id before it is added.
        bool res = _nodes.Contains(node);
        if (!res)
        {
          byte newNodeId = native.ici_create_connection(node.ParentNode, (cstr)node.HostPort.PortName, (cstr)node.Address);
          res = (newNodeId != 255);
          if (res)
          {
            node.Path = node.ParentNode.Path + newNodeId;
            _nodes.Add(node);
          }
        }
        return res;
      }
    }
    public IciNode Connect(String portname, String address)
    {
      return Connect(this, portname, address);
    }
    public IciNode Connect(IPAddress address)
    {
      // Connects through an empty port name, using the address text as the address.
      return Connect(String.Empty, address.ToString());
    }
    public void Disconnect(IciNode node)
    {
      // Only logs the native result and leaves _nodes untouched; a node leaves the registry in
      // StateChanged, and only when its new state is Deleted.
      nint res = native.ici_remove_connection(node.ParentNode, node.Path.LeafId);
      util.LogIciRes(res);
    }
    public Device[] GetDevicesFromNode(IciNode node)
    {
      Device[] res;

      lock (_devices)
      {
        // The local node gets every known device; any other node gets those whose HostNode belongs
        // to it.
        if (node == this) res = _devices.ToArray();
        else
        {
          var nodeDevices = new List<Device>();
          foreach (Device dev in _devices)
          {
            if (dev.HostNode.BelongsTo(node))
              nodeDevices.Add(dev);
          }
          res = nodeDevices.ToArray();
        }
      }
      return res;
    }
    public Device[] GetDevicesOfTypeFromNode(IciNode node, string cfgTypeName)
    {
      object[] args = { (byte)1, cfgTypeName };
      // On success the result is cast to string[]. Matches follow the order of the returned names,
      // and a repeated name adds its device again. Returns null whenever the command reports an
      // error message.
      object result = typeof(string[]);
      string emsg = cmd.execute(node, cmd.command.query_devtype, args, ref result);
      if (string.IsNullOrEmpty(emsg))
      {
        var l = new List<Device>();
        string[] devNames = (string[])result;
        Device[] devs = GetDevicesFromNode(node);
        foreach (string str in devNames)
          foreach (Device dev in devs)
            if (dev.Name.Equals(str))
              l.Add(dev);

        return l.ToArray();
      }
      return null;
    }

    public Device GetDevice(IciNode node, string shortName)
    {
      Device[] devs = GetDevicesFromNode(node);
      // The name comparison ignores case; the first match wins, or null if there is none.
      return devs.Where(x => x.Name.Equals(shortName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
    }
    private void IciEventCallback(nint svr_path, int evt)
    {
      NodePath nodepath = svr_path;
      NodeState state = (NodeState)evt;
      // An event value of 0 is mapped to Offline before it is queued.
      if (state == 0)   // 0 => offline
        state = NodeState.Offline;
      QueueDistributeMsg(new DistributeMsg(nodepath, state));
    }
    private void StateChanged(IciNode node, NodeState newState, NodeState oldState)
    {
      // Runs on OrderedThreadPool, so the distribute thread is not blocked by device list building
      // or handlers. Changes of the local node itself are ignored here, and subscribers are not
      // told about them.
      OrderedThreadPool.QueueUserWorkItem(() =>
      {
        if (node != this)
        {
          lock (node)
          {
            if (newState == NodeState.Online)
            {
              CreateInitialDeviceList(node);
              node.InitDevListCreated = true;
            }
            else
            {
              // Every state other than Online, including Deleted, drops the connection of each
              // device hosted on the node and clears its filters, file paths and calibration.
              node.InitDevListCreated = false;
              // Handle state changes from the ici.embedded node (not "offline" but "connection dropped")
              lock (_devices)
                foreach (Device dev in _devices)
                {
                  if (dev.ipsHostNode == node)
                    dev.drop_connection();
                }

              Filter.RemoveFilters(node);
              FilePath.RemovePaths(node);
              Calibration.DropNode(node);

              if (newState == NodeState.Deleted)
              {
                RemoveNode(node);
              }
            }

            if (_onStateChange != null)
              _onStateChange(node, newState, oldState);
          }
        }

      });
    }
    internal void FireStateChange(IciNode node, NodeState newState, NodeState oldState)
    {
      StateChanged(node, newState, oldState);
    }
    private void CreateInitialDeviceList(IciNode node)
    {
      var lst = ip.DeviceList(node);
      foreach (ip.device_entry dev in lst)
        util_ips_OnDeviceCreated(node, dev.name, dev.fxdev, dev.status);
    }
    private Signal FindSignal(byte server, ushort handle)
    {
      return Signal.FindSignal(server, handle);
    }
    private void util_ips_OnParamChanged(IciNode node, string devname, uint parno, double value, DateTime ts)
    {
      // Bit 128 routes to filters and bit 64 to linear curves, each with its bit cleared: parno
      // 130 updates filter 2, 65 updates curve 1. Bit 128 is tested first, so 192 updates filter
      // 64.
      if ((parno & 128u) != 0)
        Filter.InternalUpdate(node, devname, (int)(parno & ~128u), (float)value, ts);
      else if ((parno & 64u) != 0)
        LinearCurve.InternalUpdate(node, devname, (int)(parno & ~64u), (float)value, ts);
      else
      {
        Device dev = FindDevice(node, devname);
        Parameter par = dev != null ? dev.ParamByIndex(parno) : null;
        if (par != null)
          par.InternalUpdate(value, ts);
      }
    }
    private void util_ips_OnSignalChanged(ip.signal_data[] change_list)
    {
      // Groups changes by their resolved Signal; changes whose server and handle match no signal
      // fall into a null-keyed group that the loop skips.
      var groups = change_list.GroupBy(sig => FindSignal(sig.server, sig.handle),
                                             sig => new SignalChange(sig.timestamp, sig.value))
                                             .Select(g => new { Signal = g.Key, Changes = g });
      if (groups != null)
      {
        // Fire a signal event for each signal's in the pack
        foreach (var x in groups.ToList())
        {
          if (x.Signal != null && x.Changes != null)
            x.Signal.InternalBulkUpdate(x.Changes.ToList());
        }
      }
    }
    private void util_ips_OnDeviceCreated(IciNode host_node, string devname, bool isfixed, uint status)
    {
      Device dev = null;
      string nodeAddr = host_node.AddressPath;
      lock (_devices)
      {
        // Looks up by address path and ips host name. A device found this way is updated in place
        // and does not raise OnDeviceCreate; only a newly created device raises it, outside the
        // lock.
        dev = FindDevice(nodeAddr, devname);
        // If we already have an instance of the device then update it
        // no need to create a new (which would mess up the new dialog)
        if (dev != null)
        {
          dev.ipsHostNode = host_node;
          dev.UtilIpsOnDeviceCreated();
          return;
        }
        else
        {
          // Create a new device instance
          dev = new Device(host_node, nodeAddr, devname, isfixed, status);
          _devices.Add(dev);
        }
      }
      if (OnDeviceCreate != null)
        OnDeviceCreate(dev);
    }

    internal struct DistributeMsg
    {
      public readonly NodePath ServerPath;
      /// <summary>
      /// Holds either a NodeState or a message object destined for LogServerMessage.
      /// </summary>
      public readonly object ServerEvent;
      public DistributeMsg(NodePath svr_path, object svr_event)
      {
        ServerPath = svr_path;
        ServerEvent = svr_event;
      }
    }

    private void SetupDistributeThread()
    {
      _iciDistributeThread = new Thread(DistributeThread);
      _iciDistributeThread.Name = "ICI distribute thread";
      // A background thread does not keep the process alive at shutdown.
      _iciDistributeThread.IsBackground = true;
      _iciDistributeThread.Priority = ThreadPriority.AboveNormal;
      _iciDistributeThread.Start();
    }
    private void DistributeThread()
    {

      while (true)
      {
        try
        {
          // The event auto-resets, so a single wake-up drains every message queued by then,
          // including messages whose Set arrived while draining. An exception is logged and the
          // loop keeps running, but the message being handled is already dequeued and is lost.
          _distributeEvent.WaitOne();
          while (_distributeQueue.Count > 0)
          {
            DistributeMsg msg;
            lock (_distributeQueue)
            {
              msg = _distributeQueue.Dequeue();
            }
            Distribute(msg);
          }
        }
        catch (Exception ex)
        {
          Log.Exception(ex);
        }
      }
    }
    internal void QueueDistributeMsg(DistributeMsg msg)
    {
      lock (_distributeQueue)
      {
        _distributeQueue.Enqueue(msg);
        _distributeEvent.Set();
      }
    }
    private void Distribute(DistributeMsg msg)
    {
      // Messages for an unknown path register a new node before it is handled.
      IciNode node = FindOrCreateNode(msg.ServerPath);

      if (msg.ServerEvent is NodeState)
      {
        NodeState newState = (NodeState)msg.ServerEvent;
        node.SetState(newState);
      }
      else
        LogServerMessage(new log_msg(node, msg.ServerEvent));
    }
    private void LogServerMessage(log_msg msg)
    {
      // Objects that are neither LogMessage nor ElogMessage are dropped silently.
      if (msg.message is LogMessage)
      {
        if (OnLogMessage != null)
          OnLogMessage(msg.node, msg.message as LogMessage);
      }
      else if (msg.message is ElogMessage)
      {
        if (OnElogMessage != null)
          OnElogMessage(msg.node, msg.message as ElogMessage);
      }
    }
    internal IciNode FindOrCreateNode(NodePath path)
    {
      lock (_nodes)
      {
        foreach (var node in _nodes)
          if (node.Path == path)
            return node;

        IciNode newNode = new IciNode(path);
        _nodes.Add(newNode);
        return newNode;
      }
    }
    /// <summary>
    /// Unlike the path overload, this one returns a new node without adding it to _nodes; the
    /// search runs over a snapshot copy from Nodes.
    /// </summary>
    internal IciNode FindOrCreateNode(IciPort hostPort, string address)
    {
      foreach (IciNode n in this.Nodes)
      {
        if (n.HostPort == hostPort && n.Address == address)
          return n;
      }
      return new IciNode(hostPort, address);
    }
    internal IciNode[] FindAttachedNodes(IciPort port)
    {
      List<IciNode> lst = new List<IciNode>();
      // cache method in native lib crashes if cache is empty
      port.HostNode.UpdateChildNodes();
      IciNode[] iciNodes = null;
      lock (_nodes)
      {
        iciNodes = _nodes.ToArray();
      }
      foreach (var n in iciNodes)
      {
        if (n.HostPort == port)
          lst.Add(n);
      }
      return lst.ToArray();
    }
    internal Device FindDevice(IciNode node, string dev_name)
    {
      lock (_devices)
      {
        foreach (Device dev in _devices)
        {
          // Only devices whose ips host node the given node belongs to are considered. For the
          // exact ips host the name is compared with ipsHostName; for other candidates both
          // HostNode and Name must match.
          if (node.BelongsTo(dev.ipsHostNode))
          {
            if (dev.ipsHostNode == node)
            {
              if (dev.ipsHostName == dev_name)
                return dev;
            }
            else if ((dev.HostNode == node) && (dev.Name == dev_name))
              return dev;
          }
        }
        return null;
      }
    }
    /// <summary>
    /// Takes no lock of its own and relies on the caller holding the lock on _devices, as
    /// util_ips_OnDeviceCreated does.
    /// </summary>
    private Device FindDevice(string host_path, string dev_name)
    {
      foreach (Device dev in _devices)
        if (dev.ipsHostPath == host_path && dev.ipsHostName == dev_name)
          return dev;
      return null;
    }
  }
}
