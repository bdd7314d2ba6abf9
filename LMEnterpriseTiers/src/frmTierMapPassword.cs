/*
 * Asks for the password of the login named in a TierMapSettings, showing its server and user name
 * with captions chosen by auth mode. With storeInSession true, as in the one-argument constructor,
 * OK writes the typed text to TierMapSession. With storeInSession false, the session is left alone
 * and the caller reads Password after the dialog returns. Cancel never writes anything.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LMEnterpriseTiers {
    /// <summary>Asks for the password (or client secret) of the login the settings name.</summary>
    internal class frmTierMapPassword : Form {
        private readonly TierMapSettings settings;
        private readonly string purpose;
        /// <summary>
        /// This is fixed at construction and consulted only in btnOK_Click.
        /// </summary>
        private readonly bool storeInSession;

        /// <summary>Prompts for the tier mapping database and keeps the password for the session.</summary>
        public frmTierMapPassword(TierMapSettings settings) : this(settings, "to open the tier mapping database", true) {
        }

        /// <summary>storeInSession false leaves TierMapSession alone; the caller reads Password.</summary>
        public frmTierMapPassword(TierMapSettings settings, string purpose, bool storeInSession) {
            if (settings == null) { throw new ArgumentNullException("settings"); }
            this.settings = settings;
            this.purpose = purpose;
            this.storeInSession = storeInSession;
            InitializeComponent();
            using (System.IO.Stream s = typeof(frmTierMapPassword).Assembly.GetManifestResourceStream("LMEnterpriseTiers.LMEnterpriseTiers.ico")) {
                if (s != null) { Icon = new Icon(s); }
            }
            FormPlacement.track(this);
        }

        public string Password {
            // The getter reads the text box directly; nothing is copied when OK is pressed.
            get { return tbPassword.Text; }
        }

        private void frmTierMapPassword_Load(object sender, EventArgs e) {
            MinimumSize = Size;
            // The purpose text completes the sentence: the default gives "Enter the password to
            // open the tier mapping database."
            lblPrompt.Text = "Enter the password " + purpose + ".";
            lblServer.Text = settings.Server;
            // The user and password captions depend on the auth mode; the password caption may
            // name a client secret instead.
            lblUserCaption.Text = AuthModeUi.userLabel(settings.AuthMode) + ":";
            lblUserName.Text = settings.UserName;
            lblPasswordCaption.Text = AuthModeUi.passwordLabel(settings.AuthMode) + ":";
        }

        private void btnOK_Click(object sender, EventArgs e) {
            // btnOK's DialogResult is OK, so this handler runs and then the dialog closes with OK;
            // AcceptButton routes Enter through the same click.
            if (storeInSession) { TierMapSession.Password = Password; }
        }

        protected override void Dispose(bool disposing) {
            if (disposing && components != null) { components.Dispose(); }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The layout is a two-column table: captions sit on the left, values on the right, and the
        /// stretching fifth row pushes the buttons to the bottom. The right-to-left flow puts
        /// Cancel at the far right with OK to its left.
        /// </summary>
        private void InitializeComponent() {
            this.tlpPassword = new System.Windows.Forms.TableLayoutPanel();
            this.lblPrompt = new System.Windows.Forms.Label();
            this.lblServerCaption = new System.Windows.Forms.Label();
            this.lblServer = new System.Windows.Forms.Label();
            this.lblUserCaption = new System.Windows.Forms.Label();
            this.lblUserName = new System.Windows.Forms.Label();
            this.lblPasswordCaption = new System.Windows.Forms.Label();
            this.tbPassword = new System.Windows.Forms.TextBox();
            this.flpButtons = new System.Windows.Forms.FlowLayoutPanel();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnOK = new System.Windows.Forms.Button();
            this.tlpPassword.SuspendLayout();
            this.flpButtons.SuspendLayout();
            this.SuspendLayout();
            // tlpPassword
            this.tlpPassword.ColumnCount = 2;
            this.tlpPassword.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tlpPassword.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpPassword.Controls.Add(this.lblPrompt, 0, 0);
            this.tlpPassword.Controls.Add(this.lblServerCaption, 0, 1);
            this.tlpPassword.Controls.Add(this.lblServer, 1, 1);
            this.tlpPassword.Controls.Add(this.lblUserCaption, 0, 2);
            this.tlpPassword.Controls.Add(this.lblUserName, 1, 2);
            this.tlpPassword.Controls.Add(this.lblPasswordCaption, 0, 3);
            this.tlpPassword.Controls.Add(this.tbPassword, 1, 3);
            this.tlpPassword.Controls.Add(this.flpButtons, 0, 5);
            this.tlpPassword.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tlpPassword.Name = "tlpPassword";
            this.tlpPassword.Padding = new System.Windows.Forms.Padding(9);
            this.tlpPassword.RowCount = 6;
            this.tlpPassword.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.tlpPassword.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpPassword.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpPassword.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpPassword.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpPassword.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpPassword.Size = new System.Drawing.Size(424, 170);
            this.tlpPassword.TabIndex = 0;
            // lblPrompt
            this.lblPrompt.AutoEllipsis = true;
            this.lblPrompt.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.tlpPassword.SetColumnSpan(this.lblPrompt, 2);
            this.lblPrompt.Name = "lblPrompt";
            this.lblPrompt.Size = new System.Drawing.Size(406, 26);
            this.lblPrompt.TabIndex = 0;
            // lblServerCaption
            this.lblServerCaption.AutoSize = true;
            this.lblServerCaption.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblServerCaption.Name = "lblServerCaption";
            this.lblServerCaption.TabIndex = 1;
            this.lblServerCaption.Text = "Server:";
            // lblServer
            this.lblServer.AutoEllipsis = true;
            this.lblServer.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.lblServer.Name = "lblServer";
            this.lblServer.Size = new System.Drawing.Size(300, 20);
            this.lblServer.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblServer.TabIndex = 2;
            // lblUserCaption — caption from AuthModeUi.userLabel
            this.lblUserCaption.AutoSize = true;
            this.lblUserCaption.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblUserCaption.Name = "lblUserCaption";
            this.lblUserCaption.TabIndex = 3;
            // lblUserName
            this.lblUserName.AutoEllipsis = true;
            this.lblUserName.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.lblUserName.Name = "lblUserName";
            this.lblUserName.Size = new System.Drawing.Size(300, 20);
            this.lblUserName.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblUserName.TabIndex = 4;
            // lblPasswordCaption — caption from AuthModeUi.passwordLabel
            this.lblPasswordCaption.AutoSize = true;
            this.lblPasswordCaption.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblPasswordCaption.Name = "lblPasswordCaption";
            this.lblPasswordCaption.TabIndex = 5;
            // tbPassword
            this.tbPassword.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.tbPassword.Name = "tbPassword";
            this.tbPassword.Size = new System.Drawing.Size(300, 20);
            this.tbPassword.TabIndex = 6;
            this.tbPassword.UseSystemPasswordChar = true;
            // flpButtons
            this.flpButtons.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flpButtons.AutoSize = true;
            this.flpButtons.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpPassword.SetColumnSpan(this.flpButtons, 2);
            this.flpButtons.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.flpButtons.Name = "flpButtons";
            this.flpButtons.TabIndex = 7;
            this.flpButtons.WrapContents = false;
            this.flpButtons.Controls.Add(this.btnCancel);
            this.flpButtons.Controls.Add(this.btnOK);
            // btnOK
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 29);
            this.btnOK.TabIndex = 8;
            this.btnOK.Text = "&OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // btnCancel
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 29);
            this.btnCancel.TabIndex = 9;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // frmTierMapPassword
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(424, 170);
            this.Controls.Add(this.tlpPassword);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmTierMapPassword";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Password Required";
            this.Load += new System.EventHandler(this.frmTierMapPassword_Load);
            this.tlpPassword.ResumeLayout(false);
            this.tlpPassword.PerformLayout();
            this.flpButtons.ResumeLayout(false);
            this.flpButtons.PerformLayout();
            this.ResumeLayout(false);
        }
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TableLayoutPanel tlpPassword;
        private System.Windows.Forms.Label lblPrompt;
        private System.Windows.Forms.Label lblServerCaption;
        private System.Windows.Forms.Label lblServer;
        private System.Windows.Forms.Label lblUserCaption;
        private System.Windows.Forms.Label lblUserName;
        private System.Windows.Forms.Label lblPasswordCaption;
        private System.Windows.Forms.TextBox tbPassword;
        private System.Windows.Forms.FlowLayoutPanel flpButtons;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnOK;
    }
}
