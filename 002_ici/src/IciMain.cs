/*
 * Turns log, event-log and module-version data from the native layer into managed objects. The
 * native callbacks IciLogCallback and IciElogCallback convert raw pointers and a filetime into
 * LogMessage or ElogMessage objects. They queue each one on IciClientNode.Instance, tagged with
 * the sending node's path; messages made locally are tagged NodePath.Local instead.
 * ModuleInfo.GetFrom adds application, library, OS and CLR entries when it is asked about the
 * client node itself. It then lets ici_module_info append more entries through a callback that
 * finds the list by its cookie. IciPort is a fixed record whose attached nodes are looked up on
 * demand.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ABB.Robotics.Paint.Logging;

namespace ici
{
	public sealed class IciPort
	{
		public readonly IciNode HostNode;
		public readonly string NetworkType;
		public readonly string PortName;
		public readonly string HostAddress;

		/// <summary>
		/// This is looked up again on every read, so it shows the attachments as they are now, not
		/// a copy taken when the port was built.
		/// </summary>
		public IciNode[] AttachedNodes { get { return IciClientNode.Instance.FindAttachedNodes(this); } }

		internal IciPort (IciNode host, string network_name, string host_portname, string host_address)
		{
			HostNode    = host;
			NetworkType = network_name;
			PortName    = host_portname;
			HostAddress = host_address;
		}
	}

	public class MessageBase
	{
		public readonly DateTime  TimeStamp;
		public readonly Log.Severity Severity;

		internal MessageBase (DateTime time_stamp, Log.Severity severity)
		{
			TimeStamp = time_stamp;
			Severity  = severity;
		}

		internal MessageBase (long filetime, Log.Severity severity)
		{
			// A filetime of 0 means no time was supplied, so the current local time is used
			// instead.
			TimeStamp = filetime != 0 ? DateTime.FromFileTime (filetime) : DateTime.Now;
			Severity  = severity;
		}
	}

	public sealed class LogMessage : MessageBase
	{
		public readonly string Source;
		public readonly string Message;

		public override string ToString ()
		{
			return string.Format ("[{0:G}] : {1:G}", Source, Message);
		}

		/// <summary>
		/// Indexed by the raw native severity in IciLogCallback: 0 Debug, 1 Warn, 2 Notice, 3
		/// Error. Any value outside 0..3 throws IndexOutOfRangeException.
		/// </summary>
		private static readonly Log.Severity[] map = {
			Log.Severity.Debug, Log.Severity.Warn, Log.Severity.Notice, Log.Severity.Error
		};

		public static void Distribute (MsgType msg)
		{
			// Only the first line is kept: "a\nb" becomes "a". A message that starts with a
			// newline gives n == 0 and is left whole.
			int n = msg.message.IndexOf ('\n');
			if (n > 0)
				msg.message = msg.message.Remove (n, msg.message.Length-n);
			IciClientNode.Instance.QueueDistributeMsg (new IciClientNode.DistributeMsg (NodePath.Local, new LogMessage (msg)));
		}

		internal static void Send (Log.Severity sev, string message)
		{
			IciClientNode.Instance.QueueDistributeMsg (new IciClientNode.DistributeMsg (NodePath.Local, new LogMessage (sev, message)));
		}

		private LogMessage (Log.Severity sev, string message) :
			base (0, sev)
		{
			// Locally sent messages name the client's own address as their source and pass
			// filetime 0, so they are stamped with the current time.
			Source  = IciClientNode.Instance.Address;
			Message = message;
		}

		private LogMessage (long filetime, Log.Severity sev, util.cstr source, util.cstr message) :
			base (filetime, sev)
		{
			Source  = (string)source;
			Message = (string)message;
		}

		private LogMessage (MsgType msg) :
			base (msg.timestamp, msg.severity)
		{
			// An empty or null source falls back to the client's own address.
			Source  = string.IsNullOrEmpty (msg.source) ? IciClientNode.Instance.Address : msg.source;
			Message = msg.message;
		}

		internal static void IciLogCallback
			(IntPtr svr_path, long filetime, int severity, IntPtr source, IntPtr message)
		{
			IciClientNode.Instance.QueueDistributeMsg (new IciClientNode.DistributeMsg
				((NodePath)svr_path,
				 new LogMessage (filetime, map[severity], (util.cstr)source, (util.cstr)message)));
		}
	}

	public sealed class ElogMessage : MessageBase
	{
		public readonly int      Unit;
		public readonly int      Code;
		public readonly object[] Arguments;

		public override string ToString ()
		{
			string repr = string.Format ("[unit:{0:D}], [code:{1:D}]", Unit, Code);
			foreach (object a in Arguments)
				repr += string.Format (", [{0:G}]", a);
			return repr;
		}

		/// <summary>
		/// This table has a different order from the LogMessage table: 0 Error, 1 Debug, 2 Notice,
		/// 3 Warn. It is indexed by the native type argument.
		/// </summary>
		private static readonly Log.Severity[] map = {
			Log.Severity.Error, Log.Severity.Debug, Log.Severity.Notice, Log.Severity.Warn
		};

		private ElogMessage
			(long filetime, Log.Severity sev, int unit, int code, object[] args) :
			base (filetime, sev)
		{
			Unit      = unit;
			Code      = code;
			Arguments = args;
		}

		/// <summary>
		/// Managed view of one tagged native argument record. The union puts int, double and string
		/// pointer at the same offset, and the tag says which one holds the value.
		/// </summary>
		[StructLayout (LayoutKind.Sequential)] private struct va_list
		{
			internal char tag;
			[StructLayout (LayoutKind.Explicit)] internal struct union
			{
				[FieldOffset (0)] internal int lval;
				[FieldOffset (0)] internal double fval;
				[FieldOffset (0)] internal IntPtr sval;
			}
			internal union val;
		}

		internal static void IciElogCallback
			(IntPtr svr_path, long filetime, int unit, int type, int code, int argc, IntPtr va_ptr)
		{
			object[] args = new object[argc];
			for (int argn = 0; argn < argc; ++ argn)
			{
				// Record argn starts at va_ptr plus argn times the marshalled record size.
				IntPtr va_arg = (IntPtr)(va_ptr.ToInt64 ()+argn*Marshal.SizeOf (typeof(va_list)));
				va_list in_arg = (va_list)Marshal.PtrToStructure (va_arg, typeof(va_list));
				switch (in_arg.tag)
				{
				// An 'e' tag leaves the slot null, and so does any tag not listed here.
				case 'e' : continue;
				case 'd' : args[argn] = in_arg.val.lval; break;
				case 'f' : args[argn] = in_arg.val.fval; break;
				case 's' : args[argn] = (string)(util.cstr)in_arg.val.sval; break;
				}
			}
			IciClientNode.Instance.QueueDistributeMsg (new IciClientNode.DistributeMsg
				((NodePath)svr_path, new ElogMessage (filetime, map[type], unit, code, args)));
		}
	}

	public sealed class ModuleInfo
	{
		public readonly string Name;
		public readonly InfoCategory Category;
		public readonly Version Version;

		public override string ToString ()
		{
			return Category +": "+ Name + ver_string;
		}

		private ModuleInfo (util.cstr name, InfoCategory category, Version version)
		{
			Name     = (string)name;
			Category = category;
			Version  = version;
		}

		private string ver_string
		{
			get { return Version==null ? string.Empty : (" version "+Version); }
		}

		private static void modinfo_cb (IntPtr name, int category, ushort major, ushort minor, ushort revision, ushort build, IntPtr cookie)
		{
			List<ModuleInfo> list = util.cookie_marshal.GetObject (cookie) as List<ModuleInfo>;
			// A major of 0xFFFF gives a null Version, so ToString leaves out the version text.
			Version version = major != 0xFFFF
				? new Version (major, minor, revision, build) : null;
			list.Add (new ModuleInfo ((util.cstr)name, (InfoCategory)category, version));
		}

		public enum InfoCategory { Application, Library, Firmware, Hardware, System, Vendor }

		internal static List<ModuleInfo> GetFrom (IciNode node)
		{
			List<ModuleInfo> collection = new List<ModuleInfo>();
			// client info
			if (node == IciClientNode.Instance)
			{
				// application's name & software version info
				var entry = Assembly.GetEntryAssembly ().GetName ();
				collection.Add (new ModuleInfo ((util.cstr)entry.Name, InfoCategory.Application, entry.Version));
				// libici name & software version info
				var library = Assembly.GetExecutingAssembly ().GetName ();
				collection.Add (new ModuleInfo ((util.cstr)library.Name, InfoCategory.Library, library.Version));
				// system os & version info
				var os = Environment.OSVersion;
				var name = os.Platform.ToString ();
				if (! string.IsNullOrEmpty (os.ServicePack))
					name += " ("+ os.ServicePack +")";
				collection.Add (new ModuleInfo ((util.cstr)name, InfoCategory.System, os.Version));
				// system .NET-CLR clr-version info
				collection.Add (new ModuleInfo ((util.cstr)".NET CLR", InfoCategory.System, Environment.Version));
			}
			// callback info
			IntPtr cookie = util.cookie_marshal.MakePtr (collection);
			// The delegate is held in a local and kept alive past the native call, so it cannot be
			// collected while native code may still call it.
			native.modinfo_cbd modinfo_cb = new native.modinfo_cbd (ModuleInfo.modinfo_cb);
			IntPtr err = native.ici_module_info ((byte[])node, modinfo_cb, cookie);
			GC.KeepAlive (modinfo_cb);
			// The cookie is freed only after ici_module_info returns, so callbacks made during
			// that call can still resolve the list.
			util.cookie_marshal.FreePtr (cookie);
			// An error is logged, not thrown, and the entries gathered so far are still returned.
			util.LogIciRes (err);
			return collection;
		}
	}
}
