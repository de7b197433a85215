/*
 * Reads each node's list of calibration ids and names once with command 262 and caches it per
 * node. The entries map to shared Calibrator objects keyed by name, so a calibrator present on
 * several nodes appears once. A calibrator finds its Calibration objects by resolving its id on
 * each node and asking that node for the device names that use it. DropNode forgets cached nodes,
 * so they are queried again later.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ici.ips
{
    public struct CalibrationArgument
    {
        public float MinVal;

        public float MaxVal;

        public float Default;

        public byte Unit;

        public string Name;

        /// <summary>
        /// Shows the default converted through its unit, as "Name : value [unit text]".
        /// </summary>
        public override string ToString()
        {
            IpsUnit u = (IpsUnit)(uint)Unit;
            object v = u.Convert((double)Default);
            return string.Format("{0} : {1} [{2}]", Name, v.ToString(), u.Text);
        }
    }

    public class Calibrator
    {
        private string _cal_name;

        public override string ToString()
        {
            return this.Name;
        }

        public string Name
        {
            get { return _cal_name; }
        }

        /// <summary>
        /// Refreshes the cache for the whole subtree first. It then lists each distinct calibrator
        /// of every cached node for which BelongsTo(scope) is true; a node with a null list adds
        /// nothing.
        /// </summary>
        public static Calibrator[] GetCalibrators(IciNode scope)
        {
            List<Calibrator> l = new List<Calibrator>();

            lock (_map)
            {
                update_map_recursive(scope);
                foreach (KeyValuePair<IciNode, IList<cal_info>> kvp in _map)
                {
                    if (kvp.Key.BelongsTo(scope) && kvp.Value != null)
                    {
                        foreach (cal_info ci in kvp.Value)
                        {
                            list_add(l, find_or_create(ci.cal_name));
                        }
                    }
                }
            }

            return l.ToArray();
        }

        public Calibration[] GetCalibrations(IciNode scope)
        {
            List<Calibration> l = new List<Calibration>();
            get_calibrations_recursive(l, scope);
            return l.ToArray();
        }

        private struct cal_info
        {
            public UInt32 cal_id;

            public string cal_name;
        }

        private Calibrator(string cal_name)
        {
            _cal_name = cal_name;
            _calibrators.Add(this);
        }

        /// <summary>
        /// Matches names case-insensitively under the list lock. A new instance adds itself in its
        /// constructor while the lock is still held.
        /// </summary>
        private static Calibrator find_or_create(string cal_name)
        {
            lock (_calibrators)
            {
                foreach (Calibrator cal in _calibrators)
                {
                    if (string.Compare(cal._cal_name, cal_name, true) == 0)
                    {
                        return cal;
                    }
                }
                return new Calibrator(cal_name);
            }
        }

        /// <summary>
        /// Turns an id that is local to a node into the shared calibrator through its name. Returns
        /// null when the node's list lacks that id or could not be read.
        /// </summary>
        internal static Calibrator find_or_create(IciNode node, UInt32 cal_id)
        {
            IList<cal_info> nl = null;
            lock (_map)
            {
                update_map(node);
                _map.TryGetValue(node, out nl);
            }
            if (nl != null)
            {
                foreach (cal_info ci in nl)
                {
                    if (ci.cal_id == cal_id)
                    {
                        return find_or_create(ci.cal_name);
                    }
                }
            }
            return null;
        }

        internal static void DropNode(IciNode node)
        {
            List<IciNode> l = new List<IciNode>();

            lock (_map)
            {
                foreach (IciNode disc in _map.Keys)
                {
                    if (disc.BelongsTo(node))
                    {
                        l.Add(disc);
                    }
                }
                foreach (IciNode lost in l)
                {
                    _map.Remove(lost);
                }
            }
        }

        /// <summary>
        /// Keeps the result free of duplicates when several nodes share a calibrator.
        /// </summary>
        private static void list_add(List<Calibrator> list, Calibrator cal)
        {
            if (!list.Contains(cal))
            {
                list.Add(cal);
            }
        }

        private static void update_map_recursive(IciNode scope)
        {
            update_map(scope);
            foreach (IciPort p in scope.AttachedPorts)
            {
                foreach (IciNode n in p.AttachedNodes)
                {
                    update_map_recursive(n);
                }
            }
        }

        /// <summary>
        /// Callers must hold the _map lock. A failed query caches nothing, so the node is asked
        /// again on the next call. A success with no data, or data of another type, is cached as
        /// null, and that node is not asked again until it is dropped.
        /// </summary>
        private static void update_map(IciNode node)
        {
            if (!_map.ContainsKey(node))
            {
                IList<cal_info> nl = null;

                object response = typeof(cal_info[]);

                bool ok = cmd_exec(node, 262, (byte)0, ref response);
                if (ok)
                {
                    if (response != null)
                    {
                        nl = response as IList<cal_info>;
                    }
                    _map.Add(node, nl);
                }
            }
        }

        /// <summary>
        /// Returns 0 when the name is not listed; get_calibrations treats 0 as absent.
        /// </summary>
        private UInt32 get_cal_id(IciNode node)
        {
            IList<cal_info> nl = null;

            lock (_map)
            {
                update_map(node);
                _map.TryGetValue(node, out nl);
            }
            if (nl != null)
            {
                foreach (cal_info ci in nl)
                {
                    if (string.Compare(ci.cal_name, this._cal_name, true) == 0)
                    {
                        return ci.cal_id;
                    }
                }
            }
            return 0;
        }

        private void get_calibrations_recursive(List<Calibration> list, IciNode scope)
        {
            get_calibrations(list, scope);
            foreach (IciPort p in scope.AttachedPorts)
            {
                foreach (IciNode n in p.AttachedNodes)
                {
                    get_calibrations_recursive(list, n);
                }
            }
        }

        /// <summary>
        /// Asks the node which devices use this calibration and turns each name into a Calibration,
        /// creating it if needed.
        /// </summary>
        private void get_calibrations(List<Calibration> list, IciNode node)
        {
            UInt32 cal_id = this.get_cal_id(node);
            if (cal_id != 0)
            {
                object[] request = new object[] { (byte)1, cal_id };
                object response = typeof(string[]);
                if (cmd_exec(node, 262, request, ref response))
                {
                    foreach (string device_name in response as string[])
                    {
                        list.Add(Calibration.find_or_create(node, cal_id, device_name));
                    }
                }
            }
        }

        /// <summary>
        /// Any other error string gives false. cmd_not_found gives true with a null response, and
        /// an exception gives false.
        /// </summary>
        internal static bool cmd_exec(IciNode node, int command, object request, ref object response)
        {
            try
            {
                string error = cmd.execute(node, command, request, ref response);

                if (error == cmd.cmd_not_found)
                {
                    error = null;
                    response = null;
                }

                return error == null;
            }
            catch
            { }
            return false;
        }

        private static  Dictionary<IciNode, IList<cal_info>> _map = new Dictionary<IciNode, IList<cal_info>>();

        private static List<Calibrator> _calibrators = new List<Calibrator>();


    }
}
