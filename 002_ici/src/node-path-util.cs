/*
 * Models a node address in the connection tree as a byte path ending in a zero byte, and lists the
 * ports and clients of a node through native ICI enumeration calls. NodePath values come from
 * native string pointers or byte arrays through implicit conversions and go back out as byte
 * arrays, so they can be passed straight to native functions. Equality and hashing follow the
 * bytes, not the reference. PortList and ClientList share one pattern: a managed list becomes a
 * cookie pointer, the native call invokes a static callback once per entry with that cookie, and
 * the callback recovers the list and appends to it. The cookie is released before the result is
 * logged and the array is returned.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ABB.Robotics.Paint.Logging;

/*************************************************************************************************
 * PROJECT: Inter-Client Interface (ICI) API for .NET Clients
 *
 * PURPOSE: NodePath for paths to nodes in the connection tree as opposed to the
 *          local node.
 *
 *************************************************************************************************/

namespace ici {
    /// <summary>
    /// Path to a node in the connection tree.
    /// </summary>
    internal class NodePath {
        /// <summary>
        /// Local is the path holding only its terminating zero. Undef uses the maximum byte value
        /// as its root and is what Parent returns for paths shorter than two bytes.
        /// </summary>
        public static readonly NodePath Local = new NodePath(new byte[] { 0 });
        public static readonly NodePath Undef = new NodePath(new byte[] { Byte.MaxValue, 0 });

        #region BasicOp
        /// <summary>
        /// The stored bytes always include the trailing zero, so a path of depth n has n+1 bytes.
        /// The constructor and the byte[] conversion both use this array directly, without copying
        /// it.
        /// </summary>
        private readonly byte[] m_path;
        public static implicit operator byte[](NodePath node) { return node.m_path; }
        public static bool operator ==(NodePath a, NodePath b)  { return Object.Equals(a, b); }
        public static bool operator !=(NodePath a, NodePath b) { return !Object.Equals(a, b); }
        /// <summary>
        /// Mixes every byte into the hash with the factors 17 and 31, inside unchecked so overflow
        /// wraps. For example, {3,0} gives 17*31+3=530, then 530*31+0=16430.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked {
                int hash = 17;
                foreach (byte c in m_path)
                    hash = hash * 31 + c;
                return hash;
            }
        }
        /// <summary>
        /// Two paths are equal only when their lengths match and every byte matches; null or a
        /// non-NodePath gives false. The == and != operators go through Object.Equals, so null on
        /// either side is handled there.
        /// </summary>
        public override bool Equals(object obj)
        {
            NodePath test = obj as NodePath;
            bool retVal = test != null && m_path.Length == test.m_path.Length;
            for (int i = 0; retVal && i < m_path.Length; ++i)
                retVal = m_path[i] == test.m_path[i];
            return retVal;
        }
        /// <summary>
        /// Copies the old path, terminator included, into an array one byte longer, then overwrites
        /// the slot before the new last byte with b; the new last byte keeps its default zero.
        /// Example: {3,0} + 5 becomes {3,0,0}, then index 1 is set, giving {3,5,0}.
        /// </summary>
        public static NodePath operator +(NodePath n, byte b)
        {
            byte[] n_path = new byte[n.m_path.Length + 1];
            for (int i = 0; i < n.m_path.Length; ++i)
                n_path[i] = n.m_path[i];
            n_path[n_path.Length - 2] = b;
            return n_path;
        }
        /// <summary>
        /// Reads a zero-terminated byte sequence from native memory, so ptr must point to such a
        /// sequence.
        /// </summary>
        public static unsafe implicit operator NodePath(IntPtr ptr)
        {
            byte* path_ptr = (byte*)ptr;
            int len = 0;
            // The post-increment also counts the terminator: for bytes 3,5,0, len ends at 3, so
            // the copy keeps the trailing zero like every other NodePath.
            while (*(path_ptr + len++) != 0) { }
            byte[] path = new byte[len];
            for (int i = 0; i < len; ++i)
                path[i] = *(path_ptr + i);
            return path;
        }
        public static implicit operator NodePath(byte[] p)
        {
            return new NodePath(p);
        }
        #endregion

        public byte RootId { get { return m_path[0]; } }
        /// <summary>
        /// The leaf is the byte just before the terminator, for example 5 in {3,5,0}.
        /// </summary>
        public byte LeafId { get { return m_path[m_path.Length - 2]; } }
        /// <summary>
        /// Returns true when this path starts with every id of node up to node's terminator. A path
        /// therefore belongs to itself, and every path belongs to Local, whose loop never runs.
        /// </summary>
        public bool BelongsTo(NodePath node)
        {
            for (int i = 0; node.m_path[i] != 0; ++i)
            {
                if (this.m_path[i] != node.m_path[i])
                    return false;
            }
            return true;
        }
        public NodePath Parent
        {
            get
            {
                if (m_path.Length < 2)
                    return Undef;
                int len = m_path.Length - 1;
                // Drops the leaf by keeping all but the last two bytes and adding a fresh zero:
                // {3,5,0} becomes {3,0}, and {3,0} becomes {0}, which equals Local.
                byte[] path = new byte[len]; path[--len] = 0;
                while (--len >= 0)
                    path[len] = m_path[len];
                return path;
            }
        }
        private NodePath(byte[] path) { m_path = path; }

        /// <summary>
        /// Writes each byte followed by a dot, terminator included, so {3,5,0} prints as "3.5.0.".
        /// </summary>
        public override string ToString()
        {
            if (m_path == null) return string.Empty;
            StringBuilder str = new StringBuilder();
            foreach (byte c in m_path)
            {
                str.Append(c.ToString());
                str.Append(".");
            }
            return str.ToString();
        }
    } // NodePath class
} // ici namespace

