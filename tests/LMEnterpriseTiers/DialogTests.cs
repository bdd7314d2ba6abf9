/*
 * Drives the tier dialogs and the main window through their real controls. Controls are found by
 * name, and buttons are clicked with pending messages processed afterwards. Each test runs against
 * new storage folders and an empty session password, and reads back what the dialogs saved. The
 * last test serves one notice from a local API folder and waits for the setup dialog and the
 * badge.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DILMLicense;
using DILMNotification;
using LMEnterpriseTiers;
using Xunit;

namespace Tests.LMEnterpriseTiers
{
    public class DialogTests
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so this gives each test its own empty
        /// storage folders and clears the static session password.
        /// </summary>
        public DialogTests()
        {
            DILMConnectConfig.StorageFolder = TestData.NewFolder();
            DILMConnectConfig.SuiteStorageFolder = TestData.NewFolder();
            TierMapSession.Password = null;
        }

        /// <summary>
        /// The search includes nested controls, and `Single` throws if the name matches no control
        /// or more than one, so a renamed control fails loudly.
        /// </summary>
        private static T Find<T>(Control form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

        private static void Click(Form form, string button)
        {
            Find<Button>(form, button).PerformClick();
            // Processing pending messages lets the click handler's effects show before the test
            // checks them.
            Application.DoEvents();
        }

        [Fact]
        public void Tier_properties_refuse_a_blank_label()
        {
            var tier = new ConnectionTier { TierLabel = "Old" };
            using (var dialog = new frmTierProperties(tier))
            {
                dialog.Show();
                // A label of only spaces counts as blank: the dialog stays open with
                // `DialogResult.None`, shows the status text and leaves the tier unchanged.
                Find<TextBox>(dialog, "tbTierLabel").Text = "   ";
                Click(dialog, "btnOK");
                Assert.Equal(DialogResult.None, dialog.DialogResult);
                Assert.Equal("Tier label is required.", Find<Label>(dialog, "lblStatus").Text);
                Assert.Equal("Old", tier.TierLabel);

                // The surrounding spaces are trimmed before the label is written back, giving
                // "Production".
                Find<TextBox>(dialog, "tbTierLabel").Text = " Production ";
                Find<TextBox>(dialog, "tbDescription").Text = "Live";
                Click(dialog, "btnOK");
                Assert.Equal(DialogResult.OK, dialog.DialogResult);
                Assert.Equal(("Production", "Live"), (tier.TierLabel, tier.Description));
            }
        }

        [Fact]
        public void Setup_saves_the_settings_the_recent_server_and_the_session_password()
        {
            // Seeds the recent-server list with one SQL-authentication entry, so the setup dialog
            // has a row to pick.
            ConnectionMru.save("old01", AuthMode.SqlAuth, "admin", EncryptOption.Optional, false);
            using (var dialog = new frmTierMapSetup())
            {
                dialog.Show();
                var server = Find<ComboBox>(dialog, "cbServerName");
                // Picking that row fills in the user name from the entry, and the password box is
                // shown because the entry uses SQL authentication.
                server.SelectedIndex = 0;
                Assert.Equal("admin", Find<TextBox>(dialog, "tbUserName").Text);
                Assert.True(Find<TextBox>(dialog, "tbPassword").Visible);

                // An empty server is refused before anything is saved, so the stored settings
                // still report unconfigured.
                server.Text = "";
                Click(dialog, "btnOK");
                Assert.Equal(DialogResult.None, dialog.DialogResult);
                Assert.False(TierMapSettingsStore.load().IsConfigured);

                server.Text = "sql02";
                Find<TextBox>(dialog, "tbDatabase").Text = "Tiers";
                Find<TextBox>(dialog, "tbPassword").Text = "pw";
                Click(dialog, "btnOK");
                Assert.Equal(DialogResult.OK, dialog.DialogResult);
            }

            TierMapSettings saved = TierMapSettingsStore.load();
            // The server and database come from what was typed, while the mode, user and
            // encryption come from the recent entry picked earlier.
            Assert.Equal(("sql02", "Tiers", AuthMode.SqlAuth, "admin", EncryptOption.Optional), (saved.Server, saved.Database, saved.AuthMode, saved.UserName, saved.Encrypt));
            // The new server goes to the front of the recent list, ahead of the seeded one.
            Assert.Equal(new[] { "sql02", "old01" }, ConnectionMru.load().Select(e => e.Server));
            // The password ends up in the session only; it is not part of the saved settings read
            // back above.
            Assert.Equal("pw", TierMapSession.Password);
        }

        [Fact]
        public void The_tier_connection_needs_a_server_asks_no_password_and_writes_back_onto_the_tier()
        {
            var tier = new ConnectionTier { ServerName = "sql01", AuthMode = AuthMode.SqlAuth, UserName = "app" };
            using (var dialog = new frmTierConnection(tier, new AdvancedConnectionSettings()))
            {
                dialog.Show();
                Assert.True(Find<TextBox>(dialog, "tbUserName").Visible);
                // This dialog never asks for a password, even for SQL authentication, so only the
                // user name box is shown.
                Assert.False(Find<TextBox>(dialog, "tbPassword").Visible);
                var server = Find<ComboBox>(dialog, "cbServerName");
                server.Text = " ";
                Click(dialog, "btnOK");
                Assert.Equal(DialogResult.None, dialog.DialogResult);
                // A server of just a space is refused, and the tier keeps its old server.
                Assert.Equal("sql01", tier.ServerName);

                server.Text = "sql02";
                Find<TextBox>(dialog, "tbDatabase").Text = "Sales";
                Click(dialog, "btnOK");
                Assert.Equal(DialogResult.OK, dialog.DialogResult);
                Assert.Equal(("sql02", "Sales", AuthMode.SqlAuth, "app"), (tier.ServerName, tier.InitialCatalog, tier.AuthMode, tier.UserName));
            }
        }

        [Fact]
        public void The_password_prompt_keeps_the_password_for_the_session_only_when_asked_to()
        {
            var settings = new TierMapSettings { Server = "sql01", AuthMode = AuthMode.EntraServicePrincipal, UserName = "app" };
            // The third argument being false means the password is handed back through `Password`
            // and is not kept for the session.
            using (var dialog = new frmTierMapPassword(settings, "to test tier 'Prod'", false))
            {
                dialog.Show();
                // The caption is the service principal's user label with a colon added.
                Assert.Equal("&Client ID:", Find<Label>(dialog, "lblUserCaption").Text);
                Find<TextBox>(dialog, "tbPassword").Text = "tier secret";
                Click(dialog, "btnOK");
                Assert.Equal("tier secret", dialog.Password);
                Assert.Null(TierMapSession.Password);
            }
            // Built from settings alone, the prompt stores what was typed as the session password.
            using (var dialog = new frmTierMapPassword(settings))
            {
                dialog.Show();
                Find<TextBox>(dialog, "tbPassword").Text = "map secret";
                Click(dialog, "btnOK");
                Assert.Equal("map secret", TierMapSession.Password);
            }
        }

        [Fact]
        public void Main_window_on_an_empty_profile_opens_the_setup_and_shows_the_notices()
        {
            TestData.RestartDismissalTracker(TestData.NewFolder());
            using (var main = new frmMain())
            {
                TestData.ServeApi(("notifications.json",
                    @"[ { ""NotificationId"": 9001, ""NotificationTypeId"": 2, ""Title"": ""Suite notice"", ""CreatedAt"": ""2026-01-01T00:00:00+00:00"" } ]"));
                Form setup = null;
                // The timer checks every 50 ms for an open setup form, records it and closes it,
                // so the window can finish opening without a person.
                var timer = new System.Windows.Forms.Timer { Interval = 50 };
                timer.Tick += (s, e) =>
                {
                    setup = Application.OpenForms.OfType<frmTierMapSetup>().FirstOrDefault();
                    if (setup == null) return;
                    timer.Stop();
                    setup.Close();
                };
                timer.Start();
                main.Show();

                // The badge is not a direct child control; it sits inside a status strip item
                // named `notificationBadgeHost`.
                var badge = (NotificationBadge)((ToolStripControlHost)Find<StatusStrip>(main, "ssMain").Items["notificationBadgeHost"]).Control;
                DateTime deadline = DateTime.Now.AddSeconds(20);
                // Messages are processed until both the setup form has been seen and the badge
                // shows a count, or until 20 seconds pass.
                while ((setup == null || badge.Text == "") && DateTime.Now < deadline)
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }

                Assert.NotNull(setup);
                Assert.Equal("1", badge.Text);
                // With no tiers configured, the list's first row carries a message about the empty
                // configuration database instead of a tier.
                Assert.StartsWith("The tier configuration database is empty", Find<ListView>(main, "lvTiers").Items[0].Text);
                Assert.True(DilmSuiteApiClient.IsConfigured);
            }
        }
    }
}
