namespace IPSOPCServerApp
{
    partial class FrmSearchControllers
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmSearchControllers));
            this.lblConnectionName = new System.Windows.Forms.Label();
            this.lblAddress = new System.Windows.Forms.Label();
            this.tbxConnectionName = new System.Windows.Forms.TextBox();
            this.tbxAddress = new System.Windows.Forms.TextBox();
            this.btnAddController = new System.Windows.Forms.Button();
            this.lvwScanControllers = new System.Windows.Forms.ListView();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.btnClose = new System.Windows.Forms.Button();
            this.lblScanResults = new System.Windows.Forms.Label();
            this.lblWarning = new System.Windows.Forms.Label();
            this.btnClose2 = new System.Windows.Forms.Button();
            this.btnScanController = new System.Windows.Forms.Button();
            this.btnReScanController = new System.Windows.Forms.Button();
            this.DisplayCheckBox = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // lblConnectionName
            // 
            this.lblConnectionName.AutoSize = true;
            this.lblConnectionName.Location = new System.Drawing.Point(10, 14);
            this.lblConnectionName.Name = "lblConnectionName";
            this.lblConnectionName.Size = new System.Drawing.Size(35, 13);
            this.lblConnectionName.TabIndex = 1;
            this.lblConnectionName.Text = "Name";
            // 
            // lblAddress
            // 
            this.lblAddress.AutoSize = true;
            this.lblAddress.Location = new System.Drawing.Point(9, 40);
            this.lblAddress.Name = "lblAddress";
            this.lblAddress.Size = new System.Drawing.Size(45, 13);
            this.lblAddress.TabIndex = 3;
            this.lblAddress.Text = "Address";
            // 
            // tbxConnectionName
            // 
            this.tbxConnectionName.Location = new System.Drawing.Point(77, 11);
            this.tbxConnectionName.Name = "tbxConnectionName";
            this.tbxConnectionName.Size = new System.Drawing.Size(318, 20);
            this.tbxConnectionName.TabIndex = 0;
            // 
            // tbxAddress
            // 
            this.tbxAddress.Location = new System.Drawing.Point(77, 37);
            this.tbxAddress.Name = "tbxAddress";
            this.tbxAddress.Size = new System.Drawing.Size(318, 20);
            this.tbxAddress.TabIndex = 1;
            // 
            // btnAddController
            // 
            this.btnAddController.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnAddController.AutoSize = true;
            this.btnAddController.Enabled = false;
            this.btnAddController.Location = new System.Drawing.Point(401, 35);
            this.btnAddController.Name = "btnAddController";
            this.btnAddController.Size = new System.Drawing.Size(75, 23);
            this.btnAddController.TabIndex = 2;
            this.btnAddController.Text = "Add";
            this.btnAddController.UseVisualStyleBackColor = true;
            this.btnAddController.Click += new System.EventHandler(this.btnAddConnection_Click);
            // 
            // lvwScanControllers
            // 
            this.lvwScanControllers.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lvwScanControllers.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader3,
            this.columnHeader1});
            this.lvwScanControllers.FullRowSelect = true;
            this.lvwScanControllers.Location = new System.Drawing.Point(8, 111);
            this.lvwScanControllers.Name = "lvwScanControllers";
            this.lvwScanControllers.Size = new System.Drawing.Size(467, 189);
            this.lvwScanControllers.TabIndex = 5;
            this.lvwScanControllers.UseCompatibleStateImageBehavior = false;
            this.lvwScanControllers.View = System.Windows.Forms.View.Details;
            this.lvwScanControllers.SelectedIndexChanged += new System.EventHandler(this.lvwScanControllers_SelectedIndexChanged);
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "Address";
            this.columnHeader3.Width = 141;
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Address Path";
            this.columnHeader1.Width = 321;
            // 
            // btnClose
            // 
            this.btnClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnClose.AutoSize = true;
            this.btnClose.Location = new System.Drawing.Point(399, 308);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(75, 23);
            this.btnClose.TabIndex = 6;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // lblScanResults
            // 
            this.lblScanResults.AutoSize = true;
            this.lblScanResults.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.lblScanResults.Location = new System.Drawing.Point(10, 87);
            this.lblScanResults.Name = "lblScanResults";
            this.lblScanResults.Size = new System.Drawing.Size(125, 13);
            this.lblScanResults.TabIndex = 9;
            this.lblScanResults.Text = "Scan results: NNN found";
            this.lblScanResults.Visible = false;
            // 
            // lblWarning
            // 
            this.lblWarning.AutoSize = true;
            this.lblWarning.Font = new System.Drawing.Font("Microsoft Sans Serif", 7F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblWarning.ForeColor = System.Drawing.Color.Red;
            this.lblWarning.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.lblWarning.Location = new System.Drawing.Point(5, 65);
            this.lblWarning.Name = "lblWarning";
            this.lblWarning.Size = new System.Drawing.Size(0, 13);
            this.lblWarning.TabIndex = 22;
            // 
            // btnClose2
            // 
            this.btnClose2.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnClose2.AutoSize = true;
            this.btnClose2.Location = new System.Drawing.Point(401, 82);
            this.btnClose2.Name = "btnClose2";
            this.btnClose2.Size = new System.Drawing.Size(75, 23);
            this.btnClose2.TabIndex = 4;
            this.btnClose2.Text = "Close";
            this.btnClose2.UseVisualStyleBackColor = true;
            this.btnClose2.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // btnScanController
            // 
            this.btnScanController.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnScanController.AutoSize = true;
            this.btnScanController.Location = new System.Drawing.Point(320, 82);
            this.btnScanController.Name = "btnScanController";
            this.btnScanController.Size = new System.Drawing.Size(75, 23);
            this.btnScanController.TabIndex = 3;
            this.btnScanController.Text = "Scan >>";
            this.btnScanController.UseVisualStyleBackColor = true;
            this.btnScanController.Click += new System.EventHandler(this.btnScanController_Click);
            // 
            // btnReScanController
            // 
            this.btnReScanController.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnReScanController.AutoSize = true;
            this.btnReScanController.Location = new System.Drawing.Point(318, 308);
            this.btnReScanController.Name = "btnReScanController";
            this.btnReScanController.Size = new System.Drawing.Size(75, 23);
            this.btnReScanController.TabIndex = 23;
            this.btnReScanController.Text = "Refresh";
            this.btnReScanController.UseVisualStyleBackColor = true;
            this.btnReScanController.Click += new System.EventHandler(this.btnReScanController_Click);
            // 
            // DisplayCheckBox
            // 
            this.DisplayCheckBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.DisplayCheckBox.CheckAlign = System.Drawing.ContentAlignment.TopLeft;
            this.DisplayCheckBox.Checked = true;
            this.DisplayCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.DisplayCheckBox.Location = new System.Drawing.Point(8, 308);
            this.DisplayCheckBox.Name = "DisplayCheckBox";
            this.DisplayCheckBox.Size = new System.Drawing.Size(304, 38);
            this.DisplayCheckBox.TabIndex = 24;
            this.DisplayCheckBox.Text = "Display controllers that are not added in the server";
            this.DisplayCheckBox.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            this.DisplayCheckBox.UseVisualStyleBackColor = true;
            // 
            // FrmSearchControllers
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.ClientSize = new System.Drawing.Size(488, 347);
            this.Controls.Add(this.DisplayCheckBox);
            this.Controls.Add(this.btnReScanController);
            this.Controls.Add(this.btnClose2);
            this.Controls.Add(this.btnScanController);
            this.Controls.Add(this.lblWarning);
            this.Controls.Add(this.lblScanResults);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.lvwScanControllers);
            this.Controls.Add(this.lblConnectionName);
            this.Controls.Add(this.lblAddress);
            this.Controls.Add(this.tbxConnectionName);
            this.Controls.Add(this.tbxAddress);
            this.Controls.Add(this.btnAddController);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "FrmSearchControllers";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Add Controllers";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        private System.Windows.Forms.Label lblConnectionName;
        private System.Windows.Forms.TextBox tbxConnectionName;
        private System.Windows.Forms.TextBox tbxAddress;
        private System.Windows.Forms.Label lblAddress;
        private System.Windows.Forms.Button btnAddController;
        private System.Windows.Forms.ListView lvwScanControllers;
        private System.Windows.Forms.ColumnHeader columnHeader3;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.Button btnClose;
        private System.Windows.Forms.Label lblScanResults;
        private System.Windows.Forms.Label lblWarning;
        private System.Windows.Forms.Button btnClose2;
        private System.Windows.Forms.Button btnScanController;
        private System.Windows.Forms.Button btnReScanController;
		private System.Windows.Forms.CheckBox DisplayCheckBox;
    }
}
