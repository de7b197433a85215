/*
 * Tracks how far each online node below the client node has got with loading its configuration,
 * and reports every change. A static dictionary maps each tracked node to its latest config_info.
 * A node that comes online gets a placeholder entry and a thread-pool worker that polls it once a
 * second until load_complete; each new state is stored and the static event is raised with the
 * previous state. Instances narrow that event to the nodes under one root. Static initialisation
 * subscribes to client state changes and seeds tracking from the nodes that are already online.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using ABB.Robotics.Paint.Logging;



namespace ici.ips
{
    public class BootWatch : IDisposable
    {

        /// <summary>
        /// Adding a handler also replays every tracked node to that handler alone, with the
        /// placeholder as old state, so a late subscriber learns the nodes already known. Live
        /// events from workers can arrive during the replay.
        /// </summary>
        public static event OnProgressDelegate OnProgress
        {
            add
            {
                _OnProgress += value;
                update_client(value);
            }
            remove
            {
                _OnProgress -= value;
            }
        }


        public static bool WaitForConfigComplete(Device dev)
        {
            return BootWatch.WaitForConfigComplete(dev, 30000);
        }

        /// <summary>
        /// Polls ConfigStructureComplete every 10 ms, counting the timeout down in milliseconds.
        /// Example: with timeout 25 the flag is checked at 25, 15 and 5, then the count is -5, so
        /// the result is false unless the flag turned true before that. An exception also gives
        /// false.
        /// </summary>
        public static bool WaitForConfigComplete(Device dev, int timeout)
        {
            bool rc = false;
            int sleep_time = 10;


            try
            {

                while (!dev.ConfigStructureComplete && timeout >= 0)
                {
                    Thread.Sleep(sleep_time);
                    timeout -= sleep_time;
                }

                rc = timeout >= 0;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return rc;
        }


        public static config_info GetState(IciNode node)
        {
            config_info rc = null;


            try
            {

                lock (m_cfg_loaded)
                {
                    if (node == null || !m_cfg_loaded.TryGetValue(node, out rc))
                    {
                        rc = null;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return rc;
        }


        public BootWatch(IciNode root_node, OnProgressDelegate progress_delegate)
        {
            m_root_node = root_node;
            m_progress_delegate = progress_delegate;
            BootWatch.OnProgress += new OnProgressDelegate(BootWatch_OnProgress);
        }

        public void Dispose()
        {
            BootWatch.OnProgress -= new OnProgressDelegate(BootWatch_OnProgress);
            m_progress_delegate = null;
            m_root_node = null;
        }

        public IciNode RootNode
        {
            get { return m_root_node; }
        }

        /// <summary>
        /// Walks up the parent chain by reference, and a node that is itself the root counts.
        /// Reaching the root forwards the event; reaching null drops it.
        /// </summary>
        private void BootWatch_OnProgress(IciNode progress_node, config_info old_state)
        {
            IciNode n = progress_node;
            while (n != null && !object.ReferenceEquals(n, m_root_node))
            {
                n = n.ParentNode;
            }
            if (n != null)
            {
                m_progress_delegate(progress_node, old_state);
            }
        }

        /// <summary>
        /// The client node itself is never tracked. Online starts a worker only when the node has
        /// no entry yet, so repeated Online reports do not start duplicate pollers. Any other state
        /// removes the entry and then, outside the lock, raises the event with the last known
        /// state. A node that was never tracked raises nothing.
        /// </summary>
        private static void on_node_state_change(IciNode node, NodeState newState, NodeState prev_state)
        {
            config_info old_state = null;

            if (!object.ReferenceEquals(node,IciClientNode.Instance))
            {
                lock (m_cfg_loaded)
                {
                    if (newState == NodeState.Online)
                    {
                        if (!m_cfg_loaded.ContainsKey(node))
                        {
                            m_cfg_loaded[node] = m_dummy_info;
                            ThreadPool.QueueUserWorkItem(track_progress, node);
                        }
                    }
                    else
                    {
                        old_state = BootWatch.GetState(node);
                        m_cfg_loaded.Remove(node);
                    }
                }
            }

            if (_OnProgress != null && old_state != null)
            {
                _OnProgress(node, old_state);
            }
        }

        /// <summary>
        /// Passes each online node to the state handler as if it had just come online, depth first
        /// through its attached ports. An offline node's subtree is skipped. A failure while
        /// enumerating ports is logged and ends the walk below that node only.
        /// </summary>
        private static void kick_start(IciNode node)
        {
            if (node.State == NodeState.Online)
            {
                on_node_state_change(node, NodeState.Online, NodeState.Unavailable);
                try
                {
                    foreach (IciPort p in node.AttachedPorts)
                    {
                        foreach (IciNode n in p.AttachedNodes)
                        {
                            kick_start(n);
                        }
                    }
                }
                catch (Exception)
                {
                    Log.Msg(Log.Severity.Low, "Bootwatch (kickstart) : " + node.ToString() + " failed");
                }
            }
        }


        private static void kick_start(object state)
        {
            kick_start(IciClientNode.Instance);
        }


        /// <summary>
        /// Runs from the static field initializer. The dictionary is assigned before the handler
        /// subscribes, so the handler finds it. The first walk holds the lock, so workers queued
        /// meanwhile wait in GetState until seeding ends.
        /// </summary>
        private static Dictionary<IciNode,config_info> init_once()
        {
            m_cfg_loaded = new Dictionary<IciNode, config_info>();
            IciClientNode.Instance.OnStateChange += new OnStateChangeDelegate(on_node_state_change);
            lock (m_cfg_loaded)
            {
                kick_start(IciClientNode.Instance);
            }
            return m_cfg_loaded;
        }


        /// <summary>
        /// Copies the keys under the lock and calls the handler outside it, so a slow handler
        /// cannot stall state tracking.
        /// </summary>
        private static void update_client(OnProgressDelegate client_callback)
        {
            IciNode[] nodes;
            lock (m_cfg_loaded)
            {
                nodes = new IciNode[m_cfg_loaded.Count];
                m_cfg_loaded.Keys.CopyTo(nodes, 0);
            }

            foreach (IciNode node in nodes)
            {
                client_callback(node, m_dummy_info);
            }
        }

        /// <summary>
        /// Rereads the node every second until the value differs from the last one. A null read
        /// ends this worker and leaves the entry in place. Each change is stored before the event
        /// is raised, and a throwing handler is logged so that polling continues.
        /// </summary>
        private static void track_progress(object state)
        {
            IciNode node = state as IciNode;

            Log.Msg(Log.Severity.Low, "Bootwatch (starting) : " + node.ToString());

            config_info nu;
            config_info old = BootWatch.GetState(node);
            do
            {
                nu = config_info.GetFrom(node);
                while (nu != null && old == nu)
                {
                    Thread.Sleep(1000);
                    nu = config_info.GetFrom(node);
                }
                if (nu == null)
                {
                    Log.Msg(Log.Severity.Low, "Bootwatch (comm fail) : " + node.ToString());
                    break;
                }
                lock (m_cfg_loaded)
                {
                    m_cfg_loaded[node] = nu;
                }
                try
                {
                    if (_OnProgress != null)
                    {
                        _OnProgress(node, old);
                    }
                }
                catch (Exception e)
                {
                    e = new Exception("Bootwatch (delivery exception!) : " + node.ToString(), e);
                    util.LogException(e, true);
                }
                old = nu;
            }
            while (!old.load_complete);
            Log.Msg(Log.Severity.Low, "Bootwatch (done) : " + node.ToString());
        }


        private IciNode m_root_node;

        private OnProgressDelegate m_progress_delegate;

        public delegate void OnProgressDelegate(IciNode progress_node, config_info old_state);

        private static event OnProgressDelegate _OnProgress;

        /// <summary>
        /// Must stay declared above m_cfg_loaded, because static initializers run in textual order
        /// and init_once already uses this placeholder.
        /// </summary>
        private static config_info m_dummy_info = new config_info();

        private static Dictionary<IciNode,config_info> m_cfg_loaded = init_once();
    }
}
