/*
 * Edits one set of connection fields as a TierMapSettings. show loads a settings object into the
 * controls, and read builds a fresh one from the trimmed control values. The password stays
 * outside that object and is reached only through Password. Picking a remembered server from the
 * drop-down refills authentication, user name, encryption and trust from that MRU entry, while
 * picking a server in the browser on the left writes only its name. Changing the authentication
 * mode or ShowPassword reruns updateAuthFields, which shows or hides the user and password rows.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace LMEnterpriseTiers {
    /// <summary>
    /// The connection controls shared by the tier-mapping setup dialog and the tier connection
    /// dialog: server browser, server, database, authentication, user name, password, encryption.
    /// </summary>
    internal class ConnectionEditor : UserControl {
        /// <summary>
        /// Loaded once, and cbServerName's items are added from it in the same order. A combo index
        /// is therefore also an index into this list, so anything added to the combo items must
        /// keep that match.
        /// </summary>
        private readonly List<ConnectionMru.MruEntry> mru = ConnectionMru.load();
        private bool showPassword = true;

        public ConnectionEditor() {
            InitializeComponent();
            foreach (ConnectionMru.MruEntry entry in mru) { cbServerName.Items.Add(entry.Server); }
            cbAuthentication.Items.AddRange(AuthModeUi.displayNames);
            cbEncrypt.Items.AddRange(Enum.GetNames(typeof(EncryptOption)));
            // Starts from a default settings object so both combos have a selection. Setting those
            // indices raises their SelectedIndexChanged handlers, which lay out the auth rows and
            // the trust box.
            show(new TierMapSettings());
        }

        /// <summary>False hides the password box in every mode (tiers never store a password).</summary>
        internal bool ShowPassword {
            get { return showPassword; }
            set { showPassword = value; updateAuthFields(); }
        }

        /// <summary>
        /// Kept apart from read, so a caller that wants the password must fetch it here; null is
        /// stored as an empty box.
        /// </summary>
        internal string Password {
            get { return tbPassword.Text; }
            set { tbPassword.Text = value ?? ""; }
        }

        internal void show(TierMapSettings settings) {
            // The server goes first: matching an MRU entry restores that entry's fields, which the
            // lines below then overwrite with the settings' own.
            cbServerName.Text = settings.Server;
            tbDatabase.Text = settings.Database;
            cbAuthentication.SelectedIndex = AuthModeUi.indexOf(settings.AuthMode);
            tbUserName.Text = settings.UserName;
            cbEncrypt.SelectedIndex = (int)settings.Encrypt;
            chkTrustServerCertificate.Checked = settings.TrustServerCertificate;
        }

        /// <summary>
        /// Trims server, database and user name, so text of only spaces reads back as empty.
        /// Encrypt is cast straight from the list position, which holds only while EncryptOption's
        /// values run 0, 1, 2 in the order Enum.GetNames lists them.
        /// </summary>
        internal TierMapSettings read() {
            return new TierMapSettings {
                Server = cbServerName.Text.Trim(),
                Database = tbDatabase.Text.Trim(),
                AuthMode = AuthModeUi.fromIndex(cbAuthentication.SelectedIndex),
                UserName = tbUserName.Text.Trim(),
                Encrypt = (EncryptOption)cbEncrypt.SelectedIndex,
                TrustServerCertificate = chkTrustServerCertificate.Checked
            };
        }

        private void updateAuthFields() {
            AuthMode mode = AuthModeUi.fromIndex(cbAuthentication.SelectedIndex);
            string userCaption = AuthModeUi.userLabel(mode);
            lblUserName.Visible = tbUserName.Visible = userCaption != null;
            if (userCaption != null) { lblUserName.Text = userCaption + ":"; }
            // Both conditions must hold, so with ShowPassword false the row stays hidden even for
            // a mode that requires a password. The caption below is set even while the row is
            // hidden.
            lblPassword.Visible = tbPassword.Visible = showPassword && TierMap.requiresPassword(mode);
            lblPassword.Text = AuthModeUi.passwordLabel(mode) + ":";
        }

        private void cbServerName_SelectedIndexChanged(object sender, EventArgs e) {
            // A typed server name that matches no item gives -1 and leaves the other fields as
            // they are. The database box is never refilled from an entry.
            if (cbServerName.SelectedIndex < 0) { return; }
            ConnectionMru.MruEntry entry = mru[cbServerName.SelectedIndex];
            cbAuthentication.SelectedIndex = AuthModeUi.indexOf(entry.AuthMode);
            tbUserName.Text = entry.UserName;
            cbEncrypt.SelectedIndex = (int)entry.Encrypt;
            chkTrustServerCertificate.Checked = entry.TrustServerCertificate;
        }

        private void cbAuthentication_SelectedIndexChanged(object sender, EventArgs e) {
            updateAuthFields();
        }

        private void cbEncrypt_SelectedIndexChanged(object sender, EventArgs e) {
            // TierMap's builders ignore trust under Strict.
            chkTrustServerCertificate.Enabled = cbEncrypt.SelectedIndex != (int)EncryptOption.Strict;
        }

        private void sbcServers_ServerSelected(object sender, EventArgs e) {
            // Blank or whitespace names are ignored; the name is written untrimmed, and only read
            // trims it.
            if (sbcServers.SelectedServer.Trim() != "") { cbServerName.Text = sbcServers.SelectedServer; }
        }

        private void sbcServers_ServerActivated(object sender, EventArgs e) {
            if (sbcServers.SelectedServer.Trim() == "") { return; }
            cbServerName.Text = sbcServers.SelectedServer;
            tbDatabase.Focus();
        }

        protected override void Dispose(bool disposing) {
            if (disposing && components != null) { components.Dispose(); }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.sbcServers = new LMEnterpriseTiers.ServerBrowseControl();
            this.tlpConnection = new System.Windows.Forms.TableLayoutPanel();
            this.lblServerName = new System.Windows.Forms.Label();
            this.cbServerName = new System.Windows.Forms.ComboBox();
            this.lblDatabase = new System.Windows.Forms.Label();
            this.tbDatabase = new System.Windows.Forms.TextBox();
            this.lblAuthentication = new System.Windows.Forms.Label();
            this.cbAuthentication = new System.Windows.Forms.ComboBox();
            this.lblUserName = new System.Windows.Forms.Label();
            this.tbUserName = new System.Windows.Forms.TextBox();
            this.lblPassword = new System.Windows.Forms.Label();
            this.tbPassword = new System.Windows.Forms.TextBox();
            this.lblEncrypt = new System.Windows.Forms.Label();
            this.cbEncrypt = new System.Windows.Forms.ComboBox();
            this.chkTrustServerCertificate = new System.Windows.Forms.CheckBox();
            this.tlpConnection.SuspendLayout();
            this.SuspendLayout();
            // sbcServers
            this.sbcServers.Dock = System.Windows.Forms.DockStyle.Left;
            this.sbcServers.Name = "sbcServers";
            this.sbcServers.Size = new System.Drawing.Size(220, 230);
            this.sbcServers.TabIndex = 1;
            this.sbcServers.ServerSelected += new System.EventHandler(this.sbcServers_ServerSelected);
            this.sbcServers.ServerActivated += new System.EventHandler(this.sbcServers_ServerActivated);
            // tlpConnection
            this.tlpConnection.ColumnCount = 2;
            this.tlpConnection.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tlpConnection.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpConnection.Controls.Add(this.lblServerName, 0, 0);
            this.tlpConnection.Controls.Add(this.cbServerName, 1, 0);
            this.tlpConnection.Controls.Add(this.lblDatabase, 0, 1);
            this.tlpConnection.Controls.Add(this.tbDatabase, 1, 1);
            this.tlpConnection.Controls.Add(this.lblAuthentication, 0, 2);
            this.tlpConnection.Controls.Add(this.cbAuthentication, 1, 2);
            this.tlpConnection.Controls.Add(this.lblUserName, 0, 3);
            this.tlpConnection.Controls.Add(this.tbUserName, 1, 3);
            this.tlpConnection.Controls.Add(this.lblPassword, 0, 4);
            this.tlpConnection.Controls.Add(this.tbPassword, 1, 4);
            this.tlpConnection.Controls.Add(this.lblEncrypt, 0, 5);
            this.tlpConnection.Controls.Add(this.cbEncrypt, 1, 5);
            this.tlpConnection.Controls.Add(this.chkTrustServerCertificate, 1, 6);
            this.tlpConnection.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tlpConnection.Name = "tlpConnection";
            this.tlpConnection.Padding = new System.Windows.Forms.Padding(6, 0, 0, 0);
            this.tlpConnection.RowCount = 8;
            this.tlpConnection.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpConnection.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpConnection.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpConnection.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpConnection.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpConnection.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpConnection.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpConnection.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpConnection.Size = new System.Drawing.Size(380, 230);
            this.tlpConnection.TabIndex = 0;
            // lblServerName
            this.lblServerName.AutoSize = true;
            this.lblServerName.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblServerName.Name = "lblServerName";
            this.lblServerName.TabIndex = 0;
            this.lblServerName.Text = "Se&rver:";
            // cbServerName
            this.cbServerName.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.cbServerName.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDown;
            this.cbServerName.Name = "cbServerName";
            this.cbServerName.TabIndex = 1;
            this.cbServerName.SelectedIndexChanged += new System.EventHandler(this.cbServerName_SelectedIndexChanged);
            // lblDatabase
            this.lblDatabase.AutoSize = true;
            this.lblDatabase.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblDatabase.Name = "lblDatabase";
            this.lblDatabase.TabIndex = 2;
            this.lblDatabase.Text = "Data&base:";
            // tbDatabase
            this.tbDatabase.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.tbDatabase.Name = "tbDatabase";
            this.tbDatabase.TabIndex = 3;
            // lblAuthentication
            this.lblAuthentication.AutoSize = true;
            this.lblAuthentication.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblAuthentication.Name = "lblAuthentication";
            this.lblAuthentication.TabIndex = 4;
            this.lblAuthentication.Text = "&Authentication:";
            // cbAuthentication
            this.cbAuthentication.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.cbAuthentication.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbAuthentication.Name = "cbAuthentication";
            this.cbAuthentication.TabIndex = 5;
            this.cbAuthentication.SelectedIndexChanged += new System.EventHandler(this.cbAuthentication_SelectedIndexChanged);
            // lblUserName — caption set per mode by updateAuthFields
            this.lblUserName.AutoSize = true;
            this.lblUserName.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblUserName.Name = "lblUserName";
            this.lblUserName.TabIndex = 6;
            // tbUserName
            this.tbUserName.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.tbUserName.Name = "tbUserName";
            this.tbUserName.TabIndex = 7;
            // lblPassword — caption set per mode by updateAuthFields
            this.lblPassword.AutoSize = true;
            this.lblPassword.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.TabIndex = 8;
            // tbPassword
            this.tbPassword.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.tbPassword.Name = "tbPassword";
            this.tbPassword.TabIndex = 9;
            this.tbPassword.UseSystemPasswordChar = true;
            // lblEncrypt
            this.lblEncrypt.AutoSize = true;
            this.lblEncrypt.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblEncrypt.Name = "lblEncrypt";
            this.lblEncrypt.TabIndex = 10;
            this.lblEncrypt.Text = "E&ncryption:";
            // cbEncrypt
            this.cbEncrypt.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.cbEncrypt.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbEncrypt.Name = "cbEncrypt";
            this.cbEncrypt.TabIndex = 11;
            this.cbEncrypt.SelectedIndexChanged += new System.EventHandler(this.cbEncrypt_SelectedIndexChanged);
            // chkTrustServerCertificate
            this.chkTrustServerCertificate.AutoSize = true;
            this.chkTrustServerCertificate.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.chkTrustServerCertificate.Name = "chkTrustServerCertificate";
            this.chkTrustServerCertificate.TabIndex = 12;
            this.chkTrustServerCertificate.Text = "&Trust server certificate";
            this.chkTrustServerCertificate.UseVisualStyleBackColor = true;
            // ConnectionEditor — the Fill panel is added first so the Left-docked tree takes its
            // edge before the panel fills the rest.
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.tlpConnection);
            this.Controls.Add(this.sbcServers);
            this.Name = "ConnectionEditor";
            this.Size = new System.Drawing.Size(600, 230);
            this.tlpConnection.ResumeLayout(false);
            this.tlpConnection.PerformLayout();
            this.ResumeLayout(false);
        }
        private System.ComponentModel.IContainer components;
        private LMEnterpriseTiers.ServerBrowseControl sbcServers;
        private System.Windows.Forms.TableLayoutPanel tlpConnection;
        private System.Windows.Forms.Label lblServerName;
        private System.Windows.Forms.ComboBox cbServerName;
        private System.Windows.Forms.Label lblDatabase;
        private System.Windows.Forms.TextBox tbDatabase;
        private System.Windows.Forms.Label lblAuthentication;
        private System.Windows.Forms.ComboBox cbAuthentication;
        private System.Windows.Forms.Label lblUserName;
        private System.Windows.Forms.TextBox tbUserName;
        private System.Windows.Forms.Label lblPassword;
        private System.Windows.Forms.TextBox tbPassword;
        private System.Windows.Forms.Label lblEncrypt;
        private System.Windows.Forms.ComboBox cbEncrypt;
        private System.Windows.Forms.CheckBox chkTrustServerCertificate;
    }
}
