/*
 * Persists each form's bounds and maximized state as one line per form name in a text file under
 * the shared storage folder. track hooks Load to restore and FormClosing to save. save reads the
 * whole store through load, replaces this form's entry and rewrites every line, so entries for
 * other forms survive. restore skips a form that has no entry or whose saved rectangle touches no
 * screen. Errors are swallowed so that placement never stops a form from opening or closing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace LMEnterpriseTiers
{
    // Remembers each form's size, location and maximized state across runs, keyed by form Name.
    public static class FormPlacement
    {
        private const string fileName = "FormPlacement.txt";

        private static string storePath
        {
            get { return Path.Combine(DILMConnectConfig.StorageFolder, fileName); }
        }

        public static void track(Form form)
        {
            form.Load += (sender, e) => { restore(form); };
            form.FormClosing += (sender, e) => { save(form); };
        }

        public static void restore(Form form)
        {
            try
            {
                string[] stored;
                if (!load().TryGetValue(form.Name, out stored))
                {
                    return;
                }
                // Fields are name|left|top|width|height|state. load guarantees at least five
                // fields, but a non-numeric one throws into the catch below and leaves the form's
                // defaults.
                int left = int.Parse(stored[1]);
                int top = int.Parse(stored[2]);
                int width = int.Parse(stored[3]);
                int height = int.Parse(stored[4]);
                // Fixed-border forms keep their designed size and take only the saved position.
                // For example, a saved 800x600 entry on a 400x300 FixedDialog yields bounds at the
                // saved left and top with a 400x300 size.
                bool sizable = form.FormBorderStyle == FormBorderStyle.Sizable
                               || form.FormBorderStyle == FormBorderStyle.SizableToolWindow;
                Rectangle bounds = new Rectangle(left, top, sizable ? width : form.Width, sizable ? height : form.Height);
                if (!isOnScreen(bounds))
                {
                    return;
                }
                form.StartPosition = FormStartPosition.Manual;
                form.Bounds = bounds;
                FormWindowState state;
                // Entries with only five fields carry no state. Maximize is reapplied only when
                // the form still allows it.
                if (stored.Length > 5 && Enum.TryParse(stored[5], out state) && state == FormWindowState.Maximized && form.MaximizeBox)
                {
                    form.WindowState = FormWindowState.Maximized;
                }
            }
            catch (Exception)
            {
                // A corrupt store entry is skipped rather than failing the form load.
            }
        }

        public static void save(Form form)
        {
            try
            {
                // A blank name has no usable key, so nothing is stored.
                if (form.Name == null || form.Name.Trim() == "")
                {
                    return;
                }
                // When maximized or minimized, RestoreBounds gives the normal-window rectangle, so
                // the maximized size isn't saved as the normal size. A minimized form is stored as
                // Normal.
                Rectangle bounds = form.WindowState == FormWindowState.Normal ? form.Bounds : form.RestoreBounds;
                FormWindowState state = form.WindowState == FormWindowState.Maximized ? FormWindowState.Maximized : FormWindowState.Normal;
                Dictionary<string, string[]> all = load();
                all[form.Name] = new string[] { form.Name, bounds.Left.ToString(), bounds.Top.ToString(), bounds.Width.ToString(), bounds.Height.ToString(), state.ToString() };
                List<string> lines = new List<string>();
                foreach (string[] entry in all.Values)
                {
                    lines.Add(string.Join("|", entry));
                }
                Directory.CreateDirectory(DILMConnectConfig.StorageFolder);
                File.WriteAllText(storePath, string.Join("\n", lines));
            }
            catch (Exception)
            {
            }
        }

        private static Dictionary<string, string[]> load()
        {
            // Keys ignore case, and a later duplicate line overwrites an earlier one.
            Dictionary<string, string[]> all = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            string raw;
            try
            {
                raw = File.Exists(storePath) ? File.ReadAllText(storePath) : "";
            }
            catch (Exception)
            {
                // An unreadable store behaves like an empty one.
                return all;
            }
            foreach (string line in raw.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = line.Trim().Split('|');
                // Lines with fewer than five fields or a blank name are dropped.
                if (parts.Length >= 5 && parts[0].Trim() != "")
                {
                    all[parts[0].Trim()] = parts;
                }
            }
            return all;
        }

        // Keep the restored window on a screen that is still attached, so moving monitors or
        // changing resolution can never leave a form off-screen and unreachable.
        private static bool isOnScreen(Rectangle bounds)
        {
            foreach (Screen screen in Screen.AllScreens)
            {
                // Partial overlap with any working area is enough to restore.
                if (screen.WorkingArea.IntersectsWith(bounds))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
