/*
 * A device value whose index reaches the base with bit 128 set, so 5 becomes 133; it is settable
 * only when Info is present.
 */
namespace ici.ips
{
	public class Parameter : DeviceValue
	{
		public readonly ParamInfo Info;
		public Parameter(Device owner, string name, IpsUnit unit, uint index, ParamInfo info)
			: base(owner, name, unit, index | 128u)
		{ Info = info; }
		public override bool Settable { get { return !(Info == null); } }
	}
}
