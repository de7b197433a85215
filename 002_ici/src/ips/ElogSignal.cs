/*
 * An ElogSignal holds a device's most recent event-log message and shows it as text for five
 * seconds. One static handler, attached to the client's OnElogMessage event when the first
 * ElogSignal is built, sends each message that names a "Device" or "Device/Signal" to that
 * device's Alarm. updateElog records severity, source signal and code and re-arms a one-shot timer
 * whose callback, clearElog, empties the signal again.
 */
using System;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using ABB.Robotics.Paint.Logging;

namespace ici.ips
{
	public class ElogSignal : Signal
	{
		/// <summary>
		/// Zero severity marks "no message"; clearElog resets to it.
		/// </summary>
		private const Log.Severity no_severity = (Log.Severity)0;
		private Log.Severity m_severity = no_severity;
		private Signal m_signal = null;
		private System.Threading.Timer m_elog_timer = null;

		private enum elog_codes : int
		{
			TrigError = 3200,
			LockViolation = 3201,
			Disabled = 3202,
			Disconnected = 3203,
			ChildProblem = 3204,
			AlarmProblem = 3205,
			LockFailed = 3206,
			LimitAlarmHi = 3207,
			LimitAlarmLo = 3208,
			DeviationAlarmHi = 3209,
			DeviationAlarmLo = 3210,
			CompensationHi = 3211,
			CompensationLo = 3212,
			PotLifeTimeOut = 3213,
			SetPointHi = 3214,
			SetPointLo = 3215,
			TrigSeqErr = 3216,
			TrigUnxErr = 3217,
			TrigTmOutUp = 3218,
			TrigTmOutDown = 3219,
			NoFeedBack = 3220,
			RegLimitHi = 3221,
			RegLimitLo = 3222,
			InterlockViolation = 3223,
			AlarmAckRequired = 3224,
			ServoFault = 3225,
			SetPointError = 3226,
		};

		/// <summary>
		/// Starts empty, with no code, severity or source signal.
		/// </summary>
		internal ElogSignal(Device owner)
			: base(owner, "Elog", TypeCode.Int32, UInt32.MaxValue)
		{
			subscribe_once();
			clearElog(null);
		}

		/// <summary>
		/// 0 when no message is shown, which also makes Value an empty string.
		/// </summary>
		public int Code
		{
			get
			{
				object tmp = base.Value;
				return tmp != null ? (int)tmp : 0;
			}
		}

		public Signal Signal
		{
			get
			{
				return m_signal;
			}
		}

		public Log.Severity Severity
		{
			get
			{
				return m_severity;
			}
		}

		public override bool Settable
		{
			get
			{
				return false;
			}
		}

		public override Object Value
		{
			get
			{
				return elog_lookup();
			}
		}

		/// <summary>
		/// Builds "source severity : code", e.g. a message with code 3207 on signal "Flow" at Error
		/// severity reads "Flow Error : LimitAlarmHi"; the source part is left out when there is no
		/// signal.
		/// </summary>
		private string elog_lookup()
		{
			string name = String.Empty;
			lock (this)
			{
				if (Code != 0)
				{
					if (m_signal != null)
					{
						name += (m_signal.Name + " ");
					}
					name += Severity.ToString() + " : ";
					name += ElogText(Code);
				}
			}
			return name;
		}

		public static string ElogText(int code)
		{
			// Enum ToString gives back the digits for undefined values, which is how unknown codes
			// are detected, e.g. 42 becomes "unknown code (42)".
			elog_codes enum_val = (elog_codes)code;
			string code_text = enum_val.ToString();
			if (code_text == code.ToString())
			{
				code_text = "unknown code (" + code + ")";
			}
			return code_text;
		}

		private void clearElog(Object state)
		{
			lock (this)
			{
				m_elog_timer = null;
				m_severity = no_severity;
				m_signal = null;
				InternalUpdate(null);
			}
		}

		private void updateElog(ElogMessage msg, Signal signal)
		{
			// The timer is held in a local, as a clear that runs in between sets the field to null.
			System.Threading.Timer timer;
			lock (this)
			{
				if (m_elog_timer == null)
				{
					m_elog_timer = new System.Threading.Timer(new System.Threading.TimerCallback(clearElog), null, Timeout.Infinite, Timeout.Infinite);
				}
				timer = m_elog_timer;
			}
			// Stopping the timer first keeps a pending clear from wiping the new message; the 5 s
			// countdown restarts once the update is stored.
			timer.Change(Timeout.Infinite, Timeout.Infinite);
			lock (this)
			{
				m_severity = msg.Severity;
				m_signal = signal;
				InternalUpdate((double)msg.Code, msg.TimeStamp);
				m_elog_timer = timer;
			}
			timer.Change(5000, Timeout.Infinite);
		}

		private static bool _started = false;
		/// <summary>
		/// Ensures the handler is attached only once for all devices.
		/// </summary>
		private static void subscribe_once()
		{
			if (!_started)
			{
				IciClientNode.Instance.OnElogMessage += new OnElogMessageDelegate(ElogMessageHandler);
				_started = true;
			}
		}

		private static void ElogMessageHandler(IciNode node, ElogMessage msg)
		{
			// Only messages whose single argument is a string are handled; the string names a
			// device, optionally followed by "/signal".
			if (msg.Unit == (int)TypeCode.String && msg.Arguments.Length == 1 && msg.Arguments[0] is string)
			{
				string[] parts = ((string)msg.Arguments[0]).Split('/');
				Device dev = IciClientNode.Instance.FindDevice(node, parts[0]);
				if (dev != null)
				{
					Signal signal = null;
					if (parts.Length == 2)
					{
						signal = dev.FindSignal(parts[1]);
					}
					else
					{
						// With no signal part, the alarm is attributed to the device's Value
						// signal.
						signal = dev.Value;
					}
					dev.Alarm.updateElog(msg, signal);
				}
			}
		}

	}
}
