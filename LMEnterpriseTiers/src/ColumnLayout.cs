/*
 * Remembers the column widths of DataGridView and ListView controls, one line per control in the
 * form "Form.Control|w1|w2|…" in a single text file. track subscribes restore to the form's Load
 * event and save to its FormClosing event. Each save reads the whole file, replaces only its own
 * entry and writes everything back, so the entries of other forms and controls survive. Grid
 * columns in Fill mode are stored as -1 and never resized on restore. All file and parse errors
 * are swallowed, and the controls keep their designer widths.
 */
namespace LMEnterpriseTiers
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Windows.Forms;

    // Per-control column layout persistence: the column widths of a form's grids and lists,
    // saved in StorageFolder and applied again when the form loads. Keyed by
    // form-name.control-name so two controls never share widths; a control whose column count
    // no longer matches the saved layout keeps its defaults.
    public static class ColumnLayout
    {
        private const string fileName = "ColumnLayout.txt";

        private static string storePath
        {
            get { return Path.Combine(DILMConnectConfig.StorageFolder, fileName); }
        }

        // Hooks the owning window: restore at Load, save at FormClosing.
        public static void track(Form owner, DataGridView grid)
        {
            // track must be called before the form's Load event fires, or the restore step never
            // runs for that showing. The anonymous handlers cannot be removed later, so calling
            // track twice for one control saves and restores twice.
            owner.Load += delegate { restore(owner, grid); };
            owner.FormClosing += delegate { save(owner, grid); };
        }

        public static void track(Form owner, ListView list)
        {
            owner.Load += delegate { restore(owner, list); };
            owner.FormClosing += delegate { save(owner, list); };
        }

        public static void restore(Form owner, DataGridView grid)
        {
            try
            {
                // loadWidths returns null for an unnamed form or control, a missing entry, a
                // column-count mismatch or any bad number. In each of these cases every column
                // keeps its current width.
                int[] widths = loadWidths(key(owner, grid), grid.Columns.Count);
                if (widths == null) return;
                for (int i = 0; i < grid.Columns.Count; i++)
                {
                    DataGridViewColumn c = grid.Columns[i];
                    // Stored widths below MinimumWidth are ignored, and this includes the -1
                    // written for Fill columns. Fill columns themselves are never set, because the
                    // grid sizes them.
                    if (widths[i] >= c.MinimumWidth && c.InheritedAutoSizeMode != DataGridViewAutoSizeColumnMode.Fill)
                        c.Width = widths[i];
                }
            }
            catch (Exception) { }
        }

        public static void restore(Form owner, ListView list)
        {
            try
            {
                int[] widths = loadWidths(key(owner, list), list.Columns.Count);
                if (widths == null) return;
                for (int i = 0; i < list.Columns.Count; i++)
                    if (widths[i] >= 0) list.Columns[i].Width = widths[i];   // negative widths are left alone
            }
            catch (Exception) { }
        }

        public static void save(Form owner, DataGridView grid)
        {
            List<int> widths = new List<int>();
            foreach (DataGridViewColumn c in grid.Columns)
                widths.Add(c.InheritedAutoSizeMode == DataGridViewAutoSizeColumnMode.Fill ? -1 : c.Width);
            saveWidths(key(owner, grid), widths);
        }

        public static void save(Form owner, ListView list)
        {
            List<int> widths = new List<int>();
            foreach (ColumnHeader c in list.Columns) widths.Add(c.Width);
            saveWidths(key(owner, list), widths);
        }

        private static string key(Form owner, Control control)
        {
            // Without a non-blank name on both the form and the control there is no key, so
            // nothing is saved or restored for that control.
            if (owner == null || control == null
                || (owner.Name ?? "").Trim() == "" || (control.Name ?? "").Trim() == "")
                return null;
            return owner.Name.Trim() + "." + control.Name.Trim();
        }

        private static int[] loadWidths(string entryKey, int expectedCount)
        {
            if (entryKey == null) return null;
            string[] fields;
            if (!load().TryGetValue(entryKey, out fields)) return null;
            // Field 0 holds the key, so "Main.grid|120|80" has three fields and matches a control
            // with two columns.
            if (fields.Length - 1 != expectedCount) return null;        // columns changed between versions
            int[] widths = new int[expectedCount];
            for (int i = 0; i < expectedCount; i++)
                if (!int.TryParse(fields[i + 1], out widths[i])) return null;
            return widths;
        }

        private static void saveWidths(string entryKey, List<int> widths)
        {
            try
            {
                // A control with no columns writes nothing and leaves any earlier entry in place.
                if (entryKey == null || widths.Count == 0) return;
                // This is a read-modify-write of the whole file. Entries that are not replaced are
                // written back unchanged, and a write failure loses only this update.
                Dictionary<string, string[]> all = load();
                string[] fields = new string[widths.Count + 1];
                fields[0] = entryKey;
                for (int i = 0; i < widths.Count; i++) fields[i + 1] = widths[i].ToString();
                all[entryKey] = fields;

                List<string> lines = new List<string>();
                foreach (string[] f in all.Values) lines.Add(string.Join("|", f));
                Directory.CreateDirectory(DILMConnectConfig.StorageFolder);
                File.WriteAllText(storePath, string.Join("\n", lines));
            }
            catch (Exception) { }
        }

        // key -> full field array (key then widths); never throws
        private static Dictionary<string, string[]> load()
        {
            Dictionary<string, string[]> all = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            string raw;
            try { raw = File.Exists(storePath) ? File.ReadAllText(storePath) : ""; }
            catch (Exception) { return all; }
            foreach (string line in raw.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // The line is trimmed first, which strips a trailing '\r'. Width fields keep any
                // inner spaces, which int.TryParse accepts at either end of a number.
                string[] fields = line.Trim().Split(new char[] { '|' });
                if (fields.Length >= 2 && fields[0].Trim() != "")
                    all[fields[0].Trim()] = fields;
            }
            return all;
        }
    }
}
