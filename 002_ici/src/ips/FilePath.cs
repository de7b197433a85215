/*
 * Fetches file paths from a node with command 263 and caches the answers per node: home paths by
 * PathType, and device paths by device name. Each list is read once on first use and kept until
 * RemovePaths drops the node. A failed read is not cached, so the next call retries. All access
 * runs under one lock on m_path_list.
 */
using System;
using System.Collections.Generic;

using ABB.Robotics.Paint.Logging;


namespace ici.ips
{
    public class FilePath
    {

        /// <summary>
        /// Returns the first home path whose path_type equals the enum value. Returns null when the
        /// read fails or nothing matches.
        /// </summary>
        public static string GetFrom(IciNode node, PathType type)
        {
            lock (m_path_list)
            {
                node_paths paths = find_or_create(node);
                if (paths.home_paths == null)
                {
                    object response = typeof(home_path[]);
                    string error = cmd.execute(node, 263, (byte)1, ref response);
                    if (error == null)
                    {
                        paths.home_paths = response as home_path[];
                    }
                }
                if (paths.home_paths != null)
                {
                    foreach (home_path hp in paths.home_paths)
                    {
                        if (hp.path_type == (int)type)
                        {
                            return hp.file_path;
                        }
                    }
                }
            }

            return null;
        }


        /// <summary>
        /// Waits up to BootWatch's default timeout for the device's configuration while holding the
        /// cache lock, so other path lookups block for that time. Returns null on timeout, on no
        /// match, or on an exception, which is logged. Device names are compared exactly.
        /// </summary>
        public static string GetFrom(Device device)
        {
            try
            {
                lock (m_path_list)
                {
                    if (BootWatch.WaitForConfigComplete(device))
                    {
                        IciNode node = device.ipsHostNode;

                        node_paths paths = find_or_create(node);
                        if (paths.dev_paths == null)
                        {
                            object response = typeof(dev_path[]);
                            string error = cmd.execute(node, 263, (byte)0, ref response);
                            if (error == null)
                            {
                                paths.dev_paths = response as dev_path[];
                            }
                        }
                        if (paths.dev_paths != null)
                        {
                            foreach (dev_path dp in paths.dev_paths)
                            {
                                if (dp.dev_name == device.ipsHostName)
                                {
                                    return dp.file_path;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return null;
        }


        /// <summary>
        /// Forgets both lists for the node, so the next lookup reads them again.
        /// </summary>
        internal static void RemovePaths(IciNode node)
        {
            lock (m_path_list)
            {
                node_paths remove = find_existing(node);

                if (remove != null)
                {
                    m_path_list.Remove(remove);
                }
            }
        }


        /// <summary>
        /// Linear search by reference; callers already hold the m_path_list lock.
        /// </summary>
        private static node_paths find_existing(IciNode node)
        {
            foreach (node_paths np in m_path_list)
            {
                if (object.ReferenceEquals(np.node, node))
                {
                    return np;
                }
            }
            return null;
        }

        private static node_paths find_or_create(IciNode node)
        {
            node_paths np = find_existing(node);
            if (np == null)
            {
                np = new node_paths(node);
                m_path_list.Add(np);
            }
            return np;
        }


        public enum PathType
        {
            CalibPath = 0,
            IndexPath = 1
        }


        private struct dev_path
        {
            public string dev_name;

            public string file_path;
        }


        private struct home_path
        {
            public int path_type;

            public string file_path;
        }


        private class node_paths
        {
            internal readonly IciNode node;

            internal home_path[] home_paths;

            internal dev_path[] dev_paths;

            internal node_paths(IciNode node)
            {
                this.node = node;
            }

        }


        private static List<node_paths> m_path_list = new List<node_paths>();


    }
}
