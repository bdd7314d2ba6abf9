using System;
using System.IO;
using System.Reflection;
using DILMLicense;
using DILMNotification;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Fresh folders for the static stores and the DILM Suite API stand-in.</summary>
    internal static class TestData
    {
        internal static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "lmtiers-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Points the stand-in at a new data folder holding the given JSON files.</summary>
        internal static string ServeApi(params (string file, string json)[] files)
        {
            string folder = NewFolder();
            foreach (var (file, json) in files)
                File.WriteAllText(Path.Combine(folder, file), json);
            DilmSuiteApiClient.Configure(folder, null);
            return folder;
        }

        /// <summary>DismissalTracker keeps its sets for the process; this drops them, as a restart would.</summary>
        internal static void RestartDismissalTracker(string storageFolder)
        {
            DILMNotificationConfig.Initialize(c => c.WithDismissalStorageFolder(storageFolder));
            foreach (string field in new[] { "_dismissedKeys", "_readKeys" })
                typeof(DismissalTracker).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }
    }
}
