/*
 * StatusSignal decodes a device's status word into a StatusCode and a readable explanation. The
 * word is stored scaled down by 4096 and NativeValue scales it back; low bits mark disconnection,
 * lock and stopping children, while bits from 17 up name alarm slots. FullDescription follows a
 * stopped-by-child status into the child's own description, and takes alarm names from the owner's
 * AlarmSlots.
 */
using System;
using System.Text;

namespace ici.ips
{
	public class StatusSignal : Signal
	{
		public uint NativeValue
		{
			get
			{
				object tmp = base.Value;
				// A raw word of 8 is stored as 8/4096 and read back as 8; with no value the result
				// is NoIndex, which Code reports as Unknown.
				return tmp != null ? (uint)((double)tmp * 4096 ) : NoIndex;
			}
		}

		public StatusCode Code
		{
			get
			{
				// StoppedByAlarm is the fallback when no earlier test matches, e.g. any word of
				// 0x20000 or more without bit 0 set.
				StatusCode code = StatusCode.StoppedByAlarm;
				// Offline and Disabled take precedence over the status word.
				if (Owner.HostNode.State != NodeState.Online)
				{
					code = StatusCode.Offline;
				}
				else if (!enabled(Owner))
				{
					code = StatusCode.Disabled;
				}
				else
				{
					uint sw = NativeValue;
					if (sw == 0)
					{
						code = StatusCode.Ready;
					}
					else if ((sw & 0x1) != 0)
					{
						code = StatusCode.Disconnected;
					}
					else if (sw == 0x2)
					{
						code = StatusCode.Locked;
					}
					else if (sw == NoIndex)
					{
						code = StatusCode.Unknown;
					}
					else if (sw < 0x20000)
					{
						code = StatusCode.StoppedByChild;
					}
				}
				return code;
			}
		}

		private static void append(StringBuilder sb, Device dev)
		{
			sb.Append('\'');
			sb.Append(dev != null ? dev.Name : "???");
			sb.Append('\'');
		}

		/// <summary>
		/// Returns the position of the lowest set bit, or -1 when the value is 0.
		/// </summary>
		private static int first_bit(uint value)
		{
			for (int i = 0x0; i < 0x20; i++)
			{
				if (((value >> i) & 0x1) != 0)
				{
					return i;
				}
			}
			return -1;
		}

		public string FullDescription
		{
			get
			{
				StringBuilder sb = new StringBuilder();
				append(sb, Owner);
				sb.Append(' ');
				switch (Code)
				{
					case StatusCode.Ready:
						sb.Append("is working properly");
						break;
					case StatusCode.Locked:
						sb.Append("is operational but locked by ");
						append(sb, Owner.Parent);
						break;
					case StatusCode.Disabled:
						sb.Append("is disabled");
						break;
					case StatusCode.Disconnected:
						sb.Append("is not connected to required resources");
						break;
					case StatusCode.StoppedByChild:
						{
							sb.Append("is stopped by ");
							// Child bits start at bit 2: a word of 0x10 gives 0x4 after the shift
							// and child index 2; 0x6 gives index 0, which a selector device maps
							// to its current output.
							int child_index = first_bit(NativeValue >> 0x2);
							Device cdev;
							DeviceConnection conn = Owner.child_by_index(child_index);
							if (conn != null)
							{
								sb.Append('\'');
								sb.Append(conn.Name);
								sb.Append("' : ");
							}
							cdev = (Device)conn;
							append(sb, cdev);
							if (cdev != null)
							{
								sb.Append(", because ");
								sb.Append(cdev.Status.FullDescription);
							}
							break;
						}
					case StatusCode.StoppedByAlarm:
						{
							sb.Append("is stopped by alarm '");
							// Alarm bits start at bit 17: 0x40000 gives slot index 1. A zero
							// result gives -1, which as uint is out of range and shows "???".
							uint alarm_index = (uint)first_bit(NativeValue >> 0x11);
							string[] slotlist = Owner.AlarmSlots;
							string alarm_name = slotlist != null && alarm_index < slotlist.Length ? slotlist[alarm_index] : "???";
							sb.Append(alarm_name);
							sb.Append('\'');
							break;
						}
					case StatusCode.Offline:
						sb.Append("is offline");
						break;
					case StatusCode.Unknown:
					default:
						sb.Append("is in an unknown state");
						break;
				}
				return sb.ToString();
			}
		}

		internal StatusSignal(Device owner, uint initvalue)
			: base(owner, "Status", TypeCode.Double, 0)
		{
			// The raw initial word is scaled down by 4096 to match NativeValue.
			InternalUpdate(initvalue / 4096.0, DateTime.Now);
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
				// Exposes the decoded code's name instead of the numeric word.
				return Code.ToString();
			}
		}

		private static bool enabled(Device dev)
		{
			Signal enable = dev.Enable;
			// A missing Enable signal or one without a value counts as enabled.
			return enable == null || enable.Value == null || (bool)enable.Value;
		}
	}
}
