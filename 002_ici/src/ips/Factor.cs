/*
 * A Factor is one named coefficient of a Filter: it keeps the last known value, and assigning
 * Value sends the new value through the owning Filter without changing that cached value.
 */
namespace ici.ips
{
	public class Factor : SignalBase
	{
		public readonly Filter Owner;
		private float m_value;

		internal Factor(Filter owner, string name, float value)
			: base(name, System.TypeCode.Single)
		{
			m_value = value;
			Owner = owner;
		}

		protected override void InternalUpdate(object value)
		{
			m_value = (float)value;
		}

		public override object Value
		{
			get
			{
				return m_value;
			}
			set
			{
				Owner.SetFactor(this, (float)value);
			}
		}
	}
}
