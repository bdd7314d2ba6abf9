/*
 * Checks that the settings stores, the recent-server list, and the saved form and column layouts
 * read back what they wrote. The constructor points both storage folders at new temporary folders,
 * so each test starts from empty files. Each test saves, then loads, and compares field by field,
 * with a few cases of edited files or odd input.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LMEnterpriseTiers;
using Microsoft.Data.SqlClient;
using Xunit;

namespace Tests.LMEnterpriseTiers
{
    public class StoreTests
    {
        public StoreTests()
        {
            DILMConnectConfig.StorageFolder = TestData.NewFolder();
            DILMConnectConfig.SuiteStorageFolder = TestData.NewFolder();
        }

        [Fact]
        public void Tier_map_settings_read_back_without_a_password()
        {
            // The session password is set before saving and cleared before loading, so the test
            // can tell whether the password was written to the file.
            TierMapSession.Password = "never stored";
            TierMapSettingsStore.save(new TierMapSettings { Server = "sql01", Database = "Tiers", AuthMode = AuthMode.EntraPassword,
                Encrypt = EncryptOption.Strict, TrustServerCertificate = false, UserName = "a@b.c" });
            TierMapSession.Password = null;

            TierMapSettings loaded = TierMapSettingsStore.load();
            Assert.Equal(("sql01", "Tiers", AuthMode.EntraPassword, EncryptOption.Strict, false, "a@b.c"),
                (loaded.Server, loaded.Database, loaded.AuthMode, loaded.Encrypt, loaded.TrustServerCertificate, loaded.UserName));
            // The settings file sits in the suite folder, and the password text must not appear in
            // it.
            Assert.DoesNotContain("never stored", File.ReadAllText(Path.Combine(DILMConnectConfig.SuiteStorageFolder, "TierMapSettings.txt")));
        }

        [Fact]
        public void Recent_servers_are_newest_first_without_duplicates_and_capped_at_ten()
        {
            // Twelve servers are saved oldest first, so the list already holds only the newest
            // ten, sql12 down to sql3.
            for (int i = 1; i <= 12; i++)
                ConnectionMru.save("sql" + i, AuthMode.WindowsAuth, "");
            // "SQL5" differs from "sql5" only by case, so it replaces that entry rather than
            // adding a second one.
            ConnectionMru.save("SQL5", AuthMode.SqlAuth, "sa|x", EncryptOption.Strict, false);

            var entries = ConnectionMru.load();
            // SQL5 moves to the front and sql5 is gone, leaving ten entries: sql12 to sql6, then
            // sql4 and sql3.
            Assert.Equal(new[] { "SQL5", "sql12", "sql11", "sql10", "sql9", "sql8", "sql7", "sql6", "sql4", "sql3" }, entries.Select(e => e.Server));
            // The pipe in "sa|x" is dropped on the way through, so the user name reads back as
            // "sax".
            Assert.Equal((AuthMode.SqlAuth, "sax", EncryptOption.Strict, false),
                (entries[0].AuthMode, entries[0].UserName, entries[0].Encrypt, entries[0].TrustServerCertificate));
        }

        [Fact]
        public void Advanced_settings_read_back_and_a_bad_line_keeps_its_default()
        {
            AdvancedSettingsStore.save(new AdvancedConnectionSettings { PacketSize = 4096, ApplicationIntent = ApplicationIntent.ReadOnly,
                MultipleActiveResultSets = false, ConnectTimeout = 45 });
            string path = Path.Combine(DILMConnectConfig.StorageFolder, "AdvancedSettings.txt");
            // Appends a command timeout that isn't a number and a key the store doesn't know.
            File.AppendAllText(path, "\nCommandTimeout=abc\nUnknown=1");

            AdvancedConnectionSettings loaded = AdvancedSettingsStore.load();
            // The saved values come back; the bad command timeout keeps its default of 30, and the
            // unknown key is ignored.
            Assert.Equal((4096, ApplicationIntent.ReadOnly, false, 45, 30),
                (loaded.PacketSize, loaded.ApplicationIntent, loaded.MultipleActiveResultSets, loaded.ConnectTimeout, loaded.CommandTimeout));
        }

        [Fact]
        public void Form_placement_and_column_widths_come_back_on_the_next_load()
        {
            using (var form = new Form { Name = "frmSample", StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(40, 50, 500, 400) })
            using (var list = new ListView { Name = "lvSample" })
            {
                list.Columns.Add("A", 120);
                list.Columns.Add("B", 80);
                form.Controls.Add(list);
                // Placement and column widths are saved by form and control name, and the form and
                // list here are disposed before the restore.
                FormPlacement.save(form);
                ColumnLayout.save(form, list);
            }

            // A fresh form and list with the same names stand for the next run of the program.
            using (var form = new Form { Name = "frmSample" })
            using (var list = new ListView { Name = "lvSample" })
            using (var other = new ListView { Name = "lvSample" })
            {
                list.Columns.Add("A", 10);
                list.Columns.Add("B", 10);
                other.Columns.Add("A", 10);
                form.Controls.Add(list);
                FormPlacement.restore(form);
                ColumnLayout.restore(form, list);
                // This list shares the saved name but has one column and is not on the form; its
                // width stays 10, so the saved widths are not applied to it.
                ColumnLayout.restore(form, other);

                Assert.Equal(new Rectangle(40, 50, 500, 400), form.Bounds);
                Assert.Equal(new[] { 120, 80 }, list.Columns.Cast<ColumnHeader>().Select(c => c.Width));
                Assert.Equal(10, other.Columns[0].Width);
            }
        }
    }
}
