/*
 * Wraps native ICI system queries. FileMount reads mount tables from a node through cmd.execute,
 * and LcmItem lists limit entries through a native callback. For LcmItem, DiscoverFrom makes the
 * native list call, which invokes lcm_list_cb once per entry; each call appends to a list that is
 * reached through a cookie pointer. Afterwards every item is stamped with its host node and its
 * list position. ReadValue and BelongToDevice use that stamp, and SignalName resolves and caches
 * the signal name through IciClientNode's node and device lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using util = ici.util;
using cmd = ici.util.cmd;
using native = ici.util.native;

namespace ici.ips
{
    #region ici.ips.FileMount
    /// <summary>
    /// Wrapper record for m_mount_info
    /// </summary>
    public class FileMount
    {
        public enum MountType : byte
        {
            no_mount = 0,
            nfs_mount = 1,
            fobj_mount = 2
        }

        public struct MountInfo
        {
            public string MountType;
            public string ShareHost;
            public string ShareName;
            public string MountPath;
        }

        public struct StandardMounts
        {
            public MountType IpsData;
            public MountType InstallRepo;
        }

        /// <summary>
        /// The array's Type tells cmd.execute what shape of result to produce; a non-null return
        /// from cmd.execute is treated as failure and gives null, and that status is not logged.
        /// </summary>
        public static MountInfo[] GetMountsFrom(IciNode node)
        {
            MountInfo[] result_val = new MountInfo[0];
            object result = result_val.GetType();
            if (cmd.execute(node, 0x0107, (byte)sys_parm_nr.file_mounts, ref result) == null)
                return result as MountInfo[];
            else
                return null;
        }

        /// <summary>
        /// Returns null when cmd.execute reports a status, otherwise the unboxed StandardMounts.
        /// </summary>
        public static StandardMounts? GetStandardMountsFrom(IciNode node)
        {
            object result = typeof(StandardMounts);
            if (cmd.execute(node, 0x0107, (byte)sys_parm_nr.std_mounts, ref result) == null)
                return ((StandardMounts)result);
            else
                return null;
        }
    }
    #endregion
    #region ici.ips.LcmItem
    /// <summary>
    /// Wrapper class for struct ici_lcm_limit.
    /// </summary>
    public class LcmItem
    {
        /// <summary>
        /// Until DiscoverFrom fills them, these two fields hold null and uint.MaxValue.
        /// </summary>
        internal IciNode m_hostnode;
        internal uint m_hostindex;

        public readonly string DeviceName;
        public readonly uint SignalNumber;
        public readonly string Mode;
        public readonly string Variant;
        public readonly double Limit;
        string _signalName;

        internal LcmItem(util.cstr dev_name, uint signo, util.cstr mode, util.cstr variant, double limit)
        {
            m_hostnode = null;
            m_hostindex = uint.MaxValue;

            this.DeviceName = (string)dev_name;
            this.SignalNumber = signo;
            this.Mode = (string)mode;
            this.Variant = (string)variant;
            this.Limit = limit;
        }

        /// <summary>
        /// Resolves the signal name lazily and caches it; an empty or null cached value makes it
        /// resolve again on every call.
        /// </summary>
        public string SignalName
        {
            get
            {
                if (string.IsNullOrEmpty(_signalName))
                {
                    IciNode n = null;
                    string devName = DeviceName;

                    // A name without '/' is looked up directly on the host node.
                    if (DeviceName.IndexOf('/') >= 0)
                    {
                        String[] split = DeviceName.Split('/');

                        // Trim off redundant Node# layer
                        if (split.Length > 2)
                        {
                            // With three or more parts, the last part is the device name, and the
                            // node is searched among the children of the host node.
                            devName = split[split.Length - 1];

                            foreach (IciNode nn in IciClientNode.Instance.Nodes)
                            {
                                if ((object)nn.ParentNode == (object)m_hostnode)
                                {
                                    // An Ethernet child whose first part does not contain "Node"
                                    // falls through to the port-and-address match below.
                                    bool isNode = split[0].Contains("Node");
                                    if (nn.HostPort.NetworkType == "Ethernet" && isNode)
                                    {
                                        // The last address octet minus 100 must equal the number
                                        // after "Node"; for example, address x.x.x.102 matches
                                        // "Node2".
                                        int index = int.Parse(nn.Address.Substring(nn.Address.LastIndexOf(".") + 1)) - 100;
                                        int val = int.Parse(split[0].Replace("Node", ""));
                                        if (index != val)
                                            continue;

                                        n = nn;
                                        break;
                                    }
                                    //RapidDevice name is something like: "SIO-1/1.1" OR "INTERBUS01/3.1"
                                    if (nn.HostPort.PortName == split[0] && nn.Address == split[1])
                                    {
                                        n = nn;
                                        break;
                                    }
                                }
                            }
                        }
                        // 2nd emulator doesn't have a Node# layer between
                        else if (split[0].Contains("Node"))
                        {
                            // The two-part "NodeN/Dev" form uses the same octet match as above,
                            // but without the port fallback.
                            devName = split[split.Length - 1];

                            foreach (IciNode nn in IciClientNode.Instance.Nodes)
                            {
                                if ((object)nn.ParentNode == (object)m_hostnode && nn.HostPort.NetworkType == "Ethernet" && split[0].Contains("Node"))
                                {
                                    int index = int.Parse(nn.Address.Substring(nn.Address.LastIndexOf(".") + 1)) - 100;
                                    int val = int.Parse(split[0].Replace("Node", ""));
                                    if (index != val)
                                        continue;

                                    n = nn;
                                    break;
                                }

                            }
                        }
                        else
                            n = m_hostnode;
                    }
                    else
                        n = m_hostnode;

                    // If no device matches, the name is written to the console and _signalName
                    // stays null, so null is returned.
                    Device d = IciClientNode.Instance.GetDevicesFromNode(n).FirstOrDefault(x => x.Name == devName);
                    if (d != null)
                    {
                        // SignalNumber is used as the signal index on the matched device.
                        Signal s = d.SignalByIndex((int)this.SignalNumber);
                        _signalName = s.Name;
                    }
                    else
                        Console.WriteLine(devName);
                }
                return _signalName;
            }
        }

        public bool ReadValue(out double value)
        {
            // Reads through the host node and the position that DiscoverFrom assigned.
            return native.ici_lcm_read((byte[])m_hostnode, m_hostindex, out value);
        }

        public bool BelongToDevice(Device device)
        {
            // Both the device name and the node ownership must match.
            return DeviceName == device.Name && m_hostnode.BelongsTo(device.HostNode);
        }

        public static LcmItem[] DiscoverFrom(IciNode node)
        {
            List<LcmItem> lcm_chan = new List<LcmItem>();
            // The list travels to the native callback as an opaque cookie pointer, and it is freed
            // only after the native call returns.
            IntPtr ptr = util.cookie_marshal.MakePtr(lcm_chan);
            native.lcm_list_cbd callback = lcm_list_cb;
            IntPtr res = native.ici_lcm_list((byte[])node, callback, ptr);
            // Keeps the callback delegate reachable until the native list call has finished using
            // it.
            GC.KeepAlive(callback);                                 // prevent garbage collection
            util.cookie_marshal.FreePtr(ptr);
            // The status is only logged, so whatever the callback collected is still returned.
            util.LogIciRes(res);

            for (int i = 0; i < lcm_chan.Count; i++)
            {
                lcm_chan[i].m_hostnode = node;
                // IndexOf compares by reference here and equals i, so each item's host index is
                // its position in native callback order.
                lcm_chan[i].m_hostindex = (uint)lcm_chan.IndexOf(lcm_chan[i]);
            }

            return lcm_chan.ToArray();
        }

        /// <summary>
        /// Invoked once per native entry; converts the C strings and appends a new item to the list
        /// recovered from the cookie.
        /// </summary>
        static void lcm_list_cb(IntPtr dev_name, uint signo, IntPtr mode, IntPtr variant, double limit, IntPtr cookie)
        {
            List<LcmItem> array = util.cookie_marshal.GetObject(cookie) as List<LcmItem>;
            array.Add(new LcmItem((util.cstr)dev_name, signo, (util.cstr)mode, (util.cstr)variant, limit));
        }
    }
    #endregion LcmItem
}
