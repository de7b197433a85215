/*
 * Runs queued actions one after another, in the order they were queued, on a single thread-pool
 * worker at a time. Enqueuing and the _running flag are handled under the lock on the queue: the
 * first enqueue starts a worker, and the worker clears the flag under that same lock when it finds
 * the queue empty. A later enqueue then starts a new worker. A thrown exception is logged and the
 * loop moves on to the next action.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace ici
{
    internal class OrderedThreadPool
    {
        static Queue<Action> work = new Queue<Action>();
        static bool _running = false;

        public static void QueueUserWorkItem(Action action)
        {
            lock (work)
            {
                work.Enqueue(action);
                if (!_running)
                {
                    _running = true;
                    ThreadPool.QueueUserWorkItem((d) => { RunWorkerLoop(); });
                }
            }
        }

        private static void RunWorkerLoop()
        {
            while (_running)
            {
                Action w;
                lock (work)
                {
                    if (work.Count > 0)
                        w = work.Dequeue();
                    else
                    {
                        _running = false;
                        return;
                    }
                }
                try
                {
                    w();
                }
                catch (Exception ex)
                {
                    ABB.Robotics.Paint.Logging.Log.Exception(ex);
                }
            }
        }
    }
}
