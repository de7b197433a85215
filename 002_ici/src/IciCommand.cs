/*
 * Marshals typed command requests and responses across the native ici_execute call. A request (a
 * primitive, string, struct or object[]) is flattened into an argument list. make_request encodes
 * that list as a format string with one letter per argument, plus native argument words. A
 * response template (a Type, a value, or arrays of them) is turned into a blank instance by
 * response_normalize and described by make_rspfmt. After the call, make_response decodes the reply
 * from a 2000-byte buffer in field order, and a size mismatch becomes an error string.
 * misc_mcast_subscribe uses the same decoding for broadcasts that the native layer writes into one
 * shared static buffer.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ici
{
	public partial class IciCommand
	{
		public delegate void mcast_delegate (IciNode server, object mcast);

		/// <summary>
		/// execute returns these two results to the caller but does not log them.
		/// </summary>
		public const string false_return  = "false returned";
		public const string cmd_not_found = "cmd not found";

		[StructLayout (LayoutKind.Sequential)] private struct minfo
		{
			public ushort major;
			public ushort minor;
			public ushort revision;
			public ushort build;
			public string name;
		}

		/// <summary>
		/// Fixed 2000-byte buffer. data_len is set to the byte count the native side reports,
		/// before decoding starts.
		/// </summary>
		private partial class rsp_buf
		{
			public readonly byte[] data;
			public           int   data_len;

			public rsp_buf ()
			{
				data     = new byte[2000];
				data_len = 0;
			}
		}

		private class mcast_receiver
		{
			/// <summary>
			/// One buffer shared by every subscription, and each broadcast callback decodes from
			/// it.
			/// </summary>
			public static readonly rsp_buf buffer   = new rsp_buf ();
			public static native.ici_misc_mcast_cb ici_misc_mcast_cb;
			private readonly mcast_delegate callback;
			private readonly Type multicast;

			public mcast_receiver (Type mcast, mcast_delegate cb)
			{
				// The native callback delegate is made on the first subscription and kept in a
				// static field. Every receiver uses this same delegate, and the cookie tells which
				// receiver a broadcast is for.
				if (ici_misc_mcast_cb == null)
				{
					ici_misc_mcast_cb = new native.ici_misc_mcast_cb (mcast_callback);
					util.cookie_marshal.MakePtr (ici_misc_mcast_cb);
				}
				multicast = mcast;
				callback  = cb;
			}

			private static void mcast_callback (IntPtr server, int data_sz, IntPtr cookie)
			{
				mcast_receiver obj = util.cookie_marshal.GetObject (cookie) as mcast_receiver;
				// A fresh blank template is built for each broadcast, so earlier decoded values
				// are never reused.
				object rsp = response_normalize (obj.multicast);
				buffer.data_len = data_sz;
				string err = make_response (buffer, ref rsp);
				if (err == null)
					obj.callback (IciClientNode.Instance.FindOrCreateNode ((NodePath)server), rsp);
				else
					util.LogException (new Exception (err), true);
			}
		}

		/// <summary>
		/// One letter per scalar: b byte, w ushort, u uint, i int and bool, f float, d double, s
		/// string. Any other type sets the format to null. Once it is null, nothing is appended any
		/// more.
		/// </summary>
		private static void add_fmt (Type type, ref string cmd_fmt)
		{
			if (cmd_fmt != null)
				switch (Type.GetTypeCode (type))
				{
				case TypeCode.Byte   : cmd_fmt += 'b'; break;
				case TypeCode.UInt16 : cmd_fmt += 'w'; break;
				case TypeCode.UInt32 : cmd_fmt += 'u'; break;
				case TypeCode.Boolean:
				case TypeCode.Int32  : cmd_fmt += 'i'; break;
				case TypeCode.Single : cmd_fmt += 'f'; break;
				case TypeCode.Double : cmd_fmt += 'd'; break;
				case TypeCode.String : cmd_fmt += 's'; break;
				default : cmd_fmt = null; break;
				}
		}

		/// <summary>
		/// Returns an empty string when no response is expected, and null when the response cannot
		/// be described.
		/// </summary>
		private static string make_rspfmt (object cmd_arg)
		{
			string cmd_fmt = "";
			if (cmd_arg != null)
				make_rspfmt (cmd_arg, ref cmd_fmt);
			return cmd_fmt;
		}

		private static void make_rspfmt (object cmd_arg, ref string cmd_fmt)
		{
			if (cmd_arg != null)
			{
				Type type = cmd_arg.GetType ();

				if (type.IsPrimitive || type == typeof(string))
					add_fmt (type, ref cmd_fmt);

				else if (type.IsValueType)
				{
					// Struct fields are described in the order GetFields returns them, which must
					// match the order used when decoding.
					foreach (var field in type.GetFields ())
					{
						// A field is described from a blank instance of its declared type, not
						// from its current value.
						object dummy = response_normalize (field.FieldType);
						make_rspfmt (dummy, ref cmd_fmt);
					}
				}
				else if (type.IsArray)
				{
					Array list = (Array)cmd_arg;
					// Only one '+' section is allowed, so a second array makes the whole format
					// illegal. Example: typeof(minfo[]) normalizes to a one-element minfo array
					// and gives "+wwwws".
					if (cmd_fmt == null || cmd_fmt.Contains ("+"))
						cmd_fmt = null;
					else
					{
						cmd_fmt += '+';
						foreach (object item in list)
							make_rspfmt (item, ref cmd_fmt);
					}
				}
			}
			// If nothing could be described, the result becomes null so callers treat it as
			// illegal.
			if (string.IsNullOrEmpty (cmd_fmt))
				cmd_fmt = null;
		}

		[StructLayout (LayoutKind.Explicit)] private struct _double_union
		{
			[FieldOffset (0)] public long   ival;
			[FieldOffset (0)] public double fval;
		}

		[StructLayout (LayoutKind.Explicit)] private struct _float_union
		{
			[FieldOffset (0)] public int   ival;
			[FieldOffset (0)] public float fval;
		}

		/// <summary>
		/// Integers and bools are passed by value in the IntPtr word, while float, double and
		/// string values are passed as the address of a pinned buffer.
		/// </summary>
		private static string make_request (object[] cmd_args, out IntPtr[] args)
		{
			args = null;
			string cmd_fmt = string.Empty;
			if (cmd_args != null)
			{
				int NN = cmd_args.Length;
				args = new IntPtr[NN];
				for (int N = 0; N < NN; ++ N)
				{
					object cmd_arg = cmd_args[N];
					// A null argument has TypeCode.Empty, so both the format and the result become
					// null.
					Type arg_type = cmd_arg != null ? cmd_arg.GetType () : null;
					add_fmt (arg_type, ref cmd_fmt);
					switch (Type.GetTypeCode (arg_type))
					{
					case TypeCode.Boolean:
						args [N] = new IntPtr ((bool)cmd_arg ? 1 : 0);
						break;
					case TypeCode.Byte:
						args [N] = new IntPtr ((byte)cmd_arg);
						break;
					case TypeCode.UInt16:
						args [N] = new IntPtr ((ushort)cmd_arg);
						break;
					case TypeCode.UInt32:
						args [N] = new IntPtr ((uint)cmd_arg);
						break;
					case TypeCode.Int32:
						args [N] = new IntPtr ((int)cmd_arg);
						break;
					case TypeCode.Single:
						float[] data_s = { (float)cmd_arg };
						args [N] = pin (data_s, cmd_args, N);
						break;
					case TypeCode.Double:
						double[] data_d = { (double)cmd_arg };
						args [N] = pin (data_d, cmd_args, N);
						break;
					case TypeCode.String:
						sbyte[] data_c = (sbyte[])(util.cstr)(string)cmd_arg;
						args [N] = pin (data_c, cmd_args, N);
						break;
					default:
						return null; // illegal cmd_arg!
					}
				}
			}
			return cmd_fmt;
		}

		/// <summary>
		/// Pins the buffer so that it cannot move, and puts the handle in place of the argument in
		/// cmd_args, where execute_native frees it once the native call has returned.
		/// </summary>
		private static IntPtr pin (Array data, object[] cmd_args, int N)
		{
			GCHandle handle = GCHandle.Alloc (data, GCHandleType.Pinned);
			cmd_args [N] = handle;
			return handle.AddrOfPinnedObject ();
		}

		private static unsafe int get_int32 (byte[] data, ref uint pos)
		{
			fixed (byte *p = &data[pos])
			{
				pos += 4;
				return Marshal.ReadInt32 (new IntPtr (p));
			}
		}

		/// <summary>
		/// Primitives and strings are replaced by the decoded value. Struct fields are set on the
		/// boxed struct held in rsp, so the values survive. Each array element is decoded by its
		/// runtime type. Any other type forces pos to uint.MaxValue, which make_response reports as
		/// a decode failure.
		/// </summary>
		private static void append_response (rsp_buf buf, ref uint pos, ref object rsp)
		{
			Type rsp_type = rsp.GetType ();

			if (rsp_type.IsPrimitive || rsp_type == typeof(string))
				rsp = get_rsp_val (rsp_type, buf, ref pos);

			else if (rsp_type.IsValueType)
			{
				foreach (var field in rsp_type.GetFields ())
					field.SetValue (rsp, get_rsp_val (field.FieldType, buf, ref pos));
			}
			else if (rsp_type.IsArray)
			{
				Array list = (Array)rsp;
				int NN =  list.Length;
				for (int N = 0; N < NN; ++ N)
					list.SetValue (get_rsp_val (list.GetValue (N).GetType (), buf, ref pos), N);
			}
			else
			{
				rsp = null;
				pos = uint.MaxValue;
			}
		}

		private static string make_response (rsp_buf buf, ref object rsp)
		{
			uint pos = 0;
			make_response (buf, ref pos, ref rsp);
			// Decoding must use exactly data_len bytes. Reading past the end gives "response
			// decode failed", and leaving bytes unread gives "response larger than asked for".
			if (pos != buf.data_len)
				return
					pos > buf.data_len ?
					"response decode failed"
					:
					"response larger than asked for";

			return null;
		}

		private static void make_response (rsp_buf buf, ref uint pos, ref object rsp)
		{
			if (rsp != null)
			{
				Array list = rsp as Array;
				// A one-element array means "repeat until the buffer is used up". For example, a
				// minfo[1] template with three records in the buffer grows to three elements. An
				// empty buffer gives a zero-length array.
				if (list != null && list.Length == 1)
				{
					object item = list.GetValue (0);
					// A null element has no type to decode, so it counts as a decode failure.
					if (item == null)
					{
						rsp = null;
						pos = uint.MaxValue;
						return;
					}
					Type item_type = item.GetType ();
					if (buf.data_len == 0)
					{
						rsp = Array.CreateInstance (item_type, 0);
						item = null;
					}
					while (item != null)
					{
						append_response (buf, ref pos, ref item);
						list.SetValue (item, list.Length-1);
						if (pos < buf.data_len)
						{
							// The next element starts as a clone of the previous array, an empty
							// string, or a new default instance.
							if (item_type.IsArray)
								item = ((Array)item).Clone ();
							else
							if (item_type == typeof(string))
								item = string.Empty;
							else
								item = Activator.CreateInstance (item_type);
							Array rsp_list = Array.CreateInstance (item_type, list.Length+1);
							Array.Copy (list, rsp_list, list.Length);
							rsp  = list = rsp_list;
						}
						else
							item = null;
					}
				}
				else
					append_response (buf, ref pos, ref rsp);
			}
		}

		/// <summary>
		/// A scalar becomes one argument. A struct becomes its field values, with null strings
		/// turned into empty ones, and a struct with no fields gives null. An object[] is copied,
		/// and any other type gives null, which normalize_and_execute reports as illegal.
		/// </summary>
		private static object[] request_normalize (object cmd_arg)
		{
			Type cmd_type = cmd_arg.GetType ();

			if (cmd_type.IsPrimitive || cmd_type == typeof(string))
				return new object[] { cmd_arg };

			else if (cmd_type.IsValueType)
			{
				var fields = cmd_type.GetFields ();
				int count = fields.Length;
				object[] cmd_args = count > 0 ? new object[count] : null;
				for (int N = 0; N < count; ++ N)
				{
					object field = fields[N].GetValue (cmd_arg);
					if (field == null && fields[N].FieldType == typeof(string))
						field = string.Empty;
					cmd_args [N] = field;
				}
				return cmd_args;
			}
			else
			{
				var cmd_args = cmd_arg as object[];
				if (cmd_args != null)
					cmd_args = (object[])cmd_args.Clone ();
				return cmd_args;
			}
		}

		/// <summary>
		/// A Type T[] becomes a one-element T array, with an empty string when T is string. Any
		/// other Type becomes a new instance or an empty string. An array of templates is
		/// normalized element by element, and any other value is returned unchanged.
		/// </summary>
		private static object response_normalize (object rsp_arg)
		{
			Type rsp_type = rsp_arg as Type;

			if (rsp_type != null)
			{
				if (rsp_type.IsArray)
				{
					rsp_type = rsp_type.GetElementType ();
					Array item_list = Array.CreateInstance (rsp_type, 1);
					if (rsp_type == typeof(string))
						item_list.SetValue (string.Empty, 0);
					rsp_arg = item_list;
				}
				else
				if (rsp_type == typeof(string))
					rsp_arg = string.Empty;
				else
					rsp_arg = Activator.CreateInstance (rsp_type);
			}
			else
			{
				Array rsp_list = rsp_arg as Array;
				if (rsp_list != null)
				{
					for (int N = 0; N < rsp_list.Length; ++ N)
						rsp_list.SetValue (response_normalize (rsp_list.GetValue (N)), N);
				}
			}

			return rsp_arg;
		}

		public static string execute (IciNode host, int command_code, object request_arg)
		{
			object response_arg = null;
			return execute (host, command_code, request_arg, ref response_arg);
		}

		public static string execute (IciNode host, int command_code, object request_arg, ref object response_arg)
		{
			string err = normalize_and_execute (host, command_code, request_arg, ref response_arg);
			if (err != null && err != false_return && err != cmd_not_found)
				util.LogIciRes (err);
			return err;
		}

		private static string normalize_and_execute (IciNode host, int command_code, object request_arg, ref object response_arg)
		{
			object[] request_args = null;
			object response_args = null;

			if (request_arg != null)
			{
				request_args = request_normalize (request_arg);
				if (request_args == null)
					return "illegal request arg : "+ request_arg.GetType ();
			}
			if (response_arg != null)
			{
				response_args = response_normalize (response_arg);
				if (response_args == null)
					return "illegal response arg : "+ response_arg.GetType ();
			}
			string err = execute_native (host, command_code, request_args, ref response_args);
			// response_arg is replaced only on success, so on error it still holds the caller's
			// template.
			if (err == null)
				response_arg = response_args;
			return err;
		}

		private static string execute_native (IciNode host, int cmd_code, object[] cmd_args, ref object rsp_args)
		{
			string cmd_fmt = make_request  (cmd_args, out IntPtr[] args);
			string rsp_fmt = make_rspfmt (rsp_args);
			if (cmd_fmt == null || rsp_fmt == null)
				unpin (cmd_args);
			if (cmd_fmt == null)
				return "illegal request args";
			if (rsp_fmt == null)
				return "illegal response args";
			// When no response is expected there is no buffer. rsp_len carries the capacity in and
			// the written byte count back out.
			rsp_buf rspbuf = rsp_fmt.Length > 0 ? new rsp_buf () : null;
			IntPtr rsp_ptr = get_ptr (rspbuf);
			int rsp_len = rsp_ptr != IntPtr.Zero ? rspbuf.data.Length : 0;
			IntPtr err = native.ici_execute ((byte[])host, cmd_code, (sbyte[])(util.cstr)cmd_fmt, args, (sbyte[])(util.cstr)rsp_fmt, rsp_ptr, ref rsp_len);
			// The argument buffers stay pinned and the response buffer referenced until the native
			// call has returned.
			unpin (cmd_args);
			GC.KeepAlive (rspbuf);
			// A null native result string means success.
			string err_str = (string)(util.cstr)err;
			if (err_str == null && rspbuf != null)
			{
				rspbuf.data_len = rsp_len;
				err_str = make_response (rspbuf, ref rsp_args);
			}
			return err_str;
		}

		private static void unpin (object[] cmd_args)
		{
			if (cmd_args != null)
				foreach (object arg in cmd_args)
					if (arg is GCHandle)
						((GCHandle)arg).Free ();
		}

		public static void misc_mcast_subscribe (int code, Type mcast, mcast_delegate callback)
		{
			// A subscription is checked with the same format builder. An unusable type or a null
			// callback is logged, not thrown.
			string rsp_fmt = make_rspfmt (response_normalize (mcast));
			if (rsp_fmt != null && callback != null)
			{
				mcast_receiver recv = new mcast_receiver (mcast, callback);
				IntPtr cookie = util.cookie_marshal.MakePtr (recv);
				// The shared buffer is pinned once, on the first subscription, so that its address
				// stays fixed for native writes across broadcasts.
				IntPtr buf_ptr = get_ptr (mcast_receiver.buffer);
				native.ici_misc_mcast_subscribe (code,
					(sbyte[])(util.cstr)rsp_fmt, mcast_receiver.ici_misc_mcast_cb,
					buf_ptr, mcast_receiver.buffer.data.Length, cookie);
			}
			else
				util.LogException (new Exception ("misc-mcast ; invalid subscribe"), true);
		}

		/// <summary>
		/// Calls command 255 with each response-template form: a flat object[], a nested object[],
		/// a struct Type inside object[], a struct-array Type and a scalar Type. It then sends
		/// requests with no response. A Type used as a request is neither a scalar, a struct nor an
		/// object[], so that call returns an illegal-request error.
		/// </summary>
		[EditorBrowsable (EditorBrowsableState.Never)]
		public static void test ()
		{
			object flat_response = new object[] { (ushort)0,(ushort)0,(ushort)0,(ushort)0,"" };
			execute (IciClientNode.Instance, 255, (byte)0, ref flat_response);
			object nested_response = new object[] { new object[] { (ushort)0,(ushort)0,(ushort)0,(ushort)0,"" } };
			execute (IciClientNode.Instance, 255, (byte)0, ref nested_response);
			object struct_type_response = new object[] { typeof (minfo) };
			execute (IciClientNode.Instance, 255, (byte)0, ref struct_type_response);
			object struct_array_response = typeof (minfo[]);
			execute (IciClientNode.Instance, 255, (byte)0, ref struct_array_response);
			object scalar_response = typeof (int);
			execute (IciClientNode.Instance, 255, (byte)0, ref scalar_response);

			minfo request = new minfo (); execute (IciClientNode.Instance, 255, typeof (minfo));
			execute (IciClientNode.Instance, 255, request);
			execute (IciClientNode.Instance, 255, null);
		}
	}
}
