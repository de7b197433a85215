/*
 * Shows log messages in a ListView, newest first. The constructor stores the view in a static
 * field, so every static call writes to whichever view was passed last. It also adds a right-click
 * Clear All menu. Messages from other threads are marshalled with BeginInvoke, and messages of
 * debug severity are not shown.
 */
using System;
using System.Windows.Forms;

using ABB.Robotics.Paint.Logging;
using ici;

namespace IPSOPCServerApp
{
    public class LogView
    {
        private static ListView _view;
        private ContextMenu m_menu;

        public LogView(ListView view)
        {
            _view = view;
            _view.MouseClick += new MouseEventHandler(m_view_MouseClick);
        }

        public static void ShowMsg(
            string nodePath,
            DateTime logTimestamp,
            Log.Severity logSeverity,
            string logSource,
            string logMessage)
        {
            // The order must match the view's columns: severity, message, source, timestamp. The
            // severity name also serves as the image key.
            string[] strLogItem = 
            { 
                logSeverity.ToString(), 
                logMessage, 
                logSource, 
                logTimestamp.ToString("MM/dd/yyyy hh:mm:ss.fff tt")
            };

            ListViewItem lv = new ListViewItem(strLogItem, logSeverity.ToString());

            if (_view.InvokeRequired)
            {
                // BeginInvoke queues the add on the view's thread and returns at once, so the
                // logging thread does not wait for the UI.
                _view.BeginInvoke(new MethodInvoker(
                    () =>
                    {
                        if (logSeverity != Log.Severity.debug)
                        {
                            AddLogItem(lv);
                        }
                    })
                );
            }
            else
            {
                if (!_view.IsDisposed)
                {
                    if (_view.IsHandleCreated && logSeverity != Log.Severity.debug)
                    {
                        AddLogItem(lv);
                    }
                }
            }
        }

        private static void AddLogItem(ListViewItem lv)
        {
            // Bounds the list at about 5000 rows before the new row is inserted at the top, dropping
            // the oldest rows from the bottom.
            while (_view.Items.Count > 5000)
            {
                _view.Items.RemoveAt(_view.Items.Count - 1);
            }

            _view.Items.Insert(0, lv);
            _view.Update();
        }

        private void m_view_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                // The menu is built on the first right click, kept for the later ones and shown at
                // the click point.
                if (m_menu == null)
                {
                    m_menu = new ContextMenu();
                    System.EventHandler clear = new System.EventHandler(clear_Click);
                    MenuItem mi_clear = new MenuItem("Clear All", clear);
                    m_menu.MenuItems.Add(mi_clear);
                }
                m_menu.Show(_view, e.Location);
            }
        }

        private void clear_Click(object sender, EventArgs e)
        {
            _view.Items.Clear();
        }

    }
}
