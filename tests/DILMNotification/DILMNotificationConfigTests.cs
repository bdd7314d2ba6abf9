/*
 * Walks DILMNotificationConfig through its life in one test. Settings lock after Initialize, and a
 * second Initialize starts again from the defaults. Reset unlocks the setters, and constructing a
 * NotificationManager leaves the config initialized.
 */
using System;
using System.IO;
using DILMNotification;
using Xunit;

namespace Tests.DILMNotification
{
    public class DILMNotificationConfigTests
    {
        [Fact]
        public void Settings_lock_on_first_use_and_Initialize_starts_again_from_defaults()
        {
            DILMNotificationConfig.Initialize(c => c.WithApplicationName("Tiers").WithCheckInterval(TimeSpan.FromMinutes(5)));
            Assert.Throws<InvalidOperationException>(() => DILMNotificationConfig.ApplicationName = "Other");
            Assert.EndsWith(Path.Combine("Tiers", "Notifications"), DILMNotificationConfig.DismissalStorageFolder);

            DILMNotificationConfig.Initialize(c => c.WithApplicationName("Second"));
            // Only a name was given this time, so the interval is the default and not the 5
            // minutes set before.
            Assert.Equal(TimeSpan.FromMinutes(30), DILMNotificationConfig.CheckInterval);

            DILMNotificationConfig.Reset();
            // The setter works again after Reset, and it refuses 59 seconds.
            Assert.Throws<ArgumentException>(() => DILMNotificationConfig.CheckInterval = TimeSpan.FromSeconds(59));
            new NotificationManager();
            Assert.True(DILMNotificationConfig.IsInitialized);
        }
    }
}
