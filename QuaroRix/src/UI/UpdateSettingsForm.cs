/*
 * Dialog that edits one registration's update preference: release channel, automatic checking, and
 * the interval in hours. On load it fetches the channel list and the saved preference together,
 * fills the controls, and keeps the fetched preference object in a field. Save copies the control
 * values back into that same object and sends it through UpdateManager, closing with OK only when
 * the service reports success. A failed load leaves no preference, which turns Save into a no-op.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Threading.Tasks;
using QuaroRix.Services;
using QuaroRix.Models;

namespace QuaroRix.UI
{
    public class UpdateSettingsForm : Form
    {
        private readonly Guid _registrationGuid;
        private readonly UpdateManager _manager;
        private UpdatePreference _preference;
        private List<UpdateChannel> _channels;

        private IContainer components;
        private GroupBox groupBoxChannel;
        private Label lblChannelLabel;
        private ComboBox cboChannel;
        private Label lblChannelDescription;
        private GroupBox groupBoxSchedule;
        private CheckBox chkAutoCheck;
        private Label lblIntervalLabel;
        private NumericUpDown numInterval;
        private Label lblIntervalUnit;
        private Label lblLastCheck;
        private Button btnSave;
        private Button btnCancel;

        public UpdateSettingsForm(Guid registrationGuid)
        {
            InitializeComponent();
            _registrationGuid = registrationGuid;
            // Constructing the manager locks QuaroRixConfig, so opening this dialog has that side
            // effect.
            _manager = new UpdateManager();
        }

        /// <summary>
        /// Exceptions that escape LoadSettingsAsync are shown here rather than left unhandled on
        /// the UI thread.
        /// </summary>
        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            try
            {
                await LoadSettingsAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"An unexpected error occurred:\n\n{ex.Message}",
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async Task LoadSettingsAsync()
        {
            // Disabling the whole form blocks Save and Cancel until both requests finish; the
            // finally block restores it on every path.
            Enabled = false;
            Cursor = Cursors.WaitCursor;
            try
            {
                var channelsTask = _manager.GetChannelsAsync(_registrationGuid);
                var preferenceTask = _manager.GetPreferenceAsync(_registrationGuid);

                // Both requests run at once; if either fails, this await throws into the catch
                // below, so the two awaits after it only unwrap finished results.
                await Task.WhenAll(channelsTask, preferenceTask);

                _channels = await channelsTask;
                _preference = await preferenceTask;

                cboChannel.Items.Clear();
                foreach (var c in _channels)
                {
                    cboChannel.Items.Add(c);
                    // Every channel is compared, so if two share the preference's name the later
                    // one ends up selected.
                    if (c.ChannelName == _preference.ChannelName)
                    {
                        cboChannel.SelectedItem = c;
                    }
                }

                // Fallback order is the saved channel, then the first channel flagged IsDefault,
                // then the first in the list; an empty list leaves nothing selected.
                if (cboChannel.SelectedItem == null && cboChannel.Items.Count > 0)
                {
                    foreach (UpdateChannel c in cboChannel.Items)
                    {
                        if (c.IsDefault)
                        {
                            cboChannel.SelectedItem = c;
                            break;
                        }
                    }
                    if (cboChannel.SelectedItem == null)
                    {
                        cboChannel.SelectedIndex = 0;
                    }
                }

                chkAutoCheck.Checked = _preference.AutoCheckEnabled;
                // A stored interval outside the control's 1 to 168 range makes NumericUpDown throw
                // here, which sends the load into the catch and disables Save.
                numInterval.Value = _preference.CheckIntervalHours;

                if (_preference.LastCheckAt.HasValue)
                {
                    lblLastCheck.Text = $"Last checked: {_preference.LastCheckAt.Value.LocalDateTime:g}";
                }
                else
                {
                    lblLastCheck.Text = "Last checked: Never";
                }

                // Called explicitly because setting Checked above raises CheckedChanged only when
                // the value actually changes.
                UpdateIntervalEnabled();
            }
            catch (Exception ex)
            {
                // A preference that failed to load part-way is dropped, so Save cannot write the
                // form's defaults over it.
                _preference = null;
                MessageBox.Show($"Failed to load settings: {ex.Message}", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Enabled = true;
                Cursor = Cursors.Default;
            }
        }

        private void chkAutoCheck_CheckedChanged(object sender, EventArgs e)
        {
            UpdateIntervalEnabled();
        }

        private void UpdateIntervalEnabled()
        {
            numInterval.Enabled = chkAutoCheck.Checked;
            lblIntervalUnit.Enabled = chkAutoCheck.Checked;
        }

        private async void btnSave_Click(object sender, EventArgs e)
        {
            // A null preference means loading failed or has not finished, so there is nothing to
            // save.
            if (_preference == null) return;

            Enabled = false;
            Cursor = Cursors.WaitCursor;
            try
            {
                // With nothing selected, the preference keeps the channel it was loaded with.
                if (cboChannel.SelectedItem is UpdateChannel selectedChannel)
                {
                    _preference.UpdateChannelId = selectedChannel.UpdateChannelId;
                    _preference.ChannelName = selectedChannel.ChannelName;
                }

                _preference.AutoCheckEnabled = chkAutoCheck.Checked;
                _preference.CheckIntervalHours = (int)numInterval.Value;

                // On false the dialog stays open with the edits already written into _preference,
                // so a retry resends them.
                bool success = await _manager.SavePreferenceAsync(_preference);
                if (success)
                {
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    MessageBox.Show("Failed to save settings. Please try again.",
                        "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to save settings: {ex.Message}", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Enabled = true;
                Cursor = Cursors.Default;
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void cboChannel_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Also fires when LoadSettingsAsync sets SelectedItem; with no selection the
            // placeholder text stays.
            if (cboChannel.SelectedItem is UpdateChannel selectedChannel
                && !string.IsNullOrEmpty(selectedChannel.Description))
            {
                lblChannelDescription.Text = selectedChannel.Description;
            }
            else
            {
                lblChannelDescription.Text = "";
            }
        }

        /// <summary>
        /// Returns the same instance the form edits, or null after a failed load.
        /// </summary>
        public UpdatePreference GetPreference()
        {
            return _preference;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Interval defaults to 24 within 1 to 168; Enter triggers Save through AcceptButton and
        /// Escape triggers Cancel through CancelButton.
        /// </summary>
        private void InitializeComponent()
        {
            lblChannelLabel = new Label();
            cboChannel = new ComboBox();
            lblChannelDescription = new Label();
            chkAutoCheck = new CheckBox();
            lblIntervalLabel = new Label();
            numInterval = new NumericUpDown();
            lblIntervalUnit = new Label();
            lblLastCheck = new Label();
            btnSave = new Button();
            btnCancel = new Button();
            groupBoxChannel = new GroupBox();
            groupBoxSchedule = new GroupBox();
            ((ISupportInitialize)numInterval).BeginInit();
            groupBoxChannel.SuspendLayout();
            groupBoxSchedule.SuspendLayout();
            SuspendLayout();

            // groupBoxChannel
            groupBoxChannel.Controls.Add(lblChannelLabel);
            groupBoxChannel.Controls.Add(cboChannel);
            groupBoxChannel.Controls.Add(lblChannelDescription);
            groupBoxChannel.Font = new Font("Segoe UI", 9F);
            groupBoxChannel.Location = new Point(12, 12);
            groupBoxChannel.Name = "groupBoxChannel";
            groupBoxChannel.Size = new Size(360, 100);
            groupBoxChannel.TabIndex = 0;
            groupBoxChannel.TabStop = false;
            groupBoxChannel.Text = "Update Channel";

            // lblChannelLabel
            lblChannelLabel.AutoSize = true;
            lblChannelLabel.Location = new Point(15, 28);
            lblChannelLabel.Name = "lblChannelLabel";
            lblChannelLabel.Size = new Size(53, 15);
            lblChannelLabel.TabIndex = 0;
            lblChannelLabel.Text = "Channel:";

            // cboChannel
            cboChannel.DropDownStyle = ComboBoxStyle.DropDownList;
            cboChannel.FormattingEnabled = true;
            cboChannel.Location = new Point(74, 25);
            cboChannel.Name = "cboChannel";
            cboChannel.Size = new Size(150, 23);
            cboChannel.TabIndex = 1;
            cboChannel.SelectedIndexChanged += cboChannel_SelectedIndexChanged;

            // lblChannelDescription
            lblChannelDescription.ForeColor = Color.Gray;
            lblChannelDescription.Location = new Point(15, 55);
            lblChannelDescription.Name = "lblChannelDescription";
            lblChannelDescription.Size = new Size(330, 35);
            lblChannelDescription.TabIndex = 2;
            lblChannelDescription.Text = "Channel description";

            // groupBoxSchedule
            groupBoxSchedule.Controls.Add(chkAutoCheck);
            groupBoxSchedule.Controls.Add(lblIntervalLabel);
            groupBoxSchedule.Controls.Add(numInterval);
            groupBoxSchedule.Controls.Add(lblIntervalUnit);
            groupBoxSchedule.Controls.Add(lblLastCheck);
            groupBoxSchedule.Font = new Font("Segoe UI", 9F);
            groupBoxSchedule.Location = new Point(12, 118);
            groupBoxSchedule.Name = "groupBoxSchedule";
            groupBoxSchedule.Size = new Size(360, 110);
            groupBoxSchedule.TabIndex = 1;
            groupBoxSchedule.TabStop = false;
            groupBoxSchedule.Text = "Automatic Updates";

            // chkAutoCheck
            chkAutoCheck.AutoSize = true;
            chkAutoCheck.Location = new Point(15, 28);
            chkAutoCheck.Name = "chkAutoCheck";
            chkAutoCheck.Size = new Size(189, 19);
            chkAutoCheck.TabIndex = 0;
            chkAutoCheck.Text = "Automatically check for updates";
            chkAutoCheck.UseVisualStyleBackColor = true;
            chkAutoCheck.CheckedChanged += chkAutoCheck_CheckedChanged;

            // lblIntervalLabel
            lblIntervalLabel.AutoSize = true;
            lblIntervalLabel.Location = new Point(15, 55);
            lblIntervalLabel.Name = "lblIntervalLabel";
            lblIntervalLabel.Size = new Size(83, 15);
            lblIntervalLabel.TabIndex = 1;
            lblIntervalLabel.Text = "Check interval:";

            // numInterval
            numInterval.Location = new Point(104, 53);
            numInterval.Maximum = 168;
            numInterval.Minimum = 1;
            numInterval.Name = "numInterval";
            numInterval.Size = new Size(60, 23);
            numInterval.TabIndex = 2;
            numInterval.Value = 24;

            // lblIntervalUnit
            lblIntervalUnit.AutoSize = true;
            lblIntervalUnit.Location = new Point(170, 55);
            lblIntervalUnit.Name = "lblIntervalUnit";
            lblIntervalUnit.Size = new Size(36, 15);
            lblIntervalUnit.TabIndex = 3;
            lblIntervalUnit.Text = "hours";

            // lblLastCheck
            lblLastCheck.ForeColor = Color.Gray;
            lblLastCheck.Location = new Point(15, 85);
            lblLastCheck.Name = "lblLastCheck";
            lblLastCheck.Size = new Size(330, 15);
            lblLastCheck.TabIndex = 4;
            lblLastCheck.Text = "Last checked: Never";

            // btnSave
            btnSave.Font = new Font("Segoe UI", 9F);
            btnSave.Location = new Point(216, 240);
            btnSave.Name = "btnSave";
            btnSave.Size = new Size(75, 28);
            btnSave.TabIndex = 2;
            btnSave.Text = "Save";
            btnSave.UseVisualStyleBackColor = true;
            btnSave.Click += btnSave_Click;

            // btnCancel
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Font = new Font("Segoe UI", 9F);
            btnCancel.Location = new Point(297, 240);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new Size(75, 28);
            btnCancel.TabIndex = 3;
            btnCancel.Text = "Cancel";
            btnCancel.UseVisualStyleBackColor = true;
            btnCancel.Click += btnCancel_Click;

            // UpdateSettingsForm
            AcceptButton = btnSave;
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.White;
            CancelButton = btnCancel;
            ClientSize = new Size(384, 281);
            Controls.Add(btnCancel);
            Controls.Add(btnSave);
            Controls.Add(groupBoxSchedule);
            Controls.Add(groupBoxChannel);
            Font = new Font("Segoe UI", 9F);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "UpdateSettingsForm";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Update Settings";

            ((ISupportInitialize)numInterval).EndInit();
            groupBoxChannel.ResumeLayout(false);
            groupBoxChannel.PerformLayout();
            groupBoxSchedule.ResumeLayout(false);
            groupBoxSchedule.PerformLayout();
            ResumeLayout(false);
        }
    }
}
