/*
 * Shared enums and delegate signatures: node lifecycle states and the callback shapes for device
 * creation, log, event-log and state-change notifications.
 */
namespace ici
{
	public enum NodeState { Unavailable, Online, Offline, Deleted, Idle }

	public delegate void OnDeviceCreateDelegate(ici.ips.Device dev);
	public delegate void OnElogMessageDelegate(IciNode node, ElogMessage msg);
	public delegate void OnLogMessageDelegate(IciNode node, LogMessage msg);
	public delegate void OnStateChangeDelegate(IciNode node, NodeState newState, NodeState oldState);
}

namespace ici.ips
{
	/// <summary>
	/// Ready and Calibrating both equal 0, so they cannot be told apart at runtime.
	/// </summary>
	public enum CalibrationState { Unknown = -1, Calibrating = 0, Ready = Calibrating, Success = 1, Error = 2 }
	public enum Existing { Unknown = -1, False = 0, True = 1 }
	public enum Status { NotOK, OK }
	public enum StatusCode { Ready, Locked, Disabled, Disconnected, StoppedByChild, StoppedByAlarm, Offline, Unknown }
}
