namespace ici.ips
{
	/// <summary>
	/// Command codes of the device layer and the numbers of the standard signals every device has.
	/// </summary>
	internal static class CmdObject
	{
		internal enum vici : ushort
		{
			FilterInfo = 260,	// sub-commands 0 filters, 1 factors, 2 set a factor
			AlarmInfo  = 260	// sub-command 3 alarm slots of a device
		}

		internal enum StdSignals
		{
			Status  = 0,
			Enable  = 1,
			Connect = 2,
			Value   = 3
		}
	}
}
