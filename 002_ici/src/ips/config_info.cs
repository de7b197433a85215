/*
 * Snapshot of a node's configuration loading progress, copied from the native struct by GetFrom.
 * Value equality over every field lets callers tell whether progress changed between two polls.
 */
using System;

namespace ici.ips
{
	public class config_info
	{
		public readonly bool load_complete;
		public readonly uint files_loaded;
		public readonly uint files_failed;
		public readonly uint items_total;
		public readonly uint curfile_linenumber;
		public readonly uint curfile_itemcount;
		public readonly string curfile_filename;
		public readonly string curfile_waiting4;

		/// <summary>
		/// For example, 5 files loaded and 1 failed gives 6.
		/// </summary>
		public uint files_total { get { return files_loaded+files_failed; } }

		public static bool operator == (config_info a, config_info b)
		{
			if (object.ReferenceEquals (a, null))  // cannot do a==b
				return object.ReferenceEquals (b, null);
			// Null equals only null; otherwise the fields are compared one by one.
			return a.Equals (b);
		}

		public static bool operator != (config_info a, config_info b)
		{
			return ! (a == b);
		}

		public override bool Equals (object obj)
		{
			config_info o = obj as config_info;
			return o!=null &&
				this.load_complete == o.load_complete &&
				this.files_loaded == o.files_loaded &&
				this.files_failed == o.files_failed &&
				this.items_total == o.items_total &&
				this.curfile_linenumber == o.curfile_linenumber &&
				this.curfile_itemcount == o.curfile_itemcount &&
				this.curfile_filename == o.curfile_filename &&
				this.curfile_waiting4 == o.curfile_waiting4;
		}

		public override int GetHashCode ()
		{
			return (load_complete, files_loaded, files_failed, items_total, curfile_linenumber,
				curfile_itemcount, curfile_filename, curfile_waiting4).GetHashCode ();
		}

		public static config_info GetFrom (IciNode host)
		{
			native.config_info info = new native.config_info ();
			IntPtr err = native.ici_config_info ((byte[])host, ref info);
			// An error is logged, and a snapshot is still built from the struct.
			util.LogIciRes (err);
			return new config_info (ref info);
		}

		public config_info () {}

		private config_info (ref native.config_info cfg_info)
		{
			// Any nonzero native value counts as complete.
			load_complete       = cfg_info.load_complete != 0;
			files_loaded        = cfg_info.files_loaded;
			files_failed        = cfg_info.files_failed;
			// items_total is filled from the native items_loaded count.
			items_total         = cfg_info.items_loaded;
			curfile_linenumber  = cfg_info.curfile_linenumber;
			curfile_itemcount   = cfg_info.curfile_itemcount;
			curfile_filename    = (string)(util.cstr)cfg_info.curfile_filename;
			curfile_waiting4    = (string)(util.cstr)cfg_info.curfile_waiting4;
		}
	}
}
