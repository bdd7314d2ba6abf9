/*
 * Checks the update checker against channel and release lists served from a local API folder. A
 * release counts only if its product matches and it is in the registration's channel, and the
 * newest one is picked. Its mandatory flag decides which event is raised. Failures come back as
 * statuses with `CheckError` raised, and they also cover an API that is missing or not configured.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using DILMLicense;
using QuaroRix.Models;
using QuaroRix.Services;
using Xunit;

namespace Tests.QuaroRix
{
    public class UpdateCheckerTests
    {
        /// <summary>
        /// Stable is the default channel; beta is only used by a registration that has chosen it.
        /// </summary>
        private const string Channels = @"[ { ""UpdateChannelId"": 1, ""ChannelName"": ""stable"", ""IsDefault"": true },
                                           { ""UpdateChannelId"": 2, ""ChannelName"": ""beta"" } ]";

        /// <summary>
        /// The releases are, in order: two Tiers stable releases, a newer Tiers beta release, and a
        /// much newer release of another product with no channel.
        /// </summary>
        private static string Releases(bool mandatory) => $@"[
            {{ ""ProductReleaseId"": 1, ""ProductName"": ""Tiers"", ""VersionString"": ""1.1.0.0"", ""UpdateChannel"": ""stable"" }},
            {{ ""ProductReleaseId"": 2, ""ProductName"": ""Tiers"", ""VersionString"": ""1.2.0.0"", ""UpdateChannel"": ""stable"", ""IsMandatory"": {(mandatory ? "true" : "false")} }},
            {{ ""ProductReleaseId"": 3, ""ProductName"": ""Tiers"", ""VersionString"": ""1.3.0.0"", ""UpdateChannel"": ""beta"" }},
            {{ ""ProductReleaseId"": 4, ""ProductName"": ""Other"", ""VersionString"": ""9.0.0.0"" }} ]";

        [Fact]
        public async Task Check_answers_from_the_newest_release_in_the_registrations_channel()
        {
            TestData.ServeApi(("channels.json", Channels), ("releases.json", Releases(false)));
            // An empty registration id has no saved preference, so the default stable channel is
            // used.
            var checker = new UpdateChecker("Tiers", "1.1.0.0", Guid.Empty);
            UpdateEventArgs available = null;
            checker.UpdateAvailable += (s, e) => available = e;

            UpdateCheckResult result = await checker.CheckNowAsync();
            Assert.Equal(UpdateCheckStatus.UpdateAvailable, result.Status);
            Assert.Equal(2, result.UpdateInfo.ProductReleaseId);
            Assert.Equal(new Version(1, 2, 0, 0), result.UpdateInfo.Version);
            // The event carries the very result object that `CheckNowAsync` returns.
            Assert.Same(result, available.Result);

            Assert.Equal(UpdateCheckStatus.UpToDate, (await new UpdateChecker("Tiers", "1.2.0.0", Guid.Empty).CheckNowAsync()).Status);

            Guid beta = Guid.NewGuid();
            // Saving a beta preference for a new registration id makes the same running version
            // see release 3.
            await new UpdateManager().SavePreferenceAsync(new UpdatePreference { ProductRegistrationGuid = beta, UpdateChannelId = 2, ChannelName = "beta" });
            Assert.Equal(3, (await new UpdateChecker("Tiers", "1.2.0.0", beta).CheckNowAsync()).UpdateInfo.ProductReleaseId);
        }

        [Fact]
        public async Task A_mandatory_release_raises_MandatoryUpdateRequired()
        {
            TestData.ServeApi(("channels.json", Channels), ("releases.json", Releases(true)));
            var checker = new UpdateChecker("Tiers", "1.1.0.0", Guid.Empty);
            bool mandatory = false, optional = false;
            checker.MandatoryUpdateRequired += (s, e) => mandatory = true;
            checker.UpdateAvailable += (s, e) => optional = true;

            // A mandatory newest release raises only the mandatory event and not
            // `UpdateAvailable`.
            Assert.Equal(UpdateCheckStatus.MandatoryUpdateAvailable, (await checker.CheckNowAsync()).Status);
            Assert.True(mandatory);
            Assert.False(optional);
        }

        [Fact]
        public async Task Failures_come_back_as_statuses_and_raise_CheckError()
        {
            // Only a releases file with broken JSON is served, which gives a query error rather
            // than a connection error.
            TestData.ServeApi(("releases.json", "{ not json"));
            var checker = new UpdateChecker("Tiers", "1.1.0.0", Guid.Empty);
            UpdateEventArgs error = null;
            checker.CheckError += (s, e) => error = e;
            Assert.Equal(UpdateCheckStatus.QueryError, (await checker.CheckNowAsync()).Status);
            Assert.False(error.Result.Success);

            // Configuring the client with a folder that does not exist gives a connection error.
            DilmSuiteApiClient.Configure(System.IO.Path.Combine(TestData.NewFolder(), "missing"), null);
            Assert.Equal(UpdateCheckStatus.ConnectionError, (await checker.CheckNowAsync()).Status);

            // Clearing the client's private static data folder through reflection puts it back to
            // unconfigured, which gives a status with an error message.
            typeof(DilmSuiteApiClient).GetField("_dataFolder", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            UpdateCheckResult result = await checker.CheckNowAsync();
            Assert.Equal(UpdateCheckStatus.NotConfigured, result.Status);
            Assert.NotNull(result.ErrorMessage);
        }
    }
}
