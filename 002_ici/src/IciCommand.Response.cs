/*
 * The other half of IciCommand: the command codes, the decoding of one response value from the
 * buffer that ici_execute or a multicast filled, and the buffer's address for the native call.
 * The buffer is packed little-endian in format order: b 1 byte, w 2, u and i 4 (a bool is an i),
 * f 4, d 8, s a string ending in 0; an array repeats its element until the data ends.
 */
global using cmd = ici.IciCommand;
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ici
{
	public partial class IciCommand
	{
		/// <summary>
		/// Command codes; each command takes its sub-command as the first request byte.
		/// </summary>
		public static class command
		{
			public const int query_devtype = 257;
			public const int usercmd       = 257;
		}

		private partial class rsp_buf
		{
			internal GCHandle pin;

			~rsp_buf ()
			{
				if (pin.IsAllocated)
					pin.Free ();
			}
		}

		/// <summary>
		/// The buffer stays pinned until it is collected, so it cannot move during the native call.
		/// </summary>
		private static IntPtr get_ptr (rsp_buf buf)
		{
			if (buf == null)
				return IntPtr.Zero;
			if (!buf.pin.IsAllocated)
				buf.pin = GCHandle.Alloc (buf.data, GCHandleType.Pinned);
			return buf.pin.AddrOfPinnedObject ();
		}

		/// <summary>
		/// Decodes one value of the given type at pos and moves pos past it. Reading past the data
		/// sets pos to uint.MaxValue, which make_response reports as a decode failure.
		/// </summary>
		private static object get_rsp_val (Type type, rsp_buf buf, ref uint pos)
		{
			if (type == typeof(string))
			{
				int end = pos < buf.data_len ? Array.IndexOf (buf.data, (byte)0, (int)pos, buf.data_len-(int)pos) : -1;
				if (end < 0)
					return fail (ref pos);
				string s = Encoding.ASCII.GetString (buf.data, (int)pos, end-(int)pos);
				pos = (uint)end + 1;
				return s;
			}
			if (type.IsArray)
			{
				Type item_type = type.GetElementType ();
				var items = new System.Collections.ArrayList ();
				while (pos < buf.data_len)
					items.Add (get_rsp_val (item_type, buf, ref pos));
				return items.ToArray (item_type);
			}
			if (type.IsPrimitive)
			{
				int size = type == typeof(bool) ? 4 : Marshal.SizeOf (type);
				if (pos > buf.data_len || buf.data_len-pos < size)
					return fail (ref pos);
				int at = (int)pos;
				pos += (uint)size;
				switch (Type.GetTypeCode (type))
				{
				case TypeCode.Byte   : return buf.data[at];
				case TypeCode.UInt16 : return BitConverter.ToUInt16 (buf.data, at);
				case TypeCode.UInt32 : return BitConverter.ToUInt32 (buf.data, at);
				case TypeCode.Int32  : return BitConverter.ToInt32 (buf.data, at);
				case TypeCode.Boolean: return BitConverter.ToInt32 (buf.data, at) != 0;
				case TypeCode.Single : return BitConverter.ToSingle (buf.data, at);
				case TypeCode.Double : return BitConverter.ToDouble (buf.data, at);
				}
				return fail (ref pos);
			}
			if (type.IsValueType)
			{
				object rsp = Activator.CreateInstance (type);
				append_response (buf, ref pos, ref rsp);
				return rsp;
			}
			return fail (ref pos);
		}

		private static object fail (ref uint pos)
		{
			pos = uint.MaxValue;
			return null;
		}
	}
}