/*************************************************************************************************
 * PROJECT: Inter-Client Interface (ICI) API for .NET Clients
 *
 * PURPOSE: Port - client - utilities.
 *
 *************************************************************************************************/
namespace ici {
    internal class node_util {
        /// <summary>
        ///  Structure to populate the port-list
        /// </summary>
        public struct port_entry
        {
            internal readonly String network_name;
            internal readonly String host_portname;
            internal readonly String host_address;
            internal readonly String server_address;
            internal port_entry(util.cstr network_name, util.cstr host_portname, util.cstr host_address, util.cstr server_address)
            {
                this.network_name = network_name;
                this.host_portname = host_portname;
                this.host_address = host_address;
                this.server_address = server_address;
            }
        }
        /// <summary>
        ///  Structure to populate the client-list
        /// </summary>
        public struct client_entry
        {
            internal readonly byte connection_id; 
            internal readonly bool connected;
            internal readonly String host_portname;
            internal readonly String server_address;

            internal client_entry(byte connection_id, bool connected, util.cstr host_portname, util.cstr server_address)
            {
                this.connection_id = connection_id;
                this.connected = connected;
                this.host_portname = host_portname;
                this.server_address = server_address;
            }
        }

        public static port_entry[] PortList(IciNode host, bool doWho)
        {
            var ports = new List<port_entry>();
            // Cast to a local "cookie" pointer. This is available in the callback code
            // - used like a "this closure", a context-marshal for the exposed callback function.
            IntPtr pPorts = util.cookie_marshal.MakePtr(ports);
            var port_list_callback = new native.port_list_cbd(port_list_cb);
            // The native call runs port_list_cb once per port, with pPorts as the cookie; doWho is
            // passed through unchanged.
            IntPtr rc = native.ici_port_list((byte[])host, doWho, port_list_callback, pPorts);
            // Keeps the delegate reachable until the native call returns, because the marshalled
            // function pointer does not keep it alive by itself.
            GC.KeepAlive(port_list_callback);
            // The cookie from MakePtr holds a COM reference to the list, and it is released once
            // after enumeration ends.
            util.cookie_marshal.FreePtr(pPorts);
            util.LogIciRes(rc);
            return ports.ToArray();
        }

        /// <summary>
        /// Called from native code during ici_port_list. The cookie maps back to the list created
        /// in PortList, and the four native strings are converted into the managed strings of
        /// port_entry.
        /// </summary>
        private static void port_list_cb(IntPtr network_name, IntPtr host_portname, IntPtr host_address, IntPtr server_address, IntPtr cookie)
        {
            List<port_entry> ports = null; 
            try {
                ports = util.cookie_marshal.GetObject(cookie) as List<port_entry>;
                port_entry entry = new port_entry(network_name, host_portname, host_address, server_address);
                ports.Add(entry);
            } catch (OutOfMemoryException) {
                Log.Msg(Log.Severity.Debug, "port_list_cb", "Memory Exception: List size = {0}", ports!=null?ports.Count:-1);
                throw;
            }
        }

        public static client_entry[] ClientList(IciNode host)
        {
            var clients = new List<client_entry>();
            IntPtr pClients = util.cookie_marshal.MakePtr(clients);
            var client_list_callback = new native.client_list_cbd(client_list_cb);
            IntPtr rc = native.ici_client_list((byte[])host, client_list_callback, pClients);
            GC.KeepAlive(client_list_callback);
            util.cookie_marshal.FreePtr(pClients);
            util.LogIciRes(rc);
            return clients.ToArray();
        }

        /// <summary>
        /// Uses the same cookie pattern as port_list_cb. Here connected is the fourth native
        /// argument but the second argument of the client_entry constructor.
        /// </summary>
        private static void client_list_cb(byte connection_id, IntPtr host_portname, IntPtr server_address, bool connected, IntPtr cookie)
        {
            List<client_entry> clients = null;
            try {
                clients = util.cookie_marshal.GetObject(cookie) as List<client_entry>;
                client_entry entry = new client_entry(connection_id, connected, host_portname, server_address);
                clients.Add(entry);
            } catch (OutOfMemoryException) {
                Log.Msg(Log.Severity.Debug, "client_list_cb", "Memory Exception: List size = {0}", clients != null ? clients.Count : -1);
                throw;
            }
        }
    } // node_util class
} // namespace ici
