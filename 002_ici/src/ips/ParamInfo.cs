/*
 * Holds a parameter's default and range, each converted through the unit, so a NaN or infinite
 * input ends up null.
 */
using System;

namespace ici.ips
{
	public class ParamInfo
	{
		public readonly object Default;
		public readonly object MinValue;
		public readonly object MaxValue;

		internal ParamInfo(IpsUnit unit, double dflt, double min, double max)
		{
			Default = unit.Convert(dflt);
			MinValue = unit.Convert(min);
			MaxValue = unit.Convert(max);
		}
	}
}
