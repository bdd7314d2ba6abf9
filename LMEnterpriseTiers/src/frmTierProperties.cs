/*
 * Dialog that edits a ConnectionTier's label and description in place. The constructor stores the
 * tier, builds the controls, applies an embedded icon if present and registers the form with
 * FormPlacement. Load fills the fields, and OK writes the trimmed values back onto that same
 * object; Cancel has no handler, so the tier is left unchanged.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LMEnterpriseTiers {
    internal class frmTierProperties : Form {
        private readonly ConnectionTier tier;

        public frmTierProperties(ConnectionTier tier) {
            if (tier == null) { throw new ArgumentNullException("tier"); }
            this.tier = tier;
            InitializeComponent();
            // The icon is optional: a missing resource yields a null stream and the default icon
            // stays.
            using (System.IO.Stream s = typeof(frmTierProperties).Assembly.GetManifestResourceStream("LMEnterpriseTiers.LMEnterpriseTiers.ico")) {
                if (s != null) { Icon = new Icon(s); }
            }
            FormPlacement.track(this);
        }

        private void frmTierProperties_Load(object sender, EventArgs e) {
            // The designed size becomes the floor, so the window can grow but never shrinks below
            // its layout.
            MinimumSize = Size;
            // An id of zero marks a tier not yet saved, which picks the "Add Tier" title.
            this.Text = tier.ConnectionTierId == 0 ? "Add Tier" : "Edit Tier";
            lblProfile.Text = string.Format("Connection:  {0}, {1}  ({2})", tier.ServerName, tier.InitialCatalog, AuthModeUi.displayName(tier.AuthMode));
            tbTierLabel.Text = tier.TierLabel;
            tbDescription.Text = tier.Description;
        }

        /// <summary>Form OK copies edited text back onto the tier.</summary>
        private void btnOK_Click(object sender, EventArgs e) {
            if (tbTierLabel.Text.Trim() == "") {
                // Setting DialogResult to None stops the close that btnOK's OK result would
                // trigger, so the dialog stays open with the message; a whitespace-only label
                // fails this check.
                lblStatus.ForeColor = Color.Firebrick; lblStatus.Text = "Tier label is required."; DialogResult = DialogResult.None; return;
            }
            tier.TierLabel = tbTierLabel.Text.Trim();
            tier.Description = tbDescription.Text.Trim();
        }

        protected override void Dispose(bool disposing) {
            if (disposing && components != null) { components.Dispose(); }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.tlpTierProperties = new System.Windows.Forms.TableLayoutPanel();
            this.lblProfile = new System.Windows.Forms.Label();
            this.lblTierLabel = new System.Windows.Forms.Label();
            this.tbTierLabel = new System.Windows.Forms.TextBox();
            this.lblDescription = new System.Windows.Forms.Label();
            this.tbDescription = new System.Windows.Forms.TextBox();
            this.lblStatus = new System.Windows.Forms.Label();
            this.flpButtons = new System.Windows.Forms.FlowLayoutPanel();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnOK = new System.Windows.Forms.Button();
            this.tlpTierProperties.SuspendLayout();
            this.flpButtons.SuspendLayout();
            this.SuspendLayout();
            // tlpTierProperties
            this.tlpTierProperties.ColumnCount = 2;
            this.tlpTierProperties.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tlpTierProperties.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpTierProperties.Controls.Add(this.lblProfile, 0, 0);
            this.tlpTierProperties.Controls.Add(this.lblTierLabel, 0, 1);
            this.tlpTierProperties.Controls.Add(this.tbTierLabel, 1, 1);
            this.tlpTierProperties.Controls.Add(this.lblDescription, 0, 2);
            this.tlpTierProperties.Controls.Add(this.tbDescription, 1, 2);
            this.tlpTierProperties.Controls.Add(this.lblStatus, 0, 3);
            this.tlpTierProperties.Controls.Add(this.flpButtons, 0, 4);
            this.tlpTierProperties.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tlpTierProperties.Location = new System.Drawing.Point(0, 0);
            this.tlpTierProperties.Name = "tlpTierProperties";
            this.tlpTierProperties.Padding = new System.Windows.Forms.Padding(9);
            this.tlpTierProperties.RowCount = 5;
            this.tlpTierProperties.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpTierProperties.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpTierProperties.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpTierProperties.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpTierProperties.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpTierProperties.Size = new System.Drawing.Size(504, 190);
            this.tlpTierProperties.TabIndex = 0;
            // lblProfile
            this.lblProfile.AutoEllipsis = true;
            this.lblProfile.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.tlpTierProperties.SetColumnSpan(this.lblProfile, 2);
            this.lblProfile.Name = "lblProfile";
            this.lblProfile.Size = new System.Drawing.Size(486, 26);
            this.lblProfile.TabIndex = 0;
            // lblTierLabel
            this.lblTierLabel.AutoSize = true;
            this.lblTierLabel.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblTierLabel.Name = "lblTierLabel";
            this.lblTierLabel.Size = new System.Drawing.Size(55, 13);
            this.lblTierLabel.TabIndex = 1;
            this.lblTierLabel.Text = "Tier &label:";
            // tbTierLabel
            this.tbTierLabel.Name = "tbTierLabel";
            this.tbTierLabel.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.tbTierLabel.Size = new System.Drawing.Size(340, 20);
            this.tbTierLabel.TabIndex = 2;
            // lblDescription
            this.lblDescription.AutoSize = true;
            this.lblDescription.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblDescription.Name = "lblDescription";
            this.lblDescription.Size = new System.Drawing.Size(63, 13);
            this.lblDescription.TabIndex = 3;
            this.lblDescription.Text = "&Description:";
            // tbDescription
            this.tbDescription.Name = "tbDescription";
            this.tbDescription.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.tbDescription.Size = new System.Drawing.Size(340, 20);
            this.tbDescription.TabIndex = 4;
            // lblStatus — red validation messages
            this.lblStatus.AutoEllipsis = true;
            this.lblStatus.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right | System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom;
            this.tlpTierProperties.SetColumnSpan(this.lblStatus, 2);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(486, 40);
            this.lblStatus.TabIndex = 5;
            // flpButtons
            this.flpButtons.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flpButtons.AutoSize = true;
            this.flpButtons.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpTierProperties.SetColumnSpan(this.flpButtons, 2);
            this.flpButtons.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.flpButtons.Name = "flpButtons";
            this.flpButtons.Size = new System.Drawing.Size(486, 35);
            this.flpButtons.TabIndex = 6;
            this.flpButtons.WrapContents = false;
            this.flpButtons.Controls.Add(this.btnCancel);
            this.flpButtons.Controls.Add(this.btnOK);
            // btnOK — accept tier edits and close; validation gate blocks bad OK
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 29);
            this.btnOK.TabIndex = 7;
            this.btnOK.Text = "&OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // btnCancel — discard pending and close
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 29);
            this.btnCancel.TabIndex = 8;
            this.btnCancel.Text = "&Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // frmTierProperties
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(504, 190);
            this.Controls.Add(this.tlpTierProperties);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmTierProperties";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Tier Properties";
            this.Load += new System.EventHandler(this.frmTierProperties_Load);
            this.tlpTierProperties.ResumeLayout(false);
            this.tlpTierProperties.PerformLayout();
            this.flpButtons.ResumeLayout(false);
            this.flpButtons.PerformLayout();
            this.ResumeLayout(false);
        }
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TableLayoutPanel tlpTierProperties;
        private System.Windows.Forms.Label lblProfile;
        private System.Windows.Forms.Label lblTierLabel;
        private System.Windows.Forms.TextBox tbTierLabel;
        private System.Windows.Forms.Label lblDescription;
        private System.Windows.Forms.TextBox tbDescription;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.FlowLayoutPanel flpButtons;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnOK;
    }
}
