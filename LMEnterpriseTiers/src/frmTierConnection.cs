/*
 * Edits one ConnectionTier in a dialog. Load copies the tier's connection fields into a
 * ConnectionEditor, and OK copies the editor's values back onto the same tier object once a server
 * name is present. The password row is hidden. The advanced settings object goes to a property
 * grid that changes it directly, so edits made there stay on that object even when the dialog is
 * cancelled.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LMEnterpriseTiers {
    /// <summary>
    /// A tier's connection: the shared connection controls (without a password, which tiers never
    /// store) and the advanced settings, which the property grid edits in place.
    /// </summary>
    internal class frmTierConnection : Form {
        private readonly ConnectionTier tier;

        public frmTierConnection(ConnectionTier tier, AdvancedConnectionSettings advanced) {
            if (tier == null) { throw new ArgumentNullException("tier"); }
            this.tier = tier;
            InitializeComponent();
            pgAdvanced.SelectedObject = advanced;
            // Without the embedded icon resource the form keeps its default icon.
            using (System.IO.Stream s = typeof(frmTierConnection).Assembly.GetManifestResourceStream("LMEnterpriseTiers.LMEnterpriseTiers.ico")) {
                if (s != null) { Icon = new Icon(s); }
            }
            FormPlacement.track(this);
        }

        private void frmTierConnection_Load(object sender, EventArgs e) {
            // Taken at Load, so the window cannot be made smaller than the size it opens at.
            MinimumSize = Size;
            editor.show(new TierMapSettings {
                Server = tier.ServerName,
                Database = tier.InitialCatalog,
                AuthMode = tier.AuthMode,
                UserName = tier.UserName,
                Encrypt = tier.Encrypt,
                TrustServerCertificate = tier.TrustServerCertificate
            });
        }

        /// <summary>Form OK copies the connection fields back onto the tier.</summary>
        private void btnOK_Click(object sender, EventArgs e) {
            TierMapSettings settings = editor.read();
            // read trims, so a server of only spaces is caught here. Setting DialogResult to None
            // stops the close that btnOK's own DialogResult would cause, and the tier is left
            // untouched.
            if (settings.Server == "") {
                lblStatus.ForeColor = Color.Firebrick; lblStatus.Text = "Enter the server."; DialogResult = DialogResult.None; return;
            }
            tier.ServerName = settings.Server;
            tier.InitialCatalog = settings.Database;
            tier.AuthMode = settings.AuthMode;
            tier.UserName = settings.UserName;
            tier.Encrypt = settings.Encrypt;
            tier.TrustServerCertificate = settings.TrustServerCertificate;
        }

        protected override void Dispose(bool disposing) {
            if (disposing && components != null) { components.Dispose(); }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.tlpConnection = new System.Windows.Forms.TableLayoutPanel();
            this.editor = new LMEnterpriseTiers.ConnectionEditor();
            this.pgAdvanced = new System.Windows.Forms.PropertyGrid();
            this.lblStatus = new System.Windows.Forms.Label();
            this.flpButtons = new System.Windows.Forms.FlowLayoutPanel();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnOK = new System.Windows.Forms.Button();
            this.tlpConnection.SuspendLayout();
            this.flpButtons.SuspendLayout();
            this.SuspendLayout();
            // tlpConnection
            this.tlpConnection.ColumnCount = 1;
            this.tlpConnection.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpConnection.Controls.Add(this.editor, 0, 0);
            this.tlpConnection.Controls.Add(this.pgAdvanced, 0, 1);
            this.tlpConnection.Controls.Add(this.lblStatus, 0, 2);
            this.tlpConnection.Controls.Add(this.flpButtons, 0, 3);
            this.tlpConnection.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tlpConnection.Name = "tlpConnection";
            this.tlpConnection.Padding = new System.Windows.Forms.Padding(9);
            this.tlpConnection.RowCount = 4;
            this.tlpConnection.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 230F));
            this.tlpConnection.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpConnection.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 26F));
            this.tlpConnection.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpConnection.Size = new System.Drawing.Size(624, 560);
            this.tlpConnection.TabIndex = 0;
            // editor
            this.editor.Dock = System.Windows.Forms.DockStyle.Fill;
            this.editor.Name = "editor";
            this.editor.ShowPassword = false;
            this.editor.TabIndex = 0;
            // pgAdvanced — edits the caller's AdvancedConnectionSettings object directly
            this.pgAdvanced.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pgAdvanced.Name = "pgAdvanced";
            this.pgAdvanced.TabIndex = 1;
            // lblStatus
            this.lblStatus.AutoEllipsis = true;
            this.lblStatus.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.TabIndex = 2;
            this.lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // flpButtons
            this.flpButtons.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flpButtons.AutoSize = true;
            this.flpButtons.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpButtons.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.flpButtons.Name = "flpButtons";
            this.flpButtons.TabIndex = 3;
            this.flpButtons.WrapContents = false;
            this.flpButtons.Controls.Add(this.btnCancel);
            this.flpButtons.Controls.Add(this.btnOK);
            // btnOK
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 29);
            this.btnOK.TabIndex = 4;
            this.btnOK.Text = "&OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // btnCancel
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 29);
            this.btnCancel.TabIndex = 5;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // frmTierConnection
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(624, 560);
            this.Controls.Add(this.tlpConnection);
            this.MinimizeBox = false;
            this.Name = "frmTierConnection";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Tier Connection";
            this.Load += new System.EventHandler(this.frmTierConnection_Load);
            this.tlpConnection.ResumeLayout(false);
            this.tlpConnection.PerformLayout();
            this.flpButtons.ResumeLayout(false);
            this.flpButtons.PerformLayout();
            this.ResumeLayout(false);
        }
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TableLayoutPanel tlpConnection;
        private LMEnterpriseTiers.ConnectionEditor editor;
        private System.Windows.Forms.PropertyGrid pgAdvanced;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.FlowLayoutPanel flpButtons;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnOK;
    }
}
