namespace PublishToVelvoNixAddIn
{
    partial class MainForm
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
            // A window that was never shown is disposed without closing, so its handlers are also
            // removed here.
            if (disposing)
            {
                ControlSync.TaskEvent -= onTaskEvent;
                ControlSync.ProcessingEvent -= onProcessingEvent;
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
            this.groupBoxLogin = new System.Windows.Forms.GroupBox();
            this.labelUsername = new System.Windows.Forms.Label();
            this.textBoxUsername = new System.Windows.Forms.TextBox();
            this.labelPassword = new System.Windows.Forms.Label();
            this.textBoxPassword = new System.Windows.Forms.TextBox();
            this.buttonLogin = new System.Windows.Forms.Button();
            this.labelLayers = new System.Windows.Forms.Label();
            this.checkedListBoxLayers = new System.Windows.Forms.CheckedListBox();
            this.groupBoxOptions = new System.Windows.Forms.GroupBox();
            this.checkBoxUpdateExisting = new System.Windows.Forms.CheckBox();
            this.checkBoxUploadData = new System.Windows.Forms.CheckBox();
            this.checkBoxUploadSymbols = new System.Windows.Forms.CheckBox();
            this.checkBoxPublic = new System.Windows.Forms.CheckBox();
            this.linkLabelMapUrl = new System.Windows.Forms.LinkLabel();
            this.buttonPublish = new System.Windows.Forms.Button();
            this.buttonAbort = new System.Windows.Forms.Button();
            this.buttonUpdate = new System.Windows.Forms.Button();
            this.listViewLog = new System.Windows.Forms.ListView();
            this.columnHeaderTask = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderStatus = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderMessage = new System.Windows.Forms.ColumnHeader();
            this.groupBoxLogin.SuspendLayout();
            this.groupBoxOptions.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBoxLogin
            // 
            this.groupBoxLogin.Controls.Add(this.labelUsername);
            this.groupBoxLogin.Controls.Add(this.textBoxUsername);
            this.groupBoxLogin.Controls.Add(this.labelPassword);
            this.groupBoxLogin.Controls.Add(this.textBoxPassword);
            this.groupBoxLogin.Controls.Add(this.buttonLogin);
            this.groupBoxLogin.Location = new System.Drawing.Point(12, 12);
            this.groupBoxLogin.Name = "groupBoxLogin";
            this.groupBoxLogin.Size = new System.Drawing.Size(560, 54);
            this.groupBoxLogin.Text = "VelvoNix account";
            // 
            // labelUsername
            // 
            this.labelUsername.Location = new System.Drawing.Point(8, 22);
            this.labelUsername.Name = "labelUsername";
            this.labelUsername.Size = new System.Drawing.Size(64, 20);
            this.labelUsername.Text = "User name";
            // 
            // textBoxUsername
            // 
            this.textBoxUsername.Location = new System.Drawing.Point(76, 20);
            this.textBoxUsername.Name = "textBoxUsername";
            this.textBoxUsername.Size = new System.Drawing.Size(150, 20);
            // 
            // labelPassword
            // 
            this.labelPassword.Location = new System.Drawing.Point(236, 22);
            this.labelPassword.Name = "labelPassword";
            this.labelPassword.Size = new System.Drawing.Size(60, 20);
            this.labelPassword.Text = "Password";
            // 
            // textBoxPassword
            // 
            this.textBoxPassword.Location = new System.Drawing.Point(298, 20);
            this.textBoxPassword.Name = "textBoxPassword";
            this.textBoxPassword.Size = new System.Drawing.Size(150, 20);
            this.textBoxPassword.UseSystemPasswordChar = true;
            // 
            // buttonLogin
            // 
            this.buttonLogin.Location = new System.Drawing.Point(466, 18);
            this.buttonLogin.Name = "buttonLogin";
            this.buttonLogin.Size = new System.Drawing.Size(84, 24);
            this.buttonLogin.Text = "Log in";
            this.buttonLogin.Click += new System.EventHandler(this.buttonLogin_Click);
            // 
            // labelLayers
            // 
            this.labelLayers.Location = new System.Drawing.Point(12, 74);
            this.labelLayers.Name = "labelLayers";
            this.labelLayers.Size = new System.Drawing.Size(260, 18);
            this.labelLayers.Text = "Layers to publish";
            // 
            // checkedListBoxLayers
            // 
            this.checkedListBoxLayers.CheckOnClick = true;
            this.checkedListBoxLayers.Location = new System.Drawing.Point(12, 94);
            this.checkedListBoxLayers.Name = "checkedListBoxLayers";
            this.checkedListBoxLayers.Size = new System.Drawing.Size(260, 124);
            // 
            // groupBoxOptions
            // 
            this.groupBoxOptions.Controls.Add(this.checkBoxUpdateExisting);
            this.groupBoxOptions.Controls.Add(this.checkBoxUploadData);
            this.groupBoxOptions.Controls.Add(this.checkBoxUploadSymbols);
            this.groupBoxOptions.Controls.Add(this.checkBoxPublic);
            this.groupBoxOptions.Controls.Add(this.linkLabelMapUrl);
            this.groupBoxOptions.Location = new System.Drawing.Point(284, 74);
            this.groupBoxOptions.Name = "groupBoxOptions";
            this.groupBoxOptions.Size = new System.Drawing.Size(288, 144);
            this.groupBoxOptions.Text = "Publishing";
            this.groupBoxOptions.Visible = false;
            // 
            // checkBoxUpdateExisting
            // 
            this.checkBoxUpdateExisting.Enabled = false;
            this.checkBoxUpdateExisting.Location = new System.Drawing.Point(10, 20);
            this.checkBoxUpdateExisting.Name = "checkBoxUpdateExisting";
            this.checkBoxUpdateExisting.Size = new System.Drawing.Size(270, 20);
            this.checkBoxUpdateExisting.Text = "Update the map published before";
            // 
            // checkBoxUploadData
            // 
            this.checkBoxUploadData.Checked = true;
            this.checkBoxUploadData.Location = new System.Drawing.Point(10, 42);
            this.checkBoxUploadData.Name = "checkBoxUploadData";
            this.checkBoxUploadData.Size = new System.Drawing.Size(270, 20);
            this.checkBoxUploadData.Text = "Upload data";
            // 
            // checkBoxUploadSymbols
            // 
            this.checkBoxUploadSymbols.Checked = true;
            this.checkBoxUploadSymbols.Location = new System.Drawing.Point(10, 64);
            this.checkBoxUploadSymbols.Name = "checkBoxUploadSymbols";
            this.checkBoxUploadSymbols.Size = new System.Drawing.Size(270, 20);
            this.checkBoxUploadSymbols.Text = "Upload symbols";
            // 
            // checkBoxPublic
            // 
            this.checkBoxPublic.Location = new System.Drawing.Point(10, 86);
            this.checkBoxPublic.Name = "checkBoxPublic";
            this.checkBoxPublic.Size = new System.Drawing.Size(270, 20);
            this.checkBoxPublic.Text = "Public map";
            // 
            // linkLabelMapUrl
            // 
            this.linkLabelMapUrl.Location = new System.Drawing.Point(10, 112);
            this.linkLabelMapUrl.Name = "linkLabelMapUrl";
            this.linkLabelMapUrl.Size = new System.Drawing.Size(270, 20);
            this.linkLabelMapUrl.Visible = false;
            this.linkLabelMapUrl.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelMapUrl_LinkClicked);
            // 
            // buttonPublish
            // 
            this.buttonPublish.Enabled = false;
            this.buttonPublish.Location = new System.Drawing.Point(12, 226);
            this.buttonPublish.Name = "buttonPublish";
            this.buttonPublish.Size = new System.Drawing.Size(90, 24);
            this.buttonPublish.Text = "Publish";
            this.buttonPublish.Click += new System.EventHandler(this.buttonPublish_Click);
            // 
            // buttonAbort
            // 
            this.buttonAbort.Enabled = false;
            this.buttonAbort.Location = new System.Drawing.Point(108, 226);
            this.buttonAbort.Name = "buttonAbort";
            this.buttonAbort.Size = new System.Drawing.Size(90, 24);
            this.buttonAbort.Text = "Abort";
            this.buttonAbort.Click += new System.EventHandler(this.buttonAbort_Click);
            // 
            // buttonUpdate
            // 
            this.buttonUpdate.Location = new System.Drawing.Point(452, 226);
            this.buttonUpdate.Name = "buttonUpdate";
            this.buttonUpdate.Size = new System.Drawing.Size(120, 24);
            this.buttonUpdate.Text = "Update add-in";
            this.buttonUpdate.Visible = false;
            this.buttonUpdate.Click += new System.EventHandler(this.buttonUpdate_Click);
            // 
            // listViewLog
            // 
            this.listViewLog.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeaderTask,
            this.columnHeaderStatus,
            this.columnHeaderMessage});
            this.listViewLog.FullRowSelect = true;
            this.listViewLog.Location = new System.Drawing.Point(12, 258);
            this.listViewLog.Name = "listViewLog";
            this.listViewLog.Size = new System.Drawing.Size(560, 180);
            this.listViewLog.View = System.Windows.Forms.View.Details;
            // 
            // columnHeaderTask
            // 
            this.columnHeaderTask.Text = "Task";
            this.columnHeaderTask.Width = 170;
            // 
            // columnHeaderStatus
            // 
            this.columnHeaderStatus.Text = "Status";
            this.columnHeaderStatus.Width = 90;
            // 
            // columnHeaderMessage
            // 
            this.columnHeaderMessage.Text = "Message";
            this.columnHeaderMessage.Width = 290;
            // 
            // MainForm
            // 
            this.ClientSize = new System.Drawing.Size(584, 450);
            this.Controls.Add(this.groupBoxLogin);
            this.Controls.Add(this.labelLayers);
            this.Controls.Add(this.checkedListBoxLayers);
            this.Controls.Add(this.groupBoxOptions);
            this.Controls.Add(this.buttonPublish);
            this.Controls.Add(this.buttonAbort);
            this.Controls.Add(this.buttonUpdate);
            this.Controls.Add(this.listViewLog);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Publish to VelvoNix";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.groupBoxLogin.ResumeLayout(false);
            this.groupBoxLogin.PerformLayout();
            this.groupBoxOptions.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.GroupBox groupBoxLogin;
        private System.Windows.Forms.Label labelUsername;
        private System.Windows.Forms.TextBox textBoxUsername;
        private System.Windows.Forms.Label labelPassword;
        private System.Windows.Forms.TextBox textBoxPassword;
        private System.Windows.Forms.Button buttonLogin;
        private System.Windows.Forms.Label labelLayers;
        private System.Windows.Forms.CheckedListBox checkedListBoxLayers;
        private System.Windows.Forms.GroupBox groupBoxOptions;
        private System.Windows.Forms.CheckBox checkBoxUpdateExisting;
        private System.Windows.Forms.CheckBox checkBoxUploadData;
        private System.Windows.Forms.CheckBox checkBoxUploadSymbols;
        private System.Windows.Forms.CheckBox checkBoxPublic;
        private System.Windows.Forms.LinkLabel linkLabelMapUrl;
        private System.Windows.Forms.Button buttonPublish;
        private System.Windows.Forms.Button buttonAbort;
        private System.Windows.Forms.Button buttonUpdate;
        private System.Windows.Forms.ListView listViewLog;
        private System.Windows.Forms.ColumnHeader columnHeaderTask;
        private System.Windows.Forms.ColumnHeader columnHeaderStatus;
        private System.Windows.Forms.ColumnHeader columnHeaderMessage;
    }
}
