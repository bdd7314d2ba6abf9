/*
 * Edits where the tier mapping database lives, using a ConnectionEditor loaded from
 * TierMapSettingsStore and the session password. Create/Upgrade checks whether the database
 * exists, offers to create it, provisions its schema and reports the schema version. During that
 * run the entered password is lent to TierMapSession and afterwards restored, so only OK keeps it.
 * OK validates the settings, saves them and the connection to ConnectionMru, and stores the
 * password in the session; Cancel saves nothing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LMEnterpriseTiers {
    /// <summary>Where the tier mappings live: the mapping database's connection, plus its create / upgrade.</summary>
    internal class frmTierMapSetup : Form {
        public frmTierMapSetup() {
            InitializeComponent();
            using (System.IO.Stream s = typeof(frmTierMapSetup).Assembly.GetManifestResourceStream("LMEnterpriseTiers.LMEnterpriseTiers.ico")) {
                if (s != null) { Icon = new Icon(s); }
            }
            FormPlacement.track(this);
        }

        private void frmTierMapSetup_Load(object sender, EventArgs e) {
            MinimumSize = Size;
            // The editor is filled from the saved settings, and the password comes from the
            // current session rather than from the store.
            editor.show(TierMapSettingsStore.load());
            editor.Password = TierMapSession.Password;
        }

        private void setStatus(string text, Color color) {
            lblStatus.ForeColor = color;
            lblStatus.Text = text;
        }

        private void setBusy(bool busy) {
            btnCreate.Enabled = !busy;
            btnOK.Enabled = !busy;
            btnCancel.Enabled = !busy;
            // While busy, all three buttons are disabled, so the dialog cannot be closed or the
            // run started twice while an await is pending.
            Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
        }

        private async void btnCreate_Click(object sender, EventArgs e) {
            TierMapSettings settings = editor.read();
            // Validation fails before the session password is touched, so nothing needs restoring.
            if (!settings.IsConfigured) { setStatus("Enter the server and the database.", Color.Firebrick); return; }
            // TierMap's builders read the password from the session, so the entered one stands in
            // while this runs; only OK keeps it.
            string previousPassword = TierMapSession.Password;
            TierMapSession.Password = editor.Password;
            setBusy(true);
            setStatus(string.Format("Checking database {0} on {1}...", settings.Database, settings.Server), SystemColors.ControlText);
            try {
                if (!await TierMap.databaseExistsAsync(settings)) {
                    if (MessageBox.Show(this, string.Format("Database {0} does not exist on server {1}. Create it?", settings.Database, settings.Server),
                            Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) {
                        // Declining clears the "Checking..." status; the finally block still
                        // restores the password and the buttons.
                        setStatus("", SystemColors.ControlText);
                        return;
                    }
                    await TierMap.createDatabaseAsync(settings);
                }
                // The connection string is built after any create, and its builder reads the
                // password lent above.
                TierMap map = new TierMap(TierMap.buildConnectionString(settings));
                await map.provisionAsync();
                // Provisioning runs before the version is read, so the reported number is the
                // schema after any upgrade.
                setStatus(string.Format("Tier mapping database {0} is at schema version {1}.", settings.Database, await map.schemaVersionAsync()), Color.Green);
            }
            catch (Exception ex) {
                setStatus(ex.Message.Split('\n')[0].Trim(), Color.Firebrick);
            }
            finally {
                // The previous password is restored on success, failure and decline alike.
                TierMapSession.Password = previousPassword;
                setBusy(false);
            }
        }

        private void btnOK_Click(object sender, EventArgs e) {
            TierMapSettings settings = editor.read();
            if (!settings.IsConfigured) {
                // Setting DialogResult to None cancels the close that btnOK's OK result would
                // otherwise trigger, so the dialog stays open with the message.
                setStatus("Enter the server and the database.", Color.Firebrick); DialogResult = DialogResult.None; return;
            }
            TierMapSettingsStore.save(settings);
            // The MRU entry takes the server, auth mode, user name and encryption flags; the
            // password is not passed to it.
            ConnectionMru.save(settings.Server, settings.AuthMode, settings.UserName, settings.Encrypt, settings.TrustServerCertificate);
            // Only OK makes the entered password the session password.
            TierMapSession.Password = editor.Password;
        }

        protected override void Dispose(bool disposing) {
            if (disposing && components != null) { components.Dispose(); }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The layout is a single-column table: the editor fills the stretching row, the status
        /// label sits in a fixed 26-pixel row, and the buttons flow right to left as Cancel, OK,
        /// Create.
        /// </summary>
        private void InitializeComponent() {
            this.tlpSetup = new System.Windows.Forms.TableLayoutPanel();
            this.editor = new LMEnterpriseTiers.ConnectionEditor();
            this.lblStatus = new System.Windows.Forms.Label();
            this.flpButtons = new System.Windows.Forms.FlowLayoutPanel();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCreate = new System.Windows.Forms.Button();
            this.tlpSetup.SuspendLayout();
            this.flpButtons.SuspendLayout();
            this.SuspendLayout();
            // tlpSetup
            this.tlpSetup.ColumnCount = 1;
            this.tlpSetup.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpSetup.Controls.Add(this.editor, 0, 0);
            this.tlpSetup.Controls.Add(this.lblStatus, 0, 1);
            this.tlpSetup.Controls.Add(this.flpButtons, 0, 2);
            this.tlpSetup.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tlpSetup.Name = "tlpSetup";
            this.tlpSetup.Padding = new System.Windows.Forms.Padding(9);
            this.tlpSetup.RowCount = 3;
            this.tlpSetup.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpSetup.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 26F));
            this.tlpSetup.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpSetup.Size = new System.Drawing.Size(624, 320);
            this.tlpSetup.TabIndex = 0;
            // editor
            this.editor.Dock = System.Windows.Forms.DockStyle.Fill;
            this.editor.Name = "editor";
            this.editor.ShowPassword = true;
            this.editor.TabIndex = 0;
            // lblStatus
            this.lblStatus.AutoEllipsis = true;
            this.lblStatus.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.TabIndex = 1;
            this.lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // flpButtons
            this.flpButtons.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flpButtons.AutoSize = true;
            this.flpButtons.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpButtons.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.flpButtons.Name = "flpButtons";
            this.flpButtons.TabIndex = 2;
            this.flpButtons.WrapContents = false;
            this.flpButtons.Controls.Add(this.btnCancel);
            this.flpButtons.Controls.Add(this.btnOK);
            this.flpButtons.Controls.Add(this.btnCreate);
            // btnCreate — creates the database if missing, then provisions / upgrades its schema
            this.btnCreate.Name = "btnCreate";
            this.btnCreate.Size = new System.Drawing.Size(160, 29);
            this.btnCreate.TabIndex = 3;
            this.btnCreate.Text = "Create / Upgrade &Database";
            this.btnCreate.UseVisualStyleBackColor = true;
            this.btnCreate.Click += new System.EventHandler(this.btnCreate_Click);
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
            // frmTierMapSetup
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(624, 320);
            this.Controls.Add(this.tlpSetup);
            this.MinimizeBox = false;
            this.Name = "frmTierMapSetup";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Tier Mapping Database";
            this.Load += new System.EventHandler(this.frmTierMapSetup_Load);
            this.tlpSetup.ResumeLayout(false);
            this.tlpSetup.PerformLayout();
            this.flpButtons.ResumeLayout(false);
            this.flpButtons.PerformLayout();
            this.ResumeLayout(false);
        }
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TableLayoutPanel tlpSetup;
        private LMEnterpriseTiers.ConnectionEditor editor;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.FlowLayoutPanel flpButtons;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCreate;
    }
}
