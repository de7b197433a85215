using System;
using ABB.Robotics.Paint.Logging;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace ici.ips
{
	public class IPS : IDisposable
	{
		/// <summary>
		/// called when the state of the IPS changes
		/// </summary>
		public event OnStateChangeDelegate OnStateChange
		{
			add { _onStateChange += value; }
			remove { _onStateChange -= value; }
		}
		/// <summary>
		/// called when a log message is posted on IPS or any child
		/// </summary>
		public event OnLogMessageDelegate OnLogMessage;
		/// <summary>
		/// called when an event message is posted on IPS or any child
		/// </summary>
		public event OnElogMessageDelegate OnElogMessage;
		/// <summary>
		/// called when a device is added at IPS or any child
		/// </summary>
		public event OnDeviceCreateDelegate OnDeviceCreate;

		public readonly IciNode MainNode;

		/// <summary>
		/// create IPS object using IP address of remote IPS
		/// </summary>
		public IPS(IPAddress target)
		{
			IciClientNode.Instance.OnLogMessage += _client_OnLogMessage;
			IciClientNode.Instance.OnStateChange += _client_OnStateChange;
			IciClientNode.Instance.OnDeviceCreate += _client_OnDeviceCreate;
			IciClientNode.Instance.OnElogMessage += _client_OnElogMessage;

			Log.Msg(Log.Severity.Note, target.ToString(), "Connecting to IPS @ {0}", target);

			MainNode = IciClientNode.Instance.Connect(target);
		}
		event OnStateChangeDelegate _onStateChange;

		/// <summary>
		/// IP address of controller
		/// </summary>
		public IPAddress Address { get { return IPAddress.Parse(MainNode.Address); } }
		/// <summary>
		/// array of all generic Ici devices in IPS
		/// </summary>
		public Device[] Devices { get { return IciClientNode.Instance.GetDevicesFromNode(MainNode); } }

		Purger _purger;
		public Purger Purger
		{
			get
			{
				if (_purger == null) { _purger = new Purger(this); }
				return _purger;
			}
		}

		/// <summary>
		/// fetch file path to index files on RobotWare controller
		/// </summary>
		public string PathToIndexFiles { get { return FilePath.GetFrom(MainNode, FilePath.PathType.IndexPath); } }

		void _client_OnLogMessage(IciNode node, LogMessage msg)
		{
			if (IsHostOrChildNode(node) && OnLogMessage != null)
				OnLogMessage(node, msg);
		}
		void _client_OnElogMessage(IciNode node, ElogMessage msg)
		{
			if (IsHostOrChildNode(node) && OnElogMessage != null)
				OnElogMessage(node, msg);
		}
		void _client_OnDeviceCreate(Device dev)
		{
			if (IsHostOrChildNode(dev.ipsHostNode) && OnDeviceCreate != null)
				OnDeviceCreate(dev);
		}
		void _client_OnStateChange(IciNode node, NodeState newState, NodeState oldState)
		{
			if ((node == MainNode) && (_onStateChange != null))
				_onStateChange(node, newState, oldState);
		}
		bool IsHostOrChildNode(IciNode node)
		{
			if (MainNode != null && node.BelongsTo(MainNode))
				return true;

			return false;
		}
		public void Dispose()
		{
			IciClientNode.Instance.OnLogMessage -= _client_OnLogMessage;
			IciClientNode.Instance.OnStateChange -= _client_OnStateChange;
			IciClientNode.Instance.OnDeviceCreate -= _client_OnDeviceCreate;
			IciClientNode.Instance.OnElogMessage -= _client_OnElogMessage;

			IciClientNode.Instance.Disconnect(MainNode);
		}
		public Device GetDevice(string shortName) { return IciClientNode.Instance.GetDevice(MainNode, shortName); }
		public Device[] GetDevicesOfType(string domain) { return IciClientNode.Instance.GetDevicesOfTypeFromNode(MainNode, domain); }

		public override string ToString() { return "IPS:" + MainNode.FullAddress; }
		public IList<Device> GetXYCurveDevices() { return XYCurve.GetCurveOwnersFrom(MainNode); }
		public Calibrator[] Calibrators { get { return Calibrator.GetCalibrators(MainNode); } }
	}
}
