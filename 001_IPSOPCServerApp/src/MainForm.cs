/*
 * The program's main window. The upper list shows the configured controllers with their address,
 * application name, version and state, kept up to date by OPCServerApp.OnServerEvent, which may
 * be raised on any thread. The lower list is the log, filled by LogView. On load the application
 * data folder is created where missing and OPCServerApp.Initialize starts the server side.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

using ips = ici.ips;

namespace IPSOPCServerApp
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Built in the constructor right after InitializeComponent, which is what creates the
        /// lvwLog list it wraps.
        /// </summary>
        LogView m_logView;

        public MainForm()
        {
            InitializeComponent();
            this.Icon = Properties.Resources.Main;
            m_logView = new LogView(lvwLog);
            // Subscribed in the constructor, before Load calls Initialize, so controllers reported
            // while the server side starts already reach the list.
            OPCServerApp.OnServerEvent += OPCServerApp_OnServerEvent;
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            // CreateDirectory leaves an existing folder as it is, so this holds on every start; it
            // runs before Initialize so the folder exists when the server side starts.
            Directory.CreateDirectory(OPCServerApp.strIPSAppDataPath);
            OPCServerApp.Initialize(Application.StartupPath,
                                    Assembly.GetExecutingAssembly().GetName().Version,
                                    Application.CompanyName,
                                    this.Text);
        }

        /// <summary>
        /// The event may be raised on any thread; there the call is queued to the window's thread
        /// with BeginInvoke and re-entered with the same arguments, so the list is touched only on
        /// its own thread and the raising thread does not wait.
        /// </summary>
        private void OPCServerApp_OnServerEvent(ips.IPS ips, OPCServerApp.ServerEvent evt)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new MethodInvoker(() => OPCServerApp_OnServerEvent(ips, evt)));
                return;
            }

            // Rows are matched by the IPS object kept in Tag, not by name.
            ListViewItem row = FindRow(ips);
            switch (evt)
            {
                case OPCServerApp.ServerEvent.Added:
                    // An Added for an IPS already listed refreshes its row instead of adding a
                    // second one; a new row starts with five empty sub-items, one per column, so
                    // UpdateRow can index 0 to 4.
                    if (row == null)
                    {
                        row = new ListViewItem(new string[5]);
                        row.Tag = ips;
                        lvwControllers.Items.Add(row);
                    }
                    UpdateRow(row, ips);
                    break;
                // Removed or Changed for an IPS without a row is ignored; Changed never adds a
                // row.
                case OPCServerApp.ServerEvent.Removed:
                    if (row != null)
                    {
                        lvwControllers.Items.Remove(row);
                    }
                    break;
                case OPCServerApp.ServerEvent.Changed:
                    if (row != null)
                    {
                        UpdateRow(row, ips);
                    }
                    break;
            }
        }

        private ListViewItem FindRow(ips.IPS ips)
        {
            foreach (ListViewItem row in lvwControllers.Items)
            {
                // Tag is typed object, so this compares references.
                if (row.Tag == ips)
                {
                    return row;
                }
            }
            return null;
        }

        /// <summary>
        /// Fills the columns name, address, application, version, state; the name is read first
        /// because application and version are looked up by it.
        /// </summary>
        private static void UpdateRow(ListViewItem row, ips.IPS ips)
        {
            string name = OPCServerApp.GetFriendlyName(ips);
            row.SubItems[0].Text = name;
            row.SubItems[1].Text = ips.MainNode.Address;
            row.SubItems[2].Text = OPCServerApp.GetIPSAppName(ips, name);
            row.SubItems[3].Text = OPCServerApp.GetIPSAppVersion(ips, name);
            row.SubItems[4].Text = ips.MainNode.State.ToString();
        }

        /// <summary>
        /// Null unless exactly one row is selected; MultiSelect is off, so that is either none or
        /// one.
        /// </summary>
        private ListViewItem SelectedRow
        {
            get
            {
                return lvwControllers.SelectedItems.Count == 1 ? lvwControllers.SelectedItems[0] : null;
            }
        }

        /// <summary>
        /// The list isn't touched here; a controller the dialog adds shows up through
        /// OnServerEvent.
        /// </summary>
        private void btnAdd_Click(object sender, EventArgs e)
        {
            using (FrmSearchControllers frm = new FrmSearchControllers(FrmSearchControllers.ActionMode.AddMode))
            {
                frm.ShowDialog(this);
            }
        }

        private void btnEdit_Click(object sender, EventArgs e)
        {
            ListViewItem row = SelectedRow;
            if (row != null)
            {
                using (FrmSearchControllers frm = new FrmSearchControllers(FrmSearchControllers.ActionMode.EditMode,
                                                                           row.SubItems[0].Text, row.SubItems[1].Text))
                {
                    frm.ShowDialog(this);
                }
            }
        }

        private void btnRemove_Click(object sender, EventArgs e)
        {
            ListViewItem row = SelectedRow;
            if (row != null)
            {
                // This handler doesn't touch the list; the row goes only through the Removed case
                // above.
                OPCServerApp.RemoveConnection((ips.IPS)row.Tag, row.SubItems[0].Text, true);
            }
        }
    }
}
