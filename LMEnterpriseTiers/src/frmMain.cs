/*
 * Hosts the main window for viewing enterprise connection tiers held in a SQL tier-mapping
 * database and for testing connections to them. On load it reads the mapping settings. When they
 * are unconfigured it opens the setup dialog; otherwise it loads the tiers asynchronously into the
 * list view, prompting once per session for the store's password. Manage, Configure and Refresh
 * all lead back into loadTiersAsync, while Test connects straight to the selected tier using a
 * per-tier password cached in tierSecrets. A second region starts the suite's background
 * notification and update checkers, moves their events onto the UI thread, and drives a
 * status-strip badge, a pop-up notification panel and the update dialogs.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace LMEnterpriseTiers
{
    /// <summary>
    /// The form keeps two separate password caches. The tier-mapping store password lives in
    /// TierMapSession, and the passwords for individual tiers live in tierSecrets. Each is cleared
    /// when the server rejects the login (SQL error 18456), so the next attempt prompts again.
    /// </summary>
    public class frmMain : Form
    {
        private bool tiersLoaded;               // tier mapping store has been queried this session
        private bool tierLoadInProgress;        // guard against overlapping async tier loads
        // Label -> password entered for an on-prem tier this session (Test).
        private readonly System.Collections.Generic.Dictionary<string, string> tierSecrets =
            new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the tiers from the last successful load. Each load replaces the list as a whole,
        /// and reloadTiers resets it to empty, so no code here edits it item by item.
        /// </summary>
        private System.Collections.Generic.List<ConnectionTier> tierEntries =
            new System.Collections.Generic.List<ConnectionTier>();

        /// <summary>
        /// Owns the grid's context menu. The constructor creates the container when it is null, so
        /// Dispose releases the menu along with it.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private MenuStrip msMain;
        private ToolStripMenuItem mnuFile;
        private ToolStripMenuItem mnuFileExit;
        private ToolStripMenuItem mnuHelp;
        private ToolStripMenuItem mnuHelpCheckForUpdates;
        private ListView lvTiers;
        private ColumnHeader colTierLabel;
        private ColumnHeader colTierServer;
        private ColumnHeader colTierCatalog;
        private ColumnHeader colTierAuth;
        private FlowLayoutPanel flpButtons;
        private Button btnManage;
        private Button btnConfigure;
        private Button btnTest;
        private Button btnRefresh;
        private Button btnClose;
        private Label lblStatus;
        private StatusStrip ssMain;
        private ToolStripStatusLabel lblProductVersion;

        // ── DILM suite services: notifications badge + update radar ─────────────
        private readonly string dilmSuiteProductName = Application.ProductName;
        private DILMNotification.NotificationChecker notificationChecker;
        private DILMNotification.NotificationBadge notificationBadge;
        private DILMNotification.NotificationPanel notificationPanel;
        private ToolStripControlHost notificationBadgeHost;
        private QuaroRix.Services.UpdateChecker updateChecker;
        /// <summary>
        /// Tracks only the non-modal update dialog, so a repeat notification brings the open dialog
        /// forward instead of stacking a second one. Its FormClosed handler sets this back to null,
        /// and modal dialogs are never stored here.
        /// </summary>
        private QuaroRix.UI.UpdateAvailableForm currentUpdateDialog;
        /// <summary>
        /// Mirrors notificationPanel.Visible. Badge clicks toggle it, and dismissing the last
        /// notification or taking an update action resets it to false.
        /// </summary>
        private bool notificationPanelVisible;
        // ────────────────────────────────────────────────────────────────────────

        public frmMain()
        {
            InitializeComponent();
            SetIconFromResources();
            initializeSuiteServices();   // before the status strip / suite checkers use them

            FormPlacement.track(this);          // remember this window's size / position / maximized state
            ColumnLayout.track(this, lvTiers);  // remember the tier grid's column widths

            // InitializeComponent here does not create the container, so this gives the context
            // menu an owner that is disposed with the form.
            if (components == null)
                components = new System.ComponentModel.Container();
            ContextMenuStrip gridMenu = new ContextMenuStrip(components);
            ToolStripMenuItem miTest = new ToolStripMenuItem("&Test Connection", null, btnTest_Click);
            ToolStripMenuItem miManage = new ToolStripMenuItem("&Manage...", null, btnManage_Click);
            ToolStripMenuItem miConfigure = new ToolStripMenuItem("&Configure...", null, btnConfigure_Click);
            ToolStripMenuItem miRefresh = new ToolStripMenuItem("&Refresh", null, btnRefresh_Click);
            gridMenu.Items.AddRange(new ToolStripItem[]
            {
                miTest, new ToolStripSeparator(),
                miManage, miConfigure, new ToolStripSeparator(),
                miRefresh
            });
            // Test is enabled only when a real tier row is selected. Placeholder rows carry no
            // Tag, so selectedTier returns null for them and the item stays disabled; Manage,
            // Configure and Refresh are always enabled.
            gridMenu.Opening += (s, e) => miTest.Enabled = selectedTier() != null;
            lvTiers.ContextMenuStrip = gridMenu;
        }

        private void SetIconFromResources()
        {
            // The resource name has to match the embedded icon's full manifest name. When it does
            // not, the stream is null and the form keeps its default icon.
            using (var stream = typeof(frmMain).Assembly.GetManifestResourceStream("LMEnterpriseTiers.LMEnterpriseTiers.ico"))
            {
                if (stream != null) Icon = new Icon(stream);
            }
        }

        private void frmMain_Load(object sender, EventArgs e)
        {
            // Taken in Load, so it captures the size the form has at that moment. The window can
            // be enlarged but never shrunk below that size.
            MinimumSize = Size;   // the designed size is the floor — keeps the design-time layout valid
            Text = Application.ProductName + " v" + Application.ProductVersion;
            InitializeStatusStrip();       // before the update check can pop a dialog
            startSuiteCheckers();          // background license / update / notification checks

            // Reads the saved mapping settings here only to choose between first-run setup and a
            // normal load; loadTiersAsync reads them again itself.
            TierMapSettings mapSettings = TierMapSettingsStore.load();
            if (!mapSettings.IsConfigured)
            {
                // No store yet — prompt for the server/database now so the admin
                // lands in the right place instead of hunting for the Configure button.
                showTierPlaceholder("The tier configuration database is empty - complete the setup...");
                setStatus("The enterprise tier configuration database is empty on this machine. " +
                          "Enter the server and database that hold (or will hold) the tier mappings.", SystemColors.ControlText);
                // BeginInvoke posts the Configure click to the message queue, so the setup dialog
                // opens only after Load returns and the main form is on screen to own it. If the
                // admin confirms with OK, btnConfigure_Click reloads the tiers.
                BeginInvoke(new Action(() => btnConfigure_Click(this, EventArgs.Empty)));
            }
            else
            {
                loadTiersAsync(true);  // asks for the CONFIG-DB password (once) if needed
            }
        }

        private void setStatus(string text, Color color)
        {
            lblStatus.ForeColor = color;
            lblStatus.Text = text;
        }

        /// <summary>
        /// Disables every action that could start another query or change the selection while a
        /// connection test runs, including the grid itself. The Close button and the menus stay
        /// usable.
        /// </summary>
        private void setBusy(bool busy)
        {
            btnManage.Enabled = !busy;
            btnConfigure.Enabled = !busy;
            btnTest.Enabled = !busy;
            btnRefresh.Enabled = !busy;
            lvTiers.Enabled = !busy;
            Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
        }

        /// <summary>
        /// Shows a single untagged row that carries only a message. Because its Tag is null,
        /// selectedTier treats it as no selection.
        /// </summary>
        private void showTierPlaceholder(string message)
        {
            lvTiers.Items.Clear();
            lvTiers.Items.Add(new ListViewItem(message));
        }

        /// <summary>
        /// Builds one row with the label first, then server, catalog and the auth mode's display
        /// name, matching the four columns set up in InitializeComponent. The tier itself is kept
        /// in Tag for selectedTier.
        /// </summary>
        private ListViewItem tierListItem(ConnectionTier tier)
        {
            return new ListViewItem(tier.TierLabel)
            {
                Tag = tier,
                SubItems = { tier.ServerName, tier.InitialCatalog, AuthModeUi.displayName(tier.AuthMode) }
            };
        }

        /// <summary>
        /// MultiSelect is off, so at most one item is selected. The as-cast yields null both when
        /// nothing is selected and when a placeholder row is selected.
        /// </summary>
        private ConnectionTier selectedTier()
        {
            return lvTiers.SelectedItems.Count > 0
                ? lvTiers.SelectedItems[0].Tag as ConnectionTier
                : null;
        }

        /// <summary>
        /// Ensures the tier-mapping store's SQL password is available for this
        /// session, prompting once if needed. False when the admin cancelled.
        /// </summary>
        private bool ensureTierPassword(TierMapSettings settings)
        {
            // Skips the prompt when the auth mode needs no password or the session already holds
            // one; only a null password counts as missing. The return value reports only whether
            // the dialog was accepted.
            if (!TierMap.requiresPassword(settings.AuthMode) || TierMapSession.Password != null)
                return true;
            using (frmTierMapPassword dialog = new frmTierMapPassword(settings))
            {
                return dialog.ShowDialog(this) == DialogResult.OK;
            }
        }

        /// <summary>
        /// This is async void, so every failure has to be caught inside; the catch blocks turn
        /// failures into a placeholder row and a red status line. While a query is being awaited,
        /// tierLoadInProgress makes any further call return at once, so a reload requested mid-load
        /// does not run.
        /// </summary>
        private async void loadTiersAsync(bool interactive)
        {
            if (tierLoadInProgress) return;
            TierMapSettings settings = TierMapSettingsStore.load();
            if (!settings.IsConfigured)
            {
                showTierPlaceholder("No tier mappings configured - click Configure...");
                setStatus("The tier mapping database is not configured on this machine.", SystemColors.ControlText);
                return;
            }
            // With interactive false the method never prompts and just shows the Refresh hint.
            // With true it prompts, and a cancelled prompt ends the same way.
            if (TierMap.requiresPassword(settings.AuthMode) && TierMapSession.Password == null)
            {
                if (!interactive || !ensureTierPassword(settings))
                {
                    showTierPlaceholder("Tier mappings need a password - click Refresh...");
                    return;
                }
            }
            // Set only after the password step, just before the query starts, and cleared in
            // finally whatever the outcome.
            tierLoadInProgress = true;
            setStatus("Loading tiers...", SystemColors.ControlText);
            try
            {
                // The form stays responsive while the query is awaited. The code after the await
                // resumes on the UI thread, so the list view can be updated directly.
                tierEntries = await new TierMap(TierMap.buildConnectionString(settings)).loadAsync();
                tiersLoaded = true;
                // BeginUpdate and EndUpdate suspend repainting while the rows are rebuilt. The
                // finally keeps the list from staying frozen if adding a row throws.
                lvTiers.BeginUpdate();
                try
                {
                    lvTiers.Items.Clear();
                    foreach (ConnectionTier tier in tierEntries)
                        lvTiers.Items.Add(tierListItem(tier));
                    // An empty store puts a hint row in the cleared list, and the status line
                    // still reports "0 tier(s)".
                    if (tierEntries.Count == 0)
                        showTierPlaceholder("No tiers defined - click Manage...");
                }
                finally
                {
                    lvTiers.EndUpdate();
                }
                setStatus(string.Format("{0} tier(s) on {1}.", tierEntries.Count, settings.Server), SystemColors.ControlText);
            }
            catch (Microsoft.Data.SqlClient.SqlException ex) when (ex.Number == 18456)
            {
                TierMapSession.Password = null;   // the password failed; allow a retry
                showTierPlaceholder("Tier mapping login failed - click Refresh to retry.");
                // Only the first line of the server message is shown. For "Login failed for user
                // 'x'.\r\nMore", Split('\n')[0] keeps "Login failed for user 'x'.\r" and Trim
                // drops the trailing carriage return.
                setStatus("Tier mappings unavailable: " + ex.Message.Split('\n')[0].Trim(), Color.Firebrick);
            }
            catch (Exception ex)
            {
                showTierPlaceholder("Tier mappings unavailable - click Refresh to retry.");
                setStatus("Tier mappings unavailable: " + ex.Message.Split('\n')[0].Trim(), Color.Firebrick);
            }
            finally
            {
                tierLoadInProgress = false;
            }
        }

        /// <summary>
        /// Forgets the previous result before loading, so btnManage_Click sees tiersLoaded as false
        /// if the new load fails. The password cached in TierMapSession is kept, so the load
        /// prompts only if it is missing.
        /// </summary>
        private void reloadTiers()
        {
            tiersLoaded = false;
            tierEntries = new System.Collections.Generic.List<ConnectionTier>();
            loadTiersAsync(true);
        }

        private void btnConfigure_Click(object sender, EventArgs e)
        {
            using (frmTierMapSetup dialog = new frmTierMapSetup())
            {
                // Focus is set once the dialog is shown, by searching its whole control tree by
                // name. If no control named cbServerName exists, the dialog keeps its default
                // focus.
                dialog.Shown += (s, ev) =>
                {
                    Control[] found = dialog.Controls.Find("cbServerName", true);
                    if (found.Length > 0) found[0].Focus();
                };
                // Only an OK result reloads, because the setup dialog may have changed which
                // database holds the mappings.
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    reloadTiers();
            }
        }

        private void btnManage_Click(object sender, EventArgs e)
        {
            TierMapSettings settings = TierMapSettingsStore.load();
            // Without settings the manager has nothing to open, so setup runs first. Settings are
            // read again after OK so the values just entered are used, and if the store is still
            // unconfigured the method stops here.
            if (!settings.IsConfigured)
            {
                using (frmTierMapSetup setup = new frmTierMapSetup())
                {
                    if (setup.ShowDialog(this) != DialogResult.OK)
                        return;
                }
                settings = TierMapSettingsStore.load();
                if (!settings.IsConfigured)
                    return;
            }
            if (!ensureTierPassword(settings))
                return;

            // The manager gets its own TierMap over the same connection string used for loading.
            // When the manager reports changes, the grid reloads from scratch; otherwise a load
            // runs only if none has succeeded yet this session, for example after a cancelled
            // password prompt.
            using (frmTierManager dialog = new frmTierManager(new TierMap(TierMap.buildConnectionString(settings))))
            {
                dialog.ShowDialog(this);
                if (dialog.TiersChanged)
                {
                    reloadTiers();
                    return;
                }
            }
            if (!tiersLoaded)
                loadTiersAsync(true);
        }

        private void btnRefresh_Click(object sender, EventArgs e)
        {
            loadTiersAsync(true);
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// ItemActivate also fires for placeholder rows, hence the null check before testing.
        /// </summary>
        private void lvTiers_ItemActivate(object sender, EventArgs e)
        {
            if (selectedTier() != null)
                btnTest_Click(sender, e);   // double-click / Enter tests the selection
        }

        /// <summary>
        /// On-prem tiers authenticate with a SQL login whose password the
        /// tier-mapping store doesn't keep — ask for the password (cached per
        /// tier for the session). False when the admin cancelled.
        /// </summary>
        private bool ensureTierSecret(ConnectionTier tier, out string secret)
        {
            // Starts as null, so auth modes that need no password pass a null secret to
            // TierMap.buildTierConnectionString.
            secret = null;
            if (!TierMap.requiresPassword(tier.AuthMode)) return true;
            // The cache is keyed by label and ignores case, so tiers labelled "Prod" and "prod"
            // share one password.
            if (tierSecrets.TryGetValue(tier.TierLabel, out secret)) return true;
            // A scratch settings object carries only the server, auth mode and user name for the
            // password dialog; it is not saved.
            TierMapSettings prompt = new TierMapSettings();
            prompt.Server = tier.ServerName;
            prompt.AuthMode = tier.AuthMode;
            prompt.UserName = tier.UserName;
            using (frmTierMapPassword dialog = new frmTierMapPassword(prompt,
                "to test tier '" + tier.TierLabel + "'", false))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return false;
                secret = dialog.Password;
                tierSecrets[tier.TierLabel] = secret;
                return true;
            }
        }

        /// <summary>
        /// Opens a new connection straight to the selected tier, not through the mapping store, and
        /// asks the server for DB_NAME(). A success therefore confirms the login and shows which
        /// database the connection reached.
        /// </summary>
        private async void btnTest_Click(object sender, EventArgs e)
        {
            ConnectionTier tier = selectedTier();
            if (tier == null)
            {
                setStatus("Select a tier to test.", SystemColors.ControlText);
                return;
            }
            string secret;
            // Cancelling the password prompt leaves the form as it was, with no busy state and no
            // status change.
            if (!ensureTierSecret(tier, out secret)) return;
            // setBusy(true) is paired with setBusy(false) in finally, so the controls come back
            // even after an exception.
            setBusy(true);
            setStatus(string.Format("Testing tier '{0}' ({1})...", tier.TierLabel, tier.ServerName), SystemColors.ControlText);
            try
            {
                using (Microsoft.Data.SqlClient.SqlConnection connection =
                    new Microsoft.Data.SqlClient.SqlConnection(TierMap.buildTierConnectionString(tier, secret)))
                {
                    await connection.OpenAsync();
                    using (Microsoft.Data.SqlClient.SqlCommand command =
                        new Microsoft.Data.SqlClient.SqlCommand("SELECT DB_NAME();", connection))
                    {
                        string database = (string)await command.ExecuteScalarAsync();
                        setStatus(string.Format("Connection succeeded - '{0}' ({1}), database: {2}.",
                            tier.TierLabel, tier.ServerName, database), Color.Green);
                    }
                }
            }
            catch (Microsoft.Data.SqlClient.SqlException ex) when (ex.Number == 18456)
            {
                tierSecrets.Remove(tier.TierLabel);   // the password failed; allow a retry
                setStatus("Connection failed: " + ex.Message.Split('\n')[0].Trim(), Color.Firebrick);
            }
            catch (Exception ex)
            {
                // Any other failure, such as an unreachable server, keeps the cached password, so
                // a retry does not prompt again.
                setStatus("Connection failed: " + ex.Message.Split('\n')[0].Trim(), Color.Firebrick);
            }
            finally
            {
                setBusy(false);
            }
        }

        private void mnuFileExit_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// components holds the grid context menu. The designer-built controls are disposed by the
        /// base Form through its Controls collection.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-style layout that creates the menu, the grid, the button row, the status label
        /// and an empty status strip, and wires each click handler. The strip's items and the
        /// notification panel are added later by InitializeStatusStrip.
        /// </summary>
        private void InitializeComponent()
        {
            msMain = new MenuStrip();
            mnuFile = new ToolStripMenuItem();
            mnuFileExit = new ToolStripMenuItem();
            mnuHelp = new ToolStripMenuItem();
            mnuHelpCheckForUpdates = new ToolStripMenuItem();
            lvTiers = new ListView();
            colTierLabel = new ColumnHeader();
            colTierServer = new ColumnHeader();
            colTierCatalog = new ColumnHeader();
            colTierAuth = new ColumnHeader();
            flpButtons = new FlowLayoutPanel();
            btnManage = new Button();
            btnConfigure = new Button();
            btnTest = new Button();
            btnRefresh = new Button();
            btnClose = new Button();
            lblStatus = new Label();
            ssMain = new StatusStrip();
            msMain.SuspendLayout();
            flpButtons.SuspendLayout();
            SuspendLayout();
            //
            // msMain
            //
            msMain.Items.AddRange(new ToolStripItem[] { mnuFile, mnuHelp });
            msMain.Location = new Point(0, 0);
            msMain.Name = "msMain";
            msMain.Size = new Size(624, 24);
            msMain.TabIndex = 6;
            msMain.Text = "msMain";
            //
            // mnuFile
            //
            mnuFile.DropDownItems.AddRange(new ToolStripItem[] { mnuFileExit });
            mnuFile.Name = "mnuFile";
            mnuFile.Size = new Size(37, 20);
            mnuFile.Text = "&File";
            //
            // mnuFileExit
            //
            mnuFileExit.Name = "mnuFileExit";
            mnuFileExit.Size = new Size(93, 22);
            mnuFileExit.Text = "E&xit";
            mnuFileExit.Click += mnuFileExit_Click;
            //
            // mnuHelp
            //
            mnuHelp.DropDownItems.AddRange(new ToolStripItem[] { mnuHelpCheckForUpdates });
            mnuHelp.Name = "mnuHelp";
            mnuHelp.Size = new Size(44, 20);
            mnuHelp.Text = "&Help";
            //
            // mnuHelpCheckForUpdates
            //
            mnuHelpCheckForUpdates.Name = "mnuHelpCheckForUpdates";
            mnuHelpCheckForUpdates.Size = new Size(171, 22);
            mnuHelpCheckForUpdates.Text = "Check for &Updates...";
            mnuHelpCheckForUpdates.Click += mnuHelpCheckForUpdates_Click;
            //
            // lvTiers
            //
            lvTiers.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            lvTiers.Columns.AddRange(new ColumnHeader[] { colTierLabel, colTierServer, colTierCatalog, colTierAuth });
            lvTiers.FullRowSelect = true;
            lvTiers.HideSelection = false;
            lvTiers.Location = new Point(12, 36);
            lvTiers.MultiSelect = false;
            lvTiers.Name = "lvTiers";
            lvTiers.Size = new Size(600, 317);
            lvTiers.TabIndex = 0;
            lvTiers.UseCompatibleStateImageBehavior = false;
            lvTiers.View = View.Details;
            lvTiers.ItemActivate += lvTiers_ItemActivate;
            //
            // colTierLabel
            //
            colTierLabel.Text = "Label";
            colTierLabel.Width = 140;
            //
            // colTierServer
            //
            colTierServer.Text = "Server";
            colTierServer.Width = 140;
            //
            // colTierCatalog
            //
            colTierCatalog.Text = "Database";
            colTierCatalog.Width = 90;
            //
            // colTierAuth
            //
            colTierAuth.Text = "Authentication";
            colTierAuth.Width = 150;
            //
            // flpButtons
            //
            flpButtons.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            flpButtons.Controls.Add(btnManage);
            flpButtons.Controls.Add(btnConfigure);
            flpButtons.Controls.Add(btnTest);
            flpButtons.Controls.Add(btnRefresh);
            flpButtons.Controls.Add(btnClose);
            flpButtons.Location = new Point(12, 359);
            flpButtons.Name = "flpButtons";
            flpButtons.Size = new Size(600, 33);
            flpButtons.TabIndex = 1;
            flpButtons.WrapContents = false;
            //
            // btnManage
            //
            btnManage.Location = new Point(3, 3);
            btnManage.Name = "btnManage";
            btnManage.Size = new Size(90, 27);
            btnManage.TabIndex = 0;
            btnManage.Text = "&Manage...";
            btnManage.UseVisualStyleBackColor = true;
            btnManage.Click += btnManage_Click;
            //
            // btnConfigure
            //
            btnConfigure.Location = new Point(99, 3);
            btnConfigure.Name = "btnConfigure";
            btnConfigure.Size = new Size(90, 27);
            btnConfigure.TabIndex = 1;
            btnConfigure.Text = "Confi&gure...";
            btnConfigure.UseVisualStyleBackColor = true;
            btnConfigure.Click += btnConfigure_Click;
            //
            // btnTest
            //
            btnTest.Location = new Point(195, 3);
            btnTest.Name = "btnTest";
            btnTest.Size = new Size(110, 27);
            btnTest.TabIndex = 2;
            btnTest.Text = "&Test Connection";
            btnTest.UseVisualStyleBackColor = true;
            btnTest.Click += btnTest_Click;
            //
            // btnRefresh
            //
            btnRefresh.Location = new Point(311, 3);
            btnRefresh.Name = "btnRefresh";
            btnRefresh.Size = new Size(90, 27);
            btnRefresh.TabIndex = 3;
            btnRefresh.Text = "&Refresh";
            btnRefresh.UseVisualStyleBackColor = true;
            btnRefresh.Click += btnRefresh_Click;
            //
            // btnClose
            //
            btnClose.Location = new Point(407, 3);
            btnClose.Name = "btnClose";
            btnClose.Size = new Size(90, 27);
            btnClose.TabIndex = 4;
            btnClose.Text = "&Close";
            btnClose.UseVisualStyleBackColor = true;
            btnClose.Click += btnClose_Click;
            //
            // lblStatus
            //
            lblStatus.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            lblStatus.AutoEllipsis = true;
            lblStatus.Location = new Point(12, 397);
            lblStatus.Name = "lblStatus";
            lblStatus.Size = new Size(600, 16);
            lblStatus.TabIndex = 5;
            lblStatus.Text = "Ready.";
            //
            // ssMain
            //
            ssMain.Location = new Point(0, 419);
            ssMain.Name = "ssMain";
            ssMain.Size = new Size(624, 22);
            ssMain.TabIndex = 7;
            ssMain.Text = "ssMain";
            //
            // frmMain
            //
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(624, 441);
            Controls.Add(lvTiers);
            Controls.Add(flpButtons);
            Controls.Add(lblStatus);
            Controls.Add(ssMain);
            Controls.Add(msMain);
            MainMenuStrip = msMain;
            Name = "frmMain";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "LM Enterprise Tiers";
            Load += frmMain_Load;
            msMain.ResumeLayout(false);
            msMain.PerformLayout();
            flpButtons.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }

        #region DILM Suite services (update radar + notification badge)

        /// <summary>
        /// Loads DILM suite API credentials and initializes the Notification /
        /// Update packages. Unconfigured credentials make the checkers fail
        /// gracefully (their own "not configured" states) rather than throw.
        /// </summary>
        private void initializeSuiteServices()
        {
            // The salt comes from the application's configuration file. A missing key yields null,
            // which is passed to Initialize as it is.
            string salt = System.Configuration.ConfigurationManager.AppSettings["dilmSuiteEncryptionSalt"];
            DILMLicense.DILMLicenseConfig.Initialize(dilmSuiteProductName, salt);

            // Best-effort: load the encrypted credential file from the program
            // directory when present and configure the shared DilmSuiteApiClient
            // with it; otherwise the checkers no-op.
            string credentialFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "DILMSuiteAzureFunctionCredentials.enc");
            // Without the credential file, or with a blank URL inside it, the API client is left
            // unconfigured.
            if (File.Exists(credentialFile))
            {
                DILMLicense.AppCredentialStore.LoadCredentials(credentialFile,
                    out string functionUrl, out string functionKey, out string apimKey);
                if (!string.IsNullOrWhiteSpace(functionUrl))
                    DILMLicense.DilmSuiteApiClient.Configure(functionUrl, functionKey);
            }
        }

        private void startSuiteCheckers()
        {
            // Both libraries get the product name before their checkers are created, since
            // StartNotificationChecker and StartUpdateChecker run right after. The notification
            // check interval is set to 30 minutes.
            DILMNotification.DILMNotificationConfig.Initialize(config =>
            {
                config.WithApplicationName(dilmSuiteProductName)
                      .WithCheckInterval(TimeSpan.FromMinutes(30));
            });

            QuaroRix.QuaroRixConfig.Initialize(cfg =>
            {
                cfg.WithApplicationName(dilmSuiteProductName);
            });

            StartNotificationChecker();
            StartUpdateChecker();
        }

        /// <summary>
        /// Must run before startSuiteCheckers, because the checker event handlers call
        /// notificationBadge directly and the badge has to exist before the first immediate check
        /// reports back.
        /// </summary>
        private void InitializeStatusStrip()
        {
            lblProductVersion = new ToolStripStatusLabel
            {
                Name = "lblProductVersion",
                Text = Application.ProductName + " v" + Application.ProductVersion,
                BorderSides = ToolStripStatusLabelBorderSides.Right
            };

            // A spring label pushes the right-aligned notification badge flush to
            // the strip's right edge, whatever the strip's current width.
            ToolStripStatusLabel spring = new ToolStripStatusLabel
            {
                Spring = true,
                Text = ""
            };

            notificationBadge = new DILMNotification.NotificationBadge();
            notificationBadge.BadgeClicked += NotificationBadge_Clicked;
            // The host gives the badge a fixed 28 by 20 slot aligned to the right, so the spring
            // label before it takes up the remaining width.
            notificationBadgeHost = new ToolStripControlHost(notificationBadge)
            {
                Name = "notificationBadgeHost",
                AutoSize = false,
                Size = new Size(28, 20),
                Margin = new Padding(5, 0, 5, 0),
                Alignment = ToolStripItemAlignment.Right
            };

            // The panel is a child of the form, not of the strip, and stays hidden until the badge
            // is clicked. BringToFront puts it above the grid it overlaps.
            notificationPanel = new DILMNotification.NotificationPanel();
            notificationPanel.Size = new Size(320, 350);
            notificationPanel.Visible = false;
            notificationPanel.NotificationDismissed += NotificationPanel_NotificationDismissed;
            notificationPanel.NotificationMarkedAsRead += NotificationPanel_NotificationMarkedAsRead;
            notificationPanel.ActionClicked += NotificationPanel_ActionClicked;
            Controls.Add(notificationPanel);
            notificationPanel.BringToFront();

            // The item order sets the layout: version label on the left, the spring in the middle,
            // the badge last.
            ssMain.Items.AddRange(new ToolStripItem[]
            {
                lblProductVersion,
                spring,
                notificationBadgeHost
            });
        }

        /// <summary>
        /// If the constructor throws, updateChecker stays null, and checkForUpdatesNow reports that
        /// case as update checking being unavailable.
        /// </summary>
        private void StartUpdateChecker()
        {
            try
            {
                updateChecker = new QuaroRix.Services.UpdateChecker(dilmSuiteProductName,
                    Application.ProductVersion, Guid.Empty);
                updateChecker.UpdateAvailable += UpdateChecker_UpdateAvailable;
                updateChecker.MandatoryUpdateRequired += UpdateChecker_MandatoryUpdateRequired;
                updateChecker.CheckError += UpdateChecker_CheckError;
                updateChecker.Start(immediateCheck: true);
            }
            catch (Exception)
            {
                // Silent fail - the update radar is a nice-to-have for this tool.
            }
        }

        /// <summary>
        /// Checker events may arrive on another thread. Each handler re-invokes itself through
        /// Invoke, which blocks until the UI thread has run it, and then returns.
        /// </summary>
        private void UpdateChecker_UpdateAvailable(object sender, QuaroRix.Services.UpdateEventArgs e)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => UpdateChecker_UpdateAvailable(sender, e)));
                return;
            }
            ShowUpdateAvailableDialog(e.Result.UpdateInfo, false);
        }

        /// <summary>
        /// Mandatory updates take the modal path, so the dialog blocks the main form until it is
        /// closed.
        /// </summary>
        private void UpdateChecker_MandatoryUpdateRequired(object sender, QuaroRix.Services.UpdateEventArgs e)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => UpdateChecker_MandatoryUpdateRequired(sender, e)));
                return;
            }
            ShowUpdateAvailableDialog(e.Result.UpdateInfo, true);
        }

        private void UpdateChecker_CheckError(object sender, QuaroRix.Services.UpdateEventArgs e)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => UpdateChecker_CheckError(sender, e)));
                return;
            }
            // Errors stay silent.
        }

        /// <summary>
        /// A visible non-modal dialog is reused and brought forward, whatever updateInfo this call
        /// carries. Otherwise a modal request shows its dialog and disposes it before returning,
        /// while a non-modal dialog is stored in currentUpdateDialog until its FormClosed handler
        /// clears it.
        /// </summary>
        private void ShowUpdateAvailableDialog(QuaroRix.Models.UpdateInfo updateInfo, bool modal)
        {
            if (currentUpdateDialog != null && !currentUpdateDialog.IsDisposed && currentUpdateDialog.Visible)
            {
                currentUpdateDialog.BringToFront();
                currentUpdateDialog.Activate();
                return;
            }

            var updateDialog = new QuaroRix.UI.UpdateAvailableForm(updateInfo,
                Application.ProductVersion, Guid.Empty);

            if (modal)
            {
                using (updateDialog)
                {
                    updateDialog.ShowDialog(this);
                }
            }
            else
            {
                currentUpdateDialog = updateDialog;
                updateDialog.FormClosed += (s, ev) => currentUpdateDialog = null;
                updateDialog.Show(this);
            }
        }

        /// <summary>
        /// async void, called from the Help menu and from notification actions. Cursor.Current
        /// shows a wait cursor during the check and is restored in finally.
        /// </summary>
        private async void checkForUpdatesNow()
        {
            if (updateChecker == null)
            {
                MessageBox.Show("Update checking is not available.\n\nThe update service failed to initialize.",
                    "Updates", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            Cursor.Current = Cursors.WaitCursor;
            try
            {
                var result = await updateChecker.CheckNowAsync();
                // The results are tested in order. An UpToDate status shows a message, an
                // available update opens the dialog (modal when it is mandatory), and a failed
                // check shows the error. Any other result ends without a message.
                if (result.Status == QuaroRix.Models.UpdateCheckStatus.UpToDate)
                {
                    MessageBox.Show(
                        string.Format("You are running the latest version ({0}).", Application.ProductVersion),
                        "No Updates Available", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else if (result.HasUpdate)
                {
                    ShowUpdateAvailableDialog(result.UpdateInfo, result.UpdateInfo.IsMandatory);
                }
                else if (!result.Success)
                {
                    MessageBox.Show("Unable to check for updates: " + result.ErrorMessage,
                        "Update Check Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("An unexpected error occurred:\n\n" + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Follows the same pattern as StartUpdateChecker. If construction throws,
        /// notificationChecker stays null, and the badge and panel handlers test for null before
        /// using it.
        /// </summary>
        private void StartNotificationChecker()
        {
            try
            {
                notificationChecker = new DILMNotification.NotificationChecker(dilmSuiteProductName,
                    Application.ProductVersion, Guid.Empty);
                notificationChecker.NotificationsChecked += NotificationChecker_NotificationsChecked;
                notificationChecker.NewNotificationsAvailable += NotificationChecker_NewNotifications;
                notificationChecker.CheckError += NotificationChecker_CheckError;
                notificationChecker.Start(checkImmediately: true);
            }
            catch (Exception)
            {
                // Silent fail
            }
        }

        /// <summary>
        /// Each completed check passes the event's active notifications to the badge, on the UI
        /// thread.
        /// </summary>
        private void NotificationChecker_NotificationsChecked(object sender, DILMNotification.NotificationEventArgs e)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => NotificationChecker_NotificationsChecked(sender, e)));
                return;
            }
            notificationBadge.UpdateFromNotifications(e.ActiveNotifications);
        }

        /// <summary>
        /// Handled the same way as NotificationChecker_NotificationsChecked.
        /// </summary>
        private void NotificationChecker_NewNotifications(object sender, DILMNotification.NotificationEventArgs e)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => NotificationChecker_NewNotifications(sender, e)));
                return;
            }
            notificationBadge.UpdateFromNotifications(e.ActiveNotifications);
        }

        private void NotificationChecker_CheckError(object sender, DILMNotification.NotificationEventArgs e)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => NotificationChecker_CheckError(sender, e)));
                return;
            }
            // Errors stay silent.
        }

        /// <summary>
        /// Toggles the panel. On opening, the panel's right edge lines up with the badge's right
        /// edge and its bottom with the badge's top, in form coordinates. With the badge at screen
        /// (900, 700), the form at (300, 200), a 320 by 350 panel and a 28-pixel badge, panelX =
        /// 900 - 300 - 320 + 28 = 308 and panelY = 700 - 200 - 350 = 150. Negative results are
        /// clamped to 0.
        /// </summary>
        private void NotificationBadge_Clicked(object sender, EventArgs e)
        {
            if (notificationPanel == null) return;

            if (notificationPanelVisible)
            {
                notificationPanel.Visible = false;
                notificationPanelVisible = false;
            }
            else
            {
                Point badgeScreenPos = notificationBadge.PointToScreen(Point.Empty);
                Point formScreenPos = this.PointToScreen(Point.Empty);
                int panelX = badgeScreenPos.X - formScreenPos.X - notificationPanel.Width + notificationBadge.Width;
                int panelY = badgeScreenPos.Y - formScreenPos.Y - notificationPanel.Height;
                if (panelX < 0) panelX = 0;
                if (panelY < 0) panelY = 0;
                notificationPanel.Location = new Point(panelX, panelY);

                // The panel is refilled from the checker's last result each time it opens. With no
                // checker, it keeps whatever it showed before.
                if (notificationChecker != null)
                    notificationPanel.SetNotifications(notificationChecker.LastActiveNotifications);

                notificationPanel.Visible = true;
                notificationPanel.BringToFront();
                notificationPanelVisible = true;
            }
        }

        /// <summary>
        /// Dismissal goes through the checker, so the badge is refreshed from the reduced list.
        /// Once the panel has no notifications left, it closes itself.
        /// </summary>
        private void NotificationPanel_NotificationDismissed(object sender, DILMNotification.Notification notification)
        {
            if (notificationChecker != null)
            {
                notificationChecker.DismissNotification(notification);
                notificationBadge.UpdateFromNotifications(notificationChecker.LastActiveNotifications);
            }
            if (!notificationPanel.HasNotifications)
            {
                notificationPanel.Visible = false;
                notificationPanelVisible = false;
            }
        }

        private void NotificationPanel_NotificationMarkedAsRead(object sender, DILMNotification.Notification notification)
        {
            if (notificationChecker != null)
                notificationBadge.UpdateFromNotifications(notificationChecker.LastActiveNotifications);
        }

        /// <summary>
        /// Only action URLs that start with the update scheme tested below, in any case, are
        /// handled: the panel closes and a manual update check runs. Any other URL is ignored here.
        /// </summary>
        private void NotificationPanel_ActionClicked(object sender, DILMNotification.Notification notification)
        {
            if (notification != null && !string.IsNullOrEmpty(notification.ActionUrl) &&
                notification.ActionUrl.StartsWith("quarorix://", StringComparison.OrdinalIgnoreCase))
            {
                notificationPanel.Visible = false;
                notificationPanelVisible = false;
                checkForUpdatesNow();
            }
        }

        #endregion

        /// <summary>
        /// Manual entry point for the same check that notification actions start.
        /// </summary>
        private void mnuHelpCheckForUpdates_Click(object sender, EventArgs e)
        {
            checkForUpdatesNow();
        }
    }
}
