/*
 * Lets the operator add a controller connection by typing a name and an IPv4 address, or by
 * running a network scan and picking an address from the results. Typing in either box re-checks
 * the name and address, and the Add button is enabled only when both pass. On click, duplicate
 * names and addresses are refused before the connection is handed to OPCServerApp. The form starts
 * in a compact layout and switches to a taller results layout on the first scan. It keeps that
 * layout for its lifetime, because bScanDone is never reset. Edit mode pre-fills the boxes, locks
 * the address and leaves the button disabled.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

using ici;
using ici.ips;
using System.Net;

namespace IPSOPCServerApp
{
    public partial class FrmSearchControllers : Form
    {
        /// <summary>
        /// Chosen by the caller at construction. Add mode saves new connections and fills the
        /// address from scan selections, while edit mode only shows the values.
        /// </summary>
        public enum ActionMode
        {
            AddMode,
            EditMode,
        }

        public enum ServerEvent
        {
            Added,
            Removed,
            Changed
        }

        const int WINDOWHEIGHTADDMODE = 150;
        const int WINDOWHEIGHTSCANMODE = 392;

        /// <summary>
        /// Set by the first scan and never cleared. It decides which layout UpdateControlStatus
        /// applies and whether adding a controller triggers a rescan.
        /// </summary>
        bool bScanDone = false;
        ActionMode m_ActionMode;

        /// <summary>
        /// Holds the nodes returned by the most recent Who call.
        /// </summary>
        ici.IciNode[] nodeArray = null;
        static Dictionary<ici.ips.IPS, string> m_ipsconnectionlist = new Dictionary<IPS, string>();

        public FrmSearchControllers(ActionMode actionMode, string connectionName="", string connectionAddress="")
        {
            // The TextChanged handlers are attached before the edit-mode text is set, so assigning
            // the pre-filled values runs validation, which in edit mode keeps the button disabled.
            InitializeComponent();

            tbxConnectionName.TextChanged += tbxConnectionName_TextChanged;
            tbxAddress.TextChanged += tbxAddress_TextChanged;
            m_ActionMode = actionMode;

            if (m_ActionMode == ActionMode.EditMode)
            {
                tbxConnectionName.Text = connectionName;
                tbxAddress.Text = connectionAddress;
                tbxAddress.Enabled = false;
                btnAddController.Text = "Apply";
                this.Text = "Edit and Scan Controllers";
            }

            // bScanDone is still false here, so this applies the compact 150-pixel layout. The
            // Refresh button stays hidden until a scan.
            UpdateControlStatus();
            btnReScanController.Visible = false;
        }

        private void btnScanController_Click(object sender, EventArgs e)
        {

            btnReScanController.Visible = true;

            //adding as method instead of functin case it has to scan again while clicing scancontroller
            ScanControllers(); 

            // The checkbox handler is wired only here, so toggling the filter before the first
            // scan does not scan. ScanControllers hides the Scan button, so in practice this line
            // runs once per form.
            DisplayCheckBox.CheckedChanged +=  DisplayCheckBox_CheckedChanged;
        }

        private void DisplayCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            ScanControllers();
        }

        private void btnReScanController_Click(object sender, EventArgs e)
        {
            ScanControllers();
        }

        /// <summary>
        /// Shared by the Scan, Refresh and checkbox handlers and by adding a controller. bScanDone
        /// is set before UpdateControlStatus so the taller results layout is shown. The list is
        /// cleared first so a repeated scan replaces the results rather than appending to them.
        /// </summary>
        private void ScanControllers()
        {
            bScanDone = true;
            this.lvwScanControllers.Items.Clear();

            UpdateControlStatus();
            ExecuteWho();
        }

        private void btnAddConnection_Click(object sender, EventArgs e)
        {
            switch (m_ActionMode)
            {
                case ActionMode.AddMode:
                    if (OPCServerApp.IsNameExists(tbxConnectionName.Text))
                    {
                        MessageBox.Show("A controller with the name-'" + tbxConnectionName.Text + "' already exists." +
                            "\n" + "You cannot create multiple connection with the same name.", "Name exists", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        return;
                    }

                    if (OPCServerApp.IsAddressExists(tbxAddress.Text))
                    {
                        MessageBox.Show("A controller with the address-'" + tbxAddress.Text + "' already exists." +
                                        "\n" + "You cannot create multiple connection with the same address.", "Connection exists", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        return;
                    }
                    
                    // Accepts names of up to 254 characters; a 255-character name reaches the
                    // message box below.
                    if (tbxConnectionName.Text.Length < 255) 
                    {
                        OPCServerApp.AddConnection(this.ConnectionName, this.ConnectionAddress, true);

                        // When the list shows only controllers not yet in the server, rescanning
                        // drops the address just added from the results.
                        if (DisplayCheckBox.Checked && bScanDone)
                        {
                            ScanControllers();
                        }
                        // Clearing the boxes fires the TextChanged handlers, which disable the
                        // button because the name is now empty.
                        tbxConnectionName.Text = "";
                        tbxAddress.Text = "";
                    }
                    else
                    {
                        MessageBox.Show("Unable to change Controller name.\nController name cannot have more than 255 characters.",
                            "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                    break;
                // Nothing is saved in edit mode, and validate_ConnectionInput keeps the button
                // disabled there.
                case ActionMode.EditMode:
                    break;
            }
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            this.Close();
        }
       
        private void UpdateControlStatus()
        {
            if (bScanDone)
            {
                btnScanController.Enabled = false;
                btnScanController.Visible = false;
                btnClose2.Enabled = false;
                btnClose2.Visible = false;
                btnClose.Enabled = true;
                btnClose.Visible = true;
                lblScanResults.Visible = true;
                lvwScanControllers.Visible = true;

                Size changeSize = this.Size;
                changeSize.Height = FrmSearchControllers.WINDOWHEIGHTSCANMODE;                

                // Assigned right to left, so MinimumSize, MaximumSize and Size all get the same
                // value and the height is pinned. Width is carried over from the current size.
                this.Size = this.MaximumSize = this.MinimumSize = changeSize;
            }
            else
            {
                btnScanController.Enabled = true;
                btnScanController.Visible = true;
                btnClose2.Enabled = true;
                btnClose2.Visible = true;
                btnClose.Enabled = false;
                btnClose.Visible = false;
                lblScanResults.Visible = false;
                lvwScanControllers.Visible = false;
  
                Size changeSize = this.Size;
                changeSize.Height = FrmSearchControllers.WINDOWHEIGHTADDMODE;
                changeSize.Width = this.Size.Width;

                this.Size = this.MaximumSize = this.MinimumSize = changeSize;
                
            }
        }

        private void lvwScanControllers_SelectedIndexChanged(object sender, EventArgs e)
        {
            switch (m_ActionMode)
            {
                case ActionMode.AddMode:
                    if (lvwScanControllers.SelectedItems.Count == 1)
                    {
                        // The first column holds the scanned address. Setting it fires
                        // tbxAddress_TextChanged, which re-runs validation so the Add button
                        // reflects the new address.
                        this.tbxAddress.Text = lvwScanControllers.SelectedItems[0].Text;
                    }
                    break;

                case ActionMode.EditMode:
                    //do nothing
                    break;
            }
            
        }

        private void tbxConnectionName_TextChanged(object sender, EventArgs e)
        {
            lblWarning.Text = "";

            string errorMsg = null;
            if (IsValidConnectionName(this.ConnectionName, out errorMsg) == false)
            {
                btnAddController.Enabled = false;
                // Selecting the whole name lets the next keystroke replace it.
                tbxConnectionName.Select(0, tbxConnectionName.Text.Length);
                lblWarning.Text = errorMsg;

            }
            else
            {
                validate_ConnectionInput();
            }
        }

        private void tbxAddress_TextChanged(object sender, EventArgs e)
        {
            string errorMsg = null;

            // The name is re-checked because an invalid name has already disabled the button and
            // shown a warning, and a valid address alone must not re-enable it. The warning text
            // is left as it is.
            if (IsValidConnectionName(this.ConnectionName, out errorMsg) == true)
            {
                validate_ConnectionInput();
            }
           
        }

        private void validate_ConnectionInput()
        {
            bool bButtonEnableStatus = true;
            switch (m_ActionMode)
            {
                case ActionMode.AddMode:
                    // ConnectionAddress returns the shared IPAddress.None instance for text it
                    // rejects, and == on IPAddress compares references, so this matches exactly
                    // that case. An empty name, as at startup or after an add, also disables the
                    // button.
                    if ((string.IsNullOrEmpty(this.ConnectionName)) ||
                         (this.ConnectionAddress == IPAddress.None))
                    {
                        bButtonEnableStatus = false;
                    }

                    this.btnAddController.Enabled = bButtonEnableStatus;
                    break;

                case ActionMode.EditMode:
                    this.btnAddController.Enabled = false;
                    break;
            }
        }

        public ActionMode actionMode
        {
            get
            {
                return this.m_ActionMode;
            }
        }


        public string ConnectionName
        {
            get
            {
                return this.tbxConnectionName.Text;
            }
        }

        public IPAddress ConnectionAddress
        {
            get
            {
                IPAddress connAddr = null;
                if ((this.tbxAddress.Text.Split('.').Length == 4) &&
                     IPAddress.TryParse(this.tbxAddress.Text, out connAddr))
                {
                    return connAddr;
                }
                
                return IPAddress.None;

            }
        }

        private bool IsValidConnectionName(string ConnectionName, out string errorMessage)
        {
            // Characters rejected anywhere in the name: . / \ ! ' | # and the double quote.
            string invalidCharacters = @"./\" + @"\!'|" + "#\"";
            char[] arrayInvalidCharacters = invalidCharacters.ToCharArray();

            // An empty name has nothing to match, so IndexOfAny returns -1 and the name counts as
            // valid. Emptiness is caught by validate_ConnectionInput instead.
            int nIndex = ConnectionName.IndexOfAny(arrayInvalidCharacters, 0, ConnectionName.Length);

            if (-1 == nIndex)
            {
                errorMessage = "";
                return true;
            }
            else
            {
                errorMessage = "Controller names cannot include the following characters: . / \\ ! ' | # \" ";
                return false;
            }
        }

        /// <summary>
        /// Asks the top node for the nodes it can reach, fills the results list and writes the
        /// count to lblScanResults. With the filter checked, only nodes whose address is not null
        /// and not already in the server are listed. Otherwise every node is listed, and a null
        /// address or path shows as blank. If there is no top node, the label reports 0 found.
        /// </summary>
        private void ExecuteWho()
        {
            Cursor.Current = Cursors.WaitCursor;
            ici.IciNode node = OPCServerApp.GetTopNode();
            int row = 0;

            if (null != node)
            {
                try
                {
                    this.nodeArray = node.Who();
                    // Blocks the UI thread for one second after Who returns, before the results
                    // are read.
                    System.Threading.Thread.Sleep(1000);
                    foreach (ici.IciNode nodeAddr in nodeArray)
                    {
                        string strAddr = "";
                        string strAddrPath = "";

                        if (this.DisplayCheckBox.Checked == true)
                        {
                            if (nodeAddr.Address != null && OPCServerApp.IsAddressExists(nodeAddr.Address) == false)
                            {
                                strAddr = nodeAddr.Address;
                                if (nodeAddr.AddressPath != null)
                                {
                                    strAddrPath = nodeAddr.AddressPath;
                                }

                                ListViewItem lvi = new ListViewItem(strAddr);
                                lvi.SubItems.Add(strAddrPath);
                                this.lvwScanControllers.Items.Add(lvi);
                                row++;
                            }
                        }
                        else
                        {
                            if (nodeAddr.Address != null)
                            {
                                strAddr = nodeAddr.Address;
                            }

                            if (nodeAddr.AddressPath != null)
                            {
                                strAddrPath = nodeAddr.AddressPath;
                            }

                            ListViewItem lvi = new ListViewItem(strAddr);
                            lvi.SubItems.Add(strAddrPath);
                            this.lvwScanControllers.Items.Add(lvi);
                            row++;
                        }

                    }
                }
                catch (Exception ex)
                {
                    // Rows added before the failure stay in the list and are included in the count
                    // shown below.
                    string cmdexceptionmessage = ex.Message; 

                    Cursor.Current = Cursors.Default;
                    MessageBox.Show(this, cmdexceptionmessage, "Failure Executing Who Connections", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }


            string strRows;
            strRows = String.Format("Scan results: {0} Found", row); 
            this.lblScanResults.Text = strRows;


            Cursor.Current = Cursors.Default;

            return ;
        }

    }
}
