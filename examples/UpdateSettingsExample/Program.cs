// Opens QuaroRix's UpdateSettingsForm for one registration against the DILM Suite API stand-in's
// data folder beside this program, then prints the preference the service saved.
// Usage: UpdateSettingsExample.exe [registrationGuid]
using System;
using System.Windows.Forms;
using DILMLicense;
using QuaroRix.Models;
using QuaroRix.Services;
using QuaroRix.UI;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        Guid registration = args.Length > 0 ? Guid.Parse(args[0]) : new Guid("6f1c2a9e-3b7d-4e51-9a0c-2d8e4f6b1a37");
        DilmSuiteApiClient.Configure("DILMSuiteData", null);

        using (var form = new UpdateSettingsForm(registration))
        {
            if (form.ShowDialog() != DialogResult.OK)
            {
                Console.WriteLine("Cancelled; nothing was saved.");
                return;
            }
        }

        UpdatePreference saved = new UpdateManager().GetPreferenceAsync(registration).Result;
        Console.WriteLine("Saved preference {0} for registration {1}: channel '{2}' (id {3}), automatic checks {4}, every {5} hours.",
            saved.UpdatePreferenceId, saved.ProductRegistrationGuid, saved.ChannelName, saved.UpdateChannelId,
            saved.AutoCheckEnabled ? "on" : "off", saved.CheckIntervalHours);
    }
}
