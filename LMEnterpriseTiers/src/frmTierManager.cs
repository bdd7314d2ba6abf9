/*
 * Shows the tiers a TierMap loads in a list and adds, edits or deletes them, writing each change
 * through the map and then reloading the list. Add and Edit share editAsync, which runs the
 * connection dialog, builds the stored connection string from the edited fields and the advanced
 * settings, runs the properties dialog, and only then saves. TiersChanged records that at least
 * one save or delete succeeded. Failures from the store do not propagate; they show as the first
 * line of the exception message in the status label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;

namespace LMEnterpriseTiers {
    /// <summary>Adds, edits and deletes the tiers stored in the tier mapping database.</summary>
    internal class frmTierManager : Form {
        /// <summary>
        /// Store for every load, save and delete; the constructor rejects null.
        /// </summary>
        private readonly TierMap map;

        /// <summary>True once any tier has been saved or deleted.</summary>
        public bool TiersChanged { get; private set; }

        public frmTierManager(TierMap map) {
            if (map == null) { throw new ArgumentNullException("map"); }
            this.map = map;
            InitializeComponent();
            // The icon comes from an embedded resource; if the resource is missing, the form keeps
            // its default icon.
            using (System.IO.Stream s = typeof(frmTierManager).Assembly.GetManifestResourceStream("LMEnterpriseTiers.LMEnterpriseTiers.ico")) {
                if (s != null) { Icon = new Icon(s); }
            }
            FormPlacement.track(this);
            ColumnLayout.track(this, lvTiers);
        }

        private async void frmTierManager_Load(object sender, EventArgs e) {
            // The size at load, after the designer layout, becomes the smallest size the user can
            // shrink the window to.
            MinimumSize = Size;
            await loadAsync();
        }

        private void setStatus(string text, Color color) {
            lblStatus.ForeColor = color;
            lblStatus.Text = text;
        }

        private async Task loadAsync() {
            try {
                List<ConnectionTier> tiers = await map.loadAsync();
                // Repainting is suspended while the list is rebuilt; the finally block resumes it
                // even if adding an item throws.
                lvTiers.BeginUpdate();
                try {
                    lvTiers.Items.Clear();
                    foreach (ConnectionTier tier in tiers) {
                        // Tag carries the ConnectionTier so selectedTier can recover it; the
                        // sub-items follow the column order Server, Database, Authentication.
                        lvTiers.Items.Add(new ListViewItem(tier.TierLabel) {
                            Tag = tier,
                            SubItems = { tier.ServerName, tier.InitialCatalog, AuthModeUi.displayName(tier.AuthMode) }
                        });
                    }
                }
                finally {
                    lvTiers.EndUpdate();
                }
                setStatus(string.Format("{0} tier(s).", tiers.Count), SystemColors.ControlText);
            }
            catch (Exception ex) {
                // The status label is a single line, so only the first line is kept and Trim drops
                // the trailing carriage return: a message "A\r\nB" shows as "A".
                setStatus(ex.Message.Split('\n')[0].Trim(), Color.Firebrick);
            }
            // This runs on success and on failure alike; after Items.Clear nothing is selected, so
            // Edit and Delete are disabled until the user selects again.
            updateButtons();
        }

        private ConnectionTier selectedTier() {
            // The result is null when nothing is selected or the Tag is not a ConnectionTier;
            // MultiSelect is off, so at most one item is selected.
            return lvTiers.SelectedItems.Count > 0 ? lvTiers.SelectedItems[0].Tag as ConnectionTier : null;
        }

        private void updateButtons() {
            btnEdit.Enabled = btnDelete.Enabled = selectedTier() != null;
        }

        /// <summary>The connect timeout a tier gets when its advanced settings leave it at 0 (automatic).</summary>
        private static int automaticConnectTimeout(AuthMode mode) {
            // The value is in seconds: 30 for WindowsAuth and 90 for every other mode.
            return mode == AuthMode.WindowsAuth ? 30 : 90;
        }

        /// <summary>
        /// Runs the connection dialog, composes the tier's stored connection string, runs the
        /// properties dialog and saves; a Cancel in either dialog leaves the store untouched.
        /// </summary>
        private async Task editAsync(ConnectionTier tier, AdvancedConnectionSettings advanced) {
            using (frmTierConnection dialog = new frmTierConnection(tier, advanced)) {
                // Cancelling the connection dialog returns before any field of the stored tier
                // data is written.
                if (dialog.ShowDialog(this) != DialogResult.OK) { return; }
            }
            try {
                // Composed from the flat fields just edited, not from the previously stored string.
                ConnectionTier connectionTier = tier.Clone();
                connectionTier.ConnectionString = "";
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(TierMap.buildTierConnectionString(connectionTier, null));
                advanced.applyTo(builder);
                // A value of 0 becomes the mode's automatic value, so a WindowsAuth tier gets 30
                // and any other mode gets 90, while an explicit 45 stays 45. Writing the automatic
                // value into the string is what lets btnEdit_Click tell it apart from an explicit
                // choice later.
                builder.ConnectTimeout = advanced.ConnectTimeout != 0 ? advanced.ConnectTimeout : automaticConnectTimeout(tier.AuthMode);
                // Only the result of TierMap.stripSecrets is kept on the tier.
                tier.ConnectionString = TierMap.stripSecrets(builder.ConnectionString);
                // These advanced settings become the ones the next Add starts from, and they are
                // saved before the properties dialog, so they persist even if that dialog is
                // cancelled.
                AdvancedSettingsStore.save(advanced);
                using (frmTierProperties dialog = new frmTierProperties(tier)) {
                    if (dialog.ShowDialog(this) != DialogResult.OK) { return; }
                }
                await map.saveAsync(tier);
                TiersChanged = true;
            }
            catch (Exception ex) {
                setStatus(ex.Message.Split('\n')[0].Trim(), Color.Firebrick);
                // Returning here skips loadAsync, which would otherwise replace the error with the
                // tier count; TiersChanged stays as it was.
                return;
            }
            await loadAsync();
        }

        private async void btnAdd_Click(object sender, EventArgs e) {
            // A new tier starts blank, with the last saved advanced settings.
            await editAsync(new ConnectionTier(), AdvancedSettingsStore.load());
        }

        private async void btnEdit_Click(object sender, EventArgs e) {
            ConnectionTier selected = selectedTier();
            if (selected == null) { return; }
            // The edit works on a clone, so a cancelled or failed edit leaves the listed item's
            // tier untouched.
            ConnectionTier tier = selected.Clone();
            SqlConnectionStringBuilder stored = new SqlConnectionStringBuilder(tier.ConnectionString);
            AdvancedConnectionSettings advanced = AdvancedConnectionSettings.fromBuilder(stored);
            // fromBuilder never takes ConnectTimeout; a stored value other than the automatic one
            // was chosen explicitly.
            if (stored.ConnectTimeout != automaticConnectTimeout(tier.AuthMode)) { advanced.ConnectTimeout = stored.ConnectTimeout; }
            // For example, a non-Windows tier stored with a timeout of 60 comes back as an
            // explicit 60, while one stored with 90 is treated as automatic.
            await editAsync(tier, advanced);
        }

        private async void btnDelete_Click(object sender, EventArgs e) {
            ConnectionTier tier = selectedTier();
            if (tier == null) { return; }
            // Any answer other than Yes aborts the delete.
            if (MessageBox.Show(this, string.Format("Delete tier '{0}'?", tier.TierLabel), Text,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { return; }
            try {
                await map.deleteAsync(tier.ConnectionTierId);
                TiersChanged = true;
            }
            catch (Exception ex) {
                setStatus(ex.Message.Split('\n')[0].Trim(), Color.Firebrick);
                // As in editAsync, the list is reloaded only on success, so the error stays
                // visible.
                return;
            }
            await loadAsync();
        }

        private void lvTiers_SelectedIndexChanged(object sender, EventArgs e) {
            updateButtons();
        }

        private void lvTiers_ItemActivate(object sender, EventArgs e) {
            // Activating an item, by double-click or Enter, reuses the Edit handler; that handler
            // ignores its arguments.
            btnEdit_Click(sender, e);
        }

        protected override void Dispose(bool disposing) {
            if (disposing && components != null) { components.Dispose(); }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The layout is a single-column table: the list fills the stretching row, the status label
        /// sits in a fixed 26-pixel row, and the buttons sit in an auto-sized row. Edit and Delete
        /// start disabled. Close returns Cancel and is the CancelButton, so Esc also closes the
        /// form.
        /// </summary>
        private void InitializeComponent() {
            this.tlpManager = new System.Windows.Forms.TableLayoutPanel();
            this.lvTiers = new System.Windows.Forms.ListView();
            this.colTierLabel = new System.Windows.Forms.ColumnHeader();
            this.colTierServer = new System.Windows.Forms.ColumnHeader();
            this.colTierCatalog = new System.Windows.Forms.ColumnHeader();
            this.colTierAuth = new System.Windows.Forms.ColumnHeader();
            this.lblStatus = new System.Windows.Forms.Label();
            this.flpButtons = new System.Windows.Forms.FlowLayoutPanel();
            this.btnAdd = new System.Windows.Forms.Button();
            this.btnEdit = new System.Windows.Forms.Button();
            this.btnDelete = new System.Windows.Forms.Button();
            this.btnClose = new System.Windows.Forms.Button();
            this.tlpManager.SuspendLayout();
            this.flpButtons.SuspendLayout();
            this.SuspendLayout();
            // tlpManager
            this.tlpManager.ColumnCount = 1;
            this.tlpManager.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpManager.Controls.Add(this.lvTiers, 0, 0);
            this.tlpManager.Controls.Add(this.lblStatus, 0, 1);
            this.tlpManager.Controls.Add(this.flpButtons, 0, 2);
            this.tlpManager.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tlpManager.Name = "tlpManager";
            this.tlpManager.Padding = new System.Windows.Forms.Padding(9);
            this.tlpManager.RowCount = 3;
            this.tlpManager.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpManager.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 26F));
            this.tlpManager.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpManager.Size = new System.Drawing.Size(584, 361);
            this.tlpManager.TabIndex = 0;
            // lvTiers
            this.lvTiers.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] { this.colTierLabel, this.colTierServer, this.colTierCatalog, this.colTierAuth });
            this.lvTiers.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lvTiers.FullRowSelect = true;
            this.lvTiers.HideSelection = false;
            this.lvTiers.MultiSelect = false;
            this.lvTiers.Name = "lvTiers";
            this.lvTiers.TabIndex = 0;
            this.lvTiers.UseCompatibleStateImageBehavior = false;
            this.lvTiers.View = System.Windows.Forms.View.Details;
            this.lvTiers.SelectedIndexChanged += new System.EventHandler(this.lvTiers_SelectedIndexChanged);
            this.lvTiers.ItemActivate += new System.EventHandler(this.lvTiers_ItemActivate);
            // colTierLabel
            this.colTierLabel.Text = "Label";
            this.colTierLabel.Width = 140;
            // colTierServer
            this.colTierServer.Text = "Server";
            this.colTierServer.Width = 140;
            // colTierCatalog
            this.colTierCatalog.Text = "Database";
            this.colTierCatalog.Width = 90;
            // colTierAuth
            this.colTierAuth.Text = "Authentication";
            this.colTierAuth.Width = 150;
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
            this.flpButtons.Name = "flpButtons";
            this.flpButtons.TabIndex = 2;
            this.flpButtons.WrapContents = false;
            this.flpButtons.Controls.Add(this.btnAdd);
            this.flpButtons.Controls.Add(this.btnEdit);
            this.flpButtons.Controls.Add(this.btnDelete);
            this.flpButtons.Controls.Add(this.btnClose);
            // btnAdd
            this.btnAdd.Name = "btnAdd";
            this.btnAdd.Size = new System.Drawing.Size(90, 27);
            this.btnAdd.TabIndex = 3;
            this.btnAdd.Text = "&Add...";
            this.btnAdd.UseVisualStyleBackColor = true;
            this.btnAdd.Click += new System.EventHandler(this.btnAdd_Click);
            // btnEdit — enabled by updateButtons while a tier is selected
            this.btnEdit.Enabled = false;
            this.btnEdit.Name = "btnEdit";
            this.btnEdit.Size = new System.Drawing.Size(90, 27);
            this.btnEdit.TabIndex = 4;
            this.btnEdit.Text = "&Edit...";
            this.btnEdit.UseVisualStyleBackColor = true;
            this.btnEdit.Click += new System.EventHandler(this.btnEdit_Click);
            // btnDelete — enabled by updateButtons while a tier is selected
            this.btnDelete.Enabled = false;
            this.btnDelete.Name = "btnDelete";
            this.btnDelete.Size = new System.Drawing.Size(90, 27);
            this.btnDelete.TabIndex = 5;
            this.btnDelete.Text = "&Delete";
            this.btnDelete.UseVisualStyleBackColor = true;
            this.btnDelete.Click += new System.EventHandler(this.btnDelete_Click);
            // btnClose
            this.btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(90, 27);
            this.btnClose.TabIndex = 6;
            this.btnClose.Text = "&Close";
            this.btnClose.UseVisualStyleBackColor = true;
            // frmTierManager
            this.CancelButton = this.btnClose;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(584, 361);
            this.Controls.Add(this.tlpManager);
            this.MinimizeBox = false;
            this.Name = "frmTierManager";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Manage Tiers";
            this.Load += new System.EventHandler(this.frmTierManager_Load);
            this.tlpManager.ResumeLayout(false);
            this.tlpManager.PerformLayout();
            this.flpButtons.ResumeLayout(false);
            this.flpButtons.PerformLayout();
            this.ResumeLayout(false);
        }
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TableLayoutPanel tlpManager;
        private System.Windows.Forms.ListView lvTiers;
        private System.Windows.Forms.ColumnHeader colTierLabel;
        private System.Windows.Forms.ColumnHeader colTierServer;
        private System.Windows.Forms.ColumnHeader colTierCatalog;
        private System.Windows.Forms.ColumnHeader colTierAuth;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.FlowLayoutPanel flpButtons;
        private System.Windows.Forms.Button btnAdd;
        private System.Windows.Forms.Button btnEdit;
        private System.Windows.Forms.Button btnDelete;
        private System.Windows.Forms.Button btnClose;
    }
}
