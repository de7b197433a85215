/*
 * Pairs a target TypeCode with an optional label and converts doubles into that type. Converting a
 * uint code looks it up in a shared table, which is filled once from util_ips.UnitList; unknown
 * codes get a shared Double unit with null Text.
 */
using System;
using System.Collections.Generic;
using ABB.Robotics.Paint.Logging;

namespace ici.ips
{
	public class IpsUnit
	{
		static Dictionary<uint, IpsUnit> m_units = new Dictionary<uint, IpsUnit>();

		public static implicit operator IpsUnit(System.TypeCode type)
		{
			return new IpsUnit(type, null);
		}
		public static implicit operator IpsUnit(uint code)
		{
			lock (m_units)
			{
				if (m_units.Count == 0)
				{
					foreach (util_ips.unit_info item in util_ips.UnitList())
						m_units.Add(item.code, new IpsUnit(item.type, item.text));
				}
			}
			if (!m_units.ContainsKey(code)) return m_dummy;
			return m_units[code];
		}
		static IpsUnit m_dummy = (IpsUnit)TypeCode.Double;

		public static double Convert(object value)
		{
			return (double)System.Convert.ChangeType(value, TypeCode.Double);
		}

		public readonly string Text;
		readonly TypeCode m_type;

		public object Convert(double v)
		{
			object rc = null;
			// NaN and infinities give null, and a failed conversion is logged and also gives null.
			// Example: with Int32 as the type, 2.6 becomes 3.
			try { rc = double.IsNaN(v) || double.IsInfinity(v) ? null : System.Convert.ChangeType(v, m_type); }
			catch (Exception ex) { Log.Exception(ex); }
			return rc;
		}
		IpsUnit(TypeCode type, string text) { m_type = type; Text = text; }

		public TypeCode UnitTypeCode { get { return m_type; } }
	}
}
