using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using QuaroRix.Models;
using QuaroRix.Services;
using Xunit;

namespace Tests.QuaroRix
{
    public class UpdateManagerTests
    {
        [Fact]
        public async Task A_saved_preference_reads_back_and_others_get_the_defaults()
        {
            TestData.ServeApi();
            var manager = new UpdateManager();
            Guid registration = Guid.NewGuid();
            UpdatePreference preference = await manager.GetPreferenceAsync(registration);
            // Id 0 marks a default that has not been stored yet.
            Assert.Equal(0, preference.UpdatePreferenceId);
            Assert.Equal("stable", preference.ChannelName);

            preference.ChannelName = "beta";
            preference.UpdateChannelId = 2;
            preference.CheckIntervalHours = 6;
            Assert.True(await manager.SavePreferenceAsync(preference));
            preference.AutoCheckEnabled = false;
            // Saving the same registration again is expected to update the stored record rather
            // than add a second one.
            Assert.True(await manager.SavePreferenceAsync(preference));
            // Saving another registration checks that it does not overwrite this one.
            Assert.True(await manager.SavePreferenceAsync(UpdatePreference.CreateDefault(Guid.NewGuid())));

            UpdatePreference saved = await manager.GetPreferenceAsync(registration);
            // This registration was the first stored in the fresh folder, so the test expects id
            // 1.
            Assert.Equal(1, saved.UpdatePreferenceId);
            Assert.Equal("beta", saved.ChannelName);
            Assert.Equal(6, saved.CheckIntervalHours);
            Assert.False(saved.AutoCheckEnabled);
        }

        [Fact]
        public async Task History_entries_are_appended()
        {
            string folder = TestData.ServeApi();
            var manager = new UpdateManager();
            await manager.RecordHistoryAsync(Guid.Empty, 7, "1.1.0.0", "downloading");
            await manager.RecordHistoryAsync(Guid.Empty, 7, "1.1.0.0", "failed", "hash");

            // The file is read directly to check that both entries were appended in call order.
            JArray history = JArray.Parse(File.ReadAllText(Path.Combine(folder, "history.json")));
            Assert.Equal(new[] { "downloading", "failed" }, history.Select(h => (string)h["Status"]));
            Assert.Equal("hash", (string)history[1]["ErrorMessage"]);
        }
    }
}
