/*
 * Keeps device XY curves in step with the remote node. GetCurveOwnersFrom asks a node for curve
 * info and gives each known device an array of curve slots built from a bitmask; each new curve
 * then fetches its own data. The first curve created subscribes to two multicast channels. Updates
 * are routed by device name and slot index to the matching curve, which overwrites its data and
 * raises the static CurveChanged event.
 */
using ABB.Robotics.Paint.Logging;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ici.ips
{
	public delegate void ChangedBulkEventHandler<TSender>(TSender sender, IList<SignalChange> changes);
	public delegate void ChangedEventHandler<TSender>(TSender sender);

	public struct SignalChange
	{
		public readonly DateTime Timestamp;
		public readonly double Value;
		public SignalChange(DateTime timestamp, double value) { Timestamp = timestamp; Value = value; }
	}

	public class XYCurve
	{
		public override string ToString() { return "{ " + CurveNo + " : " + MinX + " -> " + MaxX + " }"; }
		static bool _initialized;

		/// <summary>
		/// Runs on every curve construction but subscribes only the first time; channel 0 carries
		/// whole curves, channel 1 only point lists.
		/// </summary>
		static void mcast_init()
		{
			if (!_initialized)
			{
				cmd.misc_mcast_subscribe(0, typeof(CurveMcast), curve_mcast_callback);
				cmd.misc_mcast_subscribe(1, typeof(PointMcast), point_mcast_callback);
				_initialized = true;
			}
		}
		static void curve_mcast_callback(IciNode node, object mcast)
		{
			CurveMcast m = (CurveMcast)mcast;
			XYCurve curve = lookup(node, ref m.path);
			if (curve != null) { curve._data = m.data; FireCurveChanged(curve); }
		}
		static void point_mcast_callback(IciNode node, object mcast)
		{
			PointMcast m = (PointMcast)mcast;
			XYCurve curve = lookup(node, ref m.path);
			// Only the Y list is replaced; MinX and MaxX keep their values, so Step changes when
			// the new list has a different length.
			if (curve != null) { curve._data.Points = m.Points; FireCurveChanged(curve); }
		}
		static XYCurve lookup(IciNode node, ref CurvePath path)
		{
			Device d = IciClientNode.Instance.GetDevice(node, path.device_name);
			if (d == null) { return null; }
			XYCurve[] curves = d.Curves;
			// Yields null when the device has no curve array or when the slot at that index was
			// not set in the mask.
			return curves != null ? curves[path.index] : null;
		}
		public static event ChangedEventHandler<XYCurve> CurveChanged;

		readonly Device _owner;
		readonly int _index;
		XYCurve.CurveData _data;

		XYCurve(Device owner, int index)
		{
			mcast_init();
			_owner = owner;
			_index = index;
			GetCurveData(ref _data);
		}
		internal static IList<Device> GetCurveOwnersFrom(IciNode node)
		{
			IList<Device> devices = new List<Device>();
			object rc = typeof(XYCurveInfo[]);
			// rc goes in holding the expected result type and is read as the array once execute
			// returns null; any other return leaves the list empty.
			if (cmd.execute(node, 261, (byte)2, ref rc) == null)
			{
				XYCurveInfo[] a_curves = rc as XYCurveInfo[];
				foreach (XYCurveInfo ci in a_curves)
				{
					Device device = IciClientNode.Instance.GetDevice(node, ci.DeviceName);
					if (device != null)
					{
						XYCurve[] curves = new XYCurve[ci.IdxMax];
						for (int i = 0; i < curves.Length; i++)
						{
							// Example: IdxMax 4 and IdxMask 5 (binary 0101) create curves in slots
							// 0 and 2 and leave slots 1 and 3 null.
							int mask = 1 << i;
							if ((ci.IdxMask & mask) != 0) { curves[i] = new XYCurve(device, i); }
						}
						device.Curves = curves;
						devices.Add(device);
					}
				}
			}
			return devices;
		}

		/// <summary>
		/// smallest X value (WTD)
		/// </summary>
		public float MinX { get { return _data.MinX; } }
		/// <summary>
		/// largest X value (WTD)
		/// </summary>
		public float MaxX { get { return _data.MaxX; } }
		/// <summary>
		/// list of y-values
		/// </summary>
		public float[] Points { get { return _data.Points; } }
		/// <summary>
		/// distance between 'sample' (WTD)
		/// </summary>
		public float Step
		{
			get
			{
				int pts = Points != null ? Points.Length - 1 : 0;
				// Example: MinX 0, MaxX 10 and 6 points give 5 gaps, so Step is 2; fewer than two
				// points give NaN.
				return pts <= 0 ? float.NaN : (MaxX - MinX) / pts;
			}
		}
		/// <summary>
		/// index into owner device's array of curve slots
		/// </summary>
		public int CurveNo { get { return _index; } }

		void GetCurveData(ref CurveData data)
		{
			object rc = typeof(CurveData),
				arg = new object[]{ (byte)3, _owner.ipsHostName, (byte)_index	}
			;
			// If the command fails, data keeps its old value, which on first use holds only
			// defaults, with Points null.
			if (cmd.execute(_owner.ipsHostNode, 261, arg, ref rc) == null)
				data = (CurveData)rc;
		}
		static void FireCurveChanged(XYCurve curve) { if (CurveChanged != null) { CurveChanged(curve); } }

		#region MCAST types
		struct CurveMcast { public CurvePath path; public CurveData data; }
		struct PointMcast { public CurvePath path; public float[] Points; }
		struct CurvePath { public string device_name; public byte index; }

		struct CurveData { public float MinX; public float MaxX; public float[] Points; }
		struct XYCurveInfo { public byte IdxMax; public byte IdxMask; public string DeviceName; }
		#endregion
	}
}
