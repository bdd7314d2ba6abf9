/*
 * Shows the details of an available update and drives its download and install through one main
 * button whose role depends on form state. Two fields select that role: `_downloading` makes the
 * button cancel, and a stored `_downloadedFilePath` makes it install; otherwise it starts a
 * download. `UpdateDownloader` fetches the file, `UpdateInstaller` runs it, and `UpdateManager`
 * records each stage under the registration GUID, release id and current version. For a mandatory
 * update, Later and the close box are disabled, and `OnFormClosing` refuses user closes until a
 * download is running or has finished.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using QuaroRix.Models;
using QuaroRix.Services;

namespace QuaroRix.UI
{
    /// <summary>
    /// Branded form for displaying update availability and managing the download/install lifecycle.
    /// </summary>
    public class UpdateAvailableForm : Form
    {
        private readonly UpdateInfo _updateInfo;
        private readonly string _currentVersion;
        private readonly Guid _registrationGuid;
        private readonly UpdateManager _manager;
        private UpdateDownloader _downloader;
        /// <summary>
        /// Set only after a successful download and cleared when the installer rejects the file as
        /// untrusted. While it is non-empty, the main button installs instead of downloading.
        /// </summary>
        private string _downloadedFilePath;
        /// <summary>
        /// True from the start of `DownloadUpdateAsync` until its finally block. The click handler
        /// and `OnFormClosing` read it to choose cancel behaviour.
        /// </summary>
        private bool _downloading;

        // Designer controls
        private System.ComponentModel.IContainer components = null;
        private Panel panelHeader;
        private PictureBox pictureBoxIcon;
        private Label lblTitle;
        private Label lblProductName;
        private Label lblNewVersion;
        private Label lblCurrentVersion;
        private Label lblFileSize;
        private Label lblReleaseNotesLabel;
        private TextBox txtReleaseNotes;
        private ProgressBar progressBar;
        private Label lblProgress;
        private Button btnDownloadInstall;
        private Button btnRemindLater;

        public UpdateAvailableForm(UpdateInfo updateInfo, string currentVersion, Guid registrationGuid)
        {
            InitializeComponent();

            _updateInfo = updateInfo;
            _currentVersion = currentVersion;
            _registrationGuid = registrationGuid;
            _manager = new UpdateManager();

            // Must follow `InitializeComponent`, because it writes into the controls created
            // there.
            PopulateDetails();
        }

        private void PopulateDetails()
        {
            lblTitle.Text = _updateInfo.IsMandatory
                ? "A mandatory update is available"
                : "An update is available";

            lblProductName.Text = _updateInfo.ProductName;
            lblNewVersion.Text = $"Version {_updateInfo.VersionString}";
            lblCurrentVersion.Text = $"(Current: {_currentVersion})";
            // Reads the new-version label's width after its text is set, so the gap follows the
            // real text. For example, Left 12 and Width 85 put the current-version label at 105.
            lblCurrentVersion.Left = lblNewVersion.Left + lblNewVersion.Width + 4;
            lblFileSize.Text = _updateInfo.FormattedFileSize;

            if (!string.IsNullOrEmpty(_updateInfo.ReleaseNotes))
            {
                txtReleaseNotes.Text = _updateInfo.ReleaseNotes;
            }
            else
            {
                txtReleaseNotes.Text = "No release notes available.";
            }

            // Mandatory updates cannot be skipped
            if (_updateInfo.IsMandatory)
            {
                btnRemindLater.Enabled = false;
                ControlBox = false; // Remove X button
            }

            progressBar.Visible = false;
            lblProgress.Visible = false;
        }

        private async void btnDownloadInstall_Click(object sender, EventArgs e)
        {
            // If already downloading, cancel
            if (_downloading)
            {
                // This only signals cancellation. The `DownloadUpdateAsync` call still awaiting
                // handles the outcome through its own result branches.
                _downloader?.Cancel();
                return;
            }

            // If ready to install
            if (!string.IsNullOrEmpty(_downloadedFilePath))
            {
                // Reached after a successful download, or after a failed or UAC-cancelled install
                // that kept the file path.
                InstallUpdate();
                return;
            }

            await DownloadUpdateAsync();
        }

        private async Task DownloadUpdateAsync()
        {
            // The UI switches to cancel mode before anything is awaited, so a click during the
            // history call already takes the cancel path. `_downloader` may still be null then,
            // which is why that path uses a null-conditional call.
            _downloading = true;
            btnDownloadInstall.Text = "Cancel";
            btnRemindLater.Enabled = false;
            progressBar.Visible = true;
            progressBar.Value = 0;
            lblProgress.Visible = true;
            lblProgress.Text = "Starting download...";

            _downloader = new UpdateDownloader();
            // The handler marshals itself to the UI thread, since this event may be raised
            // elsewhere.
            _downloader.ProgressChanged += Downloader_ProgressChanged;

            try
            {
                // Record download start
                await _manager.RecordHistoryAsync(_registrationGuid,
                    _updateInfo.ProductReleaseId, _currentVersion, "downloading");

                var result = await _downloader.DownloadAsync(_updateInfo);

                if (result.Success)
                {
                    _downloadedFilePath = result.FilePath;
                    // Forced to 100 whatever the last reported percentage was, so the bar looks
                    // complete before the install step.
                    progressBar.Value = 100;
                    lblProgress.Text = "Download complete. Click to install.";
                    btnDownloadInstall.Text = "Install Now";

                    await _manager.RecordHistoryAsync(_registrationGuid,
                        _updateInfo.ProductReleaseId, _currentVersion, "downloaded");
                }
                else if (result.WasCancelled)
                {
                    lblProgress.Text = "Download cancelled.";
                    // `ResetDownloadUI` hides the bar but leaves this message visible.
                    ResetDownloadUI();
                }
                else if (result.HashMismatch)
                {
                    MessageBox.Show(
                        "The downloaded file failed integrity verification. Please try again.",
                        "Download Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    lblProgress.Text = "Verification failed.";
                    ResetDownloadUI();

                    // The message box is modal, so this failure is recorded only after the user
                    // dismisses it.
                    await _manager.RecordHistoryAsync(_registrationGuid,
                        _updateInfo.ProductReleaseId, _currentVersion, "failed", result.ErrorMessage);
                }
                else
                {
                    MessageBox.Show(
                        $"Download failed: {result.ErrorMessage}",
                        "Download Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    lblProgress.Text = "Download failed.";
                    ResetDownloadUI();

                    await _manager.RecordHistoryAsync(_registrationGuid,
                        _updateInfo.ProductReleaseId, _currentVersion, "failed", result.ErrorMessage);
                }
            }
            finally
            {
                // Cleared even when the download throws, so the next click starts a new download
                // rather than trying to cancel. The field keeps the disposed instance until the
                // next download replaces it.
                _downloading = false;
                _downloader?.Dispose();
            }
        }

        private void Downloader_ProgressChanged(object sender, DownloadProgressEventArgs e)
        {
            // When raised off the UI thread, `BeginInvoke` queues this same handler onto the UI
            // thread without making the downloader wait for the UI.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => Downloader_ProgressChanged(sender, e)));
                return;
            }

            // The percentage is assigned directly. `ProgressBar` throws for values outside its
            // Minimum–Maximum range, which is 0–100 by default.
            progressBar.Value = e.ProgressPercent;
            lblProgress.Text = $"Downloading... {e.ProgressPercent}% ({e.FormattedSpeed})";
        }

        private void ResetDownloadUI()
        {
            btnDownloadInstall.Text = "Download && Install";
            // Keeps Later disabled for mandatory updates, matching `PopulateDetails`.
            btnRemindLater.Enabled = !_updateInfo.IsMandatory;
            progressBar.Visible = false;
            // The progress label stays visible: it shows why the download ended.
        }

        private async void InstallUpdate()
        {
            try
            {
                var installer = new UpdateInstaller();

                // Record install attempt
                installer.BeforeInstall += (s, ev) =>
                {
                    // The history write starts on the thread pool and is not awaited, so the event
                    // handler returns at once.
                    Task.Run(() => _manager.RecordHistoryAsync(_registrationGuid,
                        _updateInfo.ProductReleaseId, _currentVersion, "installing"));
                };

                // Hide this update notification form while the installer runs
                Hide();

                // If this reports success, nothing more runs in this method and the form stays
                // hidden.
                InstallResult installResult = installer.InstallAndExit(_updateInfo, _downloadedFilePath, true);

                if (!installResult.Success)
                {
                    // Show the form again so the user sees the failure
                    Show();

                    if (installResult.Untrusted)
                    {
                        // The installer has deleted the file, so the next click downloads it
                        // again, and a mandatory form stays open until an install starts.
                        _downloadedFilePath = null;
                        ResetDownloadUI();
                        lblProgress.Visible = false;

                        // The signer's subject name is appended only when a signature object with
                        // a non-empty subject came back.
                        var signatureText = installResult.Signature != null && !string.IsNullOrEmpty(installResult.Signature.SubjectName)
                            ? "\n\nThe file is signed by:\n" + installResult.Signature.SubjectName
                            : string.Empty;

                        MessageBox.Show(
                            installResult.ErrorMessage + signatureText +
                            "\n\nThe downloaded file has been deleted and nothing was installed. " +
                            "Your current version is unaffected.\n\n" +
                            "If this keeps happening, please contact support before installing " +
                            "this update by any other means.",
                            "Update Blocked — Signature Not Verified",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);

                        // The recorded detail prefers the signature's string form and falls back
                        // to the error message.
                        await _manager.RecordHistoryAsync(_registrationGuid,
                            _updateInfo.ProductReleaseId, _currentVersion, "failed",
                            installResult.Signature != null ? installResult.Signature.ToString() : installResult.ErrorMessage);
                        return;
                    }

                    // `_downloadedFilePath` is kept and the button still reads Install Now, so the
                    // next click retries the install without downloading again.
                    if (installResult.UacCancelled)
                    {
                        MessageBox.Show(
                            "Installation requires administrator privileges. " +
                            "Please click Install Now and approve the elevation prompt.",
                            "Elevation Required",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                        // Don't record history for UAC cancel — user may retry
                    }
                    else
                    {
                        // Show the error so the user can retry
                        MessageBox.Show(
                            $"Failed to start installer: {installResult.ErrorMessage}",
                            "Installation Error",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);

                        await _manager.RecordHistoryAsync(_registrationGuid,
                            _updateInfo.ProductReleaseId, _currentVersion, "failed", installResult.ErrorMessage);
                    }
                }
            }
            catch (Exception ex)
            {
                // Show the form again and report the unexpected error
                Show();
                // The form is shown again, but no history entry is written for unexpected errors.
                MessageBox.Show(
                    $"An unexpected error occurred:\n\n{ex.Message}",
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        private void btnRemindLater_Click(object sender, EventArgs e)
        {
            // `Cancel` tells the code that showed this form that the user deferred the update.
            DialogResult = DialogResult.Cancel;
            Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A mandatory update blocks only user-initiated closes made before a download has
            // started or finished. Other close reasons, such as a Windows shutdown, pass through.
            if (_updateInfo.IsMandatory && !_downloading && string.IsNullOrEmpty(_downloadedFilePath) &&
                e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                MessageBox.Show(
                    "This is a mandatory update. Please download and install to continue.",
                    "Mandatory Update",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            if (_downloading)
            {
                // Closing during a download needs confirmation. On Yes, the download is cancelled
                // and the close continues to the base handler.
                var result = MessageBox.Show(
                    "A download is in progress. Are you sure you want to cancel?",
                    "Cancel Download",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);

                if (result == DialogResult.No)
                {
                    e.Cancel = true;
                    return;
                }

                _downloader?.Cancel();
            }

            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            // Only the designer container is disposed here. The downloader is disposed by
            // `DownloadUpdateAsync`.
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a fixed 484 by 376 client-area layout with a blue header panel. The button text
        /// uses "&amp;&amp;" so that a single ampersand is displayed.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblTitle = new Label();
            this.lblProductName = new Label();
            this.lblNewVersion = new Label();
            this.lblCurrentVersion = new Label();
            this.lblFileSize = new Label();
            this.lblReleaseNotesLabel = new Label();
            this.txtReleaseNotes = new TextBox();
            this.progressBar = new ProgressBar();
            this.lblProgress = new Label();
            this.btnDownloadInstall = new Button();
            this.btnRemindLater = new Button();
            this.panelHeader = new Panel();
            this.pictureBoxIcon = new PictureBox();
            this.panelHeader.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxIcon)).BeginInit();
            this.SuspendLayout();

            // panelHeader
            this.panelHeader.BackColor = Color.FromArgb(0, 120, 212);
            this.panelHeader.Controls.Add(this.pictureBoxIcon);
            this.panelHeader.Controls.Add(this.lblTitle);
            this.panelHeader.Dock = DockStyle.Top;
            this.panelHeader.Location = new Point(0, 0);
            this.panelHeader.Name = "panelHeader";
            this.panelHeader.Size = new Size(484, 60);
            this.panelHeader.TabIndex = 0;

            // pictureBoxIcon
            this.pictureBoxIcon.Location = new Point(12, 12);
            this.pictureBoxIcon.Name = "pictureBoxIcon";
            this.pictureBoxIcon.Size = new Size(36, 36);
            this.pictureBoxIcon.TabIndex = 1;
            this.pictureBoxIcon.TabStop = false;

            // lblTitle
            this.lblTitle.AutoSize = true;
            this.lblTitle.Font = new Font("Segoe UI", 14F, FontStyle.Regular);
            this.lblTitle.ForeColor = Color.White;
            this.lblTitle.Location = new Point(54, 17);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new Size(193, 25);
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Text = "An update is available";

            // lblProductName
            this.lblProductName.AutoSize = true;
            this.lblProductName.Font = new Font("Segoe UI Semibold", 12F, FontStyle.Bold);
            this.lblProductName.Location = new Point(12, 75);
            this.lblProductName.Name = "lblProductName";
            this.lblProductName.Size = new Size(107, 21);
            this.lblProductName.TabIndex = 1;
            this.lblProductName.Text = "Product Name";

            // lblNewVersion
            this.lblNewVersion.AutoSize = true;
            this.lblNewVersion.Font = new Font("Segoe UI", 10F);
            this.lblNewVersion.Location = new Point(12, 100);
            this.lblNewVersion.Name = "lblNewVersion";
            this.lblNewVersion.Size = new Size(85, 19);
            this.lblNewVersion.TabIndex = 2;
            this.lblNewVersion.Text = "Version X.X.X";

            // lblCurrentVersion
            this.lblCurrentVersion.AutoSize = true;
            this.lblCurrentVersion.Font = new Font("Segoe UI", 9F);
            this.lblCurrentVersion.ForeColor = Color.Gray;
            this.lblCurrentVersion.Location = new Point(103, 102);
            this.lblCurrentVersion.Name = "lblCurrentVersion";
            this.lblCurrentVersion.Size = new Size(93, 15);
            this.lblCurrentVersion.TabIndex = 3;
            this.lblCurrentVersion.Text = "(Current: X.X.X)";

            // lblFileSize
            this.lblFileSize.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.lblFileSize.Font = new Font("Segoe UI", 9F);
            this.lblFileSize.ForeColor = Color.Gray;
            this.lblFileSize.Location = new Point(384, 102);
            this.lblFileSize.Name = "lblFileSize";
            this.lblFileSize.Size = new Size(88, 15);
            this.lblFileSize.TabIndex = 4;
            this.lblFileSize.Text = "XX.XX MB";
            this.lblFileSize.TextAlign = ContentAlignment.TopRight;

            // lblReleaseNotesLabel
            this.lblReleaseNotesLabel.AutoSize = true;
            this.lblReleaseNotesLabel.Font = new Font("Segoe UI Semibold", 9F, FontStyle.Bold);
            this.lblReleaseNotesLabel.Location = new Point(12, 130);
            this.lblReleaseNotesLabel.Name = "lblReleaseNotesLabel";
            this.lblReleaseNotesLabel.Size = new Size(81, 15);
            this.lblReleaseNotesLabel.TabIndex = 5;
            this.lblReleaseNotesLabel.Text = "Release Notes";

            // txtReleaseNotes
            this.txtReleaseNotes.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.txtReleaseNotes.BackColor = SystemColors.Window;
            this.txtReleaseNotes.Font = new Font("Segoe UI", 9F);
            this.txtReleaseNotes.Location = new Point(12, 150);
            this.txtReleaseNotes.Multiline = true;
            this.txtReleaseNotes.Name = "txtReleaseNotes";
            this.txtReleaseNotes.ReadOnly = true;
            this.txtReleaseNotes.ScrollBars = ScrollBars.Vertical;
            this.txtReleaseNotes.Size = new Size(460, 120);
            this.txtReleaseNotes.TabIndex = 6;

            // progressBar
            this.progressBar.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.progressBar.Location = new Point(12, 285);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new Size(460, 23);
            this.progressBar.TabIndex = 7;
            this.progressBar.Visible = false;

            // lblProgress
            this.lblProgress.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.lblProgress.AutoSize = true;
            this.lblProgress.Font = new Font("Segoe UI", 9F);
            this.lblProgress.Location = new Point(12, 311);
            this.lblProgress.Name = "lblProgress";
            this.lblProgress.Size = new Size(88, 15);
            this.lblProgress.TabIndex = 8;
            this.lblProgress.Text = "Downloading...";
            this.lblProgress.Visible = false;

            // btnDownloadInstall
            this.btnDownloadInstall.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnDownloadInstall.Font = new Font("Segoe UI", 9F);
            this.btnDownloadInstall.Location = new Point(262, 335);
            this.btnDownloadInstall.Name = "btnDownloadInstall";
            this.btnDownloadInstall.Size = new Size(130, 30);
            this.btnDownloadInstall.TabIndex = 9;
            this.btnDownloadInstall.Text = "Download && Install";
            this.btnDownloadInstall.UseVisualStyleBackColor = true;
            this.btnDownloadInstall.Click += this.btnDownloadInstall_Click;

            // btnRemindLater
            this.btnRemindLater.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnRemindLater.Font = new Font("Segoe UI", 9F);
            this.btnRemindLater.Location = new Point(398, 335);
            this.btnRemindLater.Name = "btnRemindLater";
            this.btnRemindLater.Size = new Size(75, 30);
            this.btnRemindLater.TabIndex = 10;
            this.btnRemindLater.Text = "Later";
            this.btnRemindLater.UseVisualStyleBackColor = true;
            this.btnRemindLater.Click += this.btnRemindLater_Click;

            // UpdateAvailableForm
            this.AutoScaleDimensions = new SizeF(7F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.White;
            this.ClientSize = new Size(484, 376);
            this.Controls.Add(this.btnRemindLater);
            this.Controls.Add(this.btnDownloadInstall);
            this.Controls.Add(this.lblProgress);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.txtReleaseNotes);
            this.Controls.Add(this.lblReleaseNotesLabel);
            this.Controls.Add(this.lblFileSize);
            this.Controls.Add(this.lblCurrentVersion);
            this.Controls.Add(this.lblNewVersion);
            this.Controls.Add(this.lblProductName);
            this.Controls.Add(this.panelHeader);
            this.Font = new Font("Segoe UI", 9F);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "UpdateAvailableForm";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Update Available";
            this.panelHeader.ResumeLayout(false);
            this.panelHeader.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxIcon)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
