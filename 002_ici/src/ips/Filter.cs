/*
 * Keeps a static registry of the filters found on IPS nodes, each keyed by node and filter name,
 * and guards it with a lock on the filter list. Nodes are queried only once their boot load is
 * complete, and a node is recorded as searched only after a successful query, so failures are
 * retried. Each Filter resolves its target signal from a "Device/Signal" user path and loads its
 * coefficients as Factor objects on first use. Writes go through SetFactor, while
 * Filter.InternalUpdate pushes updated coefficient values into the Factor objects that are already
 * loaded.
 */
using System;
using System.Collections.Generic;

namespace ici.ips
{
	public class Filter
	{
		private readonly IciNode m_node;
		private readonly flt_spec m_spec;
		private Signal m_signal;
		private List<Factor> m_factors;

		/* static Filter management */
		private static List<Filter> m_filter_list = new List<Filter>();
		private static List<IciNode> m_node_list = new List<IciNode>();

		private struct flt_spec
		{
			public string filter_name;
			public string coeff_name;
			public string user_path;

			/// <summary>
			/// Subcommand 0 lists the filters defined on the node; a non-null error string means
			/// failure and gives null.
			/// </summary>
			internal static flt_spec[] getfrom(IciNode node)
			{
				object v = typeof(flt_spec[]);
				string err = cmd.execute(node, (ushort)CmdObject.vici.FilterInfo, (byte)0, ref v);
				if (err != null)
				{
					return null;
				}
				return v as flt_spec[];
			}
		}

		private struct fac_value
		{
			public string name;
			public float value;

			/// <summary>
			/// Subcommand 1 reads the named coefficient set.
			/// </summary>
			internal static fac_value[] getfrom(IciNode node, string coeff_name)
			{
				object[] args = new object[] { (byte)1, coeff_name };
				object v = typeof(fac_value[]);
				string err = cmd.execute(node, (ushort)CmdObject.vici.FilterInfo, args, ref v);
				if (err != null)
				{
					return null;
				}
				return v as fac_value[];
			}
		}

		/// <summary>
		/// A filter already known under the same node and name is kept, so searching a node again
		/// adds only new filters.
		/// </summary>
		private static void find_or_create(IciNode node, flt_spec spec)
		{
			foreach (Filter f in m_filter_list)
			{
				if (f.m_node == node && f.m_spec.filter_name == spec.filter_name)
				{
					return;
				}
			}
			m_filter_list.Add(new Filter(node, spec));
		}

		private static void search_node(IciNode node)
		{
			flt_spec[] filters = flt_spec.getfrom(node);
			if (filters != null)
			{
				foreach (flt_spec spec in filters)
				{
					find_or_create(node, spec);
				}
				// Recorded only on success, so a failed query is retried on the next search.
				m_node_list.Add(node);
			}
		}

		private static void search_node(IciNode node, bool recursive)
		{
			/* search this node to see if there is anything in it, or - if recursive is true -
			 * if any subtree has any filter in it.
			 **/
			if (!m_node_list.Contains(node))
			{
				// Nodes whose boot load is not complete are skipped and left unrecorded; recursion
				// into child nodes still happens either way.
				if (BootWatch.GetState(node).load_complete)
				{
					search_node(node);
				}
			}
			if (recursive)
			{
				foreach (IciPort port in node.AttachedPorts)
				{
					foreach (IciNode child in port.AttachedNodes)
					{
						search_node(child, true);
					}
				}
			}
		}

		public static Filter[] GetFilters(IciNode host)
		{
			lock (m_filter_list)
			{
				search_node(host, true);
				// Returns every registered filter, including filters from nodes searched earlier
				// for other hosts, not only those under host.
				return m_filter_list.ToArray();
			}
		}

		internal static Filter FindOrCreate(Signal signal)
		{
			lock (m_filter_list)
			{
				// Only the signal's own node is searched before matching filters by their resolved
				// target signal.
				search_node(signal.Owner.ipsHostNode, false);
				foreach (Filter f in m_filter_list)
				{
					if (f.Signal == signal)
					{
						return f;
					}
				}
			}

			return null;
		}

		internal static void RemoveFilters(IciNode node)
		{
			lock (m_filter_list)
			{
				// Also forgets that the node was searched, so the next search loads its filters
				// again.
				if (m_node_list.Contains(node))
				{
					List<Filter> remove = new List<Filter>();
					foreach (Filter f in m_filter_list)
					{
						if (f.m_node == node)
						{
							remove.Add(f);
						}
					}
					foreach (Filter f in remove)
					{
						m_filter_list.Remove(f);
					}
					m_node_list.Remove(node);
				}
			}
		}

		internal static void InternalUpdate(IciNode node, string coeff_name, int factor_no, float value, DateTime ts)
		{
			lock (m_filter_list)
			{
				foreach (Filter f in m_filter_list)
				{
					if (f.m_node == node && f.m_spec.coeff_name == coeff_name)
					{
						// Ignored when the factors were never loaded or factor_no is out of range;
						// every filter on the node sharing the coefficient name is updated.
						if (f.m_factors != null && factor_no < f.m_factors.Count)
						{
							f.m_factors[factor_no].InternalUpdate((double)value, ts);
						}
					}
				}
			}
		}

		private Filter(IciNode node, flt_spec spec)
		{
			m_node = node;
			m_spec = spec;
		}

		public string Name
		{
			get { return m_spec.filter_name; }
		}

		public string CoeffName
		{
			get { return m_spec.coeff_name; }
		}

		public string UserPath
		{
			get { return m_spec.user_path; }
		}

		public override string ToString()
		{
			return Name;
		}

		public Signal Signal
		{
			get
			{
				if (m_signal == null)
				{
					// The user path splits on '/' or '\'; only a two-part "Device/Signal" path
					// resolves, and an unresolved result stays null and is retried on the next
					// read.
					string[] parts = m_spec.user_path.Split(new char[]{'/', '\\'});
					if (parts.Length == 2)
					{
						Device dev = IciClientNode.Instance.FindDevice(m_node, parts[0]);
						if (dev != null)
						{
							m_signal = dev.FindSignal(parts[1]);
						}
					}
				}
				return m_signal;
			}
		}

		public Factor[] Factors
		{
			get
			{
				if (m_factors == null)
				{
					// A filter without a coefficient set gets an empty list; a failed query leaves
					// the list null, so null is returned and the next read asks again.
					if (String.IsNullOrEmpty(m_spec.coeff_name))
					{
						m_factors = new List<Factor>();
					}
					else
					{
						fac_value[] facs = fac_value.getfrom(m_node, m_spec.coeff_name);
						if (facs != null)
						{
							m_factors = new List<Factor>();
							foreach (fac_value info in facs)
							{
								m_factors.Add(new Factor(this, info.name, info.value));
							}
						}
					}
				}
				return m_factors != null ? m_factors.ToArray() : null;
			}
		}

		internal bool SetFactor(Factor fac, float value)
		{
			// Factors are matched by reference, and the list position becomes the factor number
			// sent to the node.
			for (int i = 0; i < m_factors.Count; ++i)
			{
				if (fac == m_factors[i])
				{
					return SetFactor(i, value);
				}
			}
			return false;
		}

		private bool SetFactor(int idx, float value)
		{
			// Subcommand 2 writes one coefficient; success is reported when no error string comes
			// back.
			object[] args = new object[] { (byte)2, m_spec.coeff_name, idx, value };
			string s = cmd.execute(m_node, (ushort)CmdObject.vici.FilterInfo, args);
			return s == null;
		}
	}
}
