/*
 * Checks how update notices are filtered against the running version. An update notice is
 * recognised by its update action link and a version in its title. Of those, only the newest one
 * above the running version survives. Other notices keep their places, and a kept update ends up
 * after them.
 */
using System.Collections.Generic;
using System.Linq;
using DILMNotification;
using Xunit;

namespace Tests.DILMNotification
{
    public class UpdateNotificationFilterTests
    {
        /// <summary>
        /// The action link has mixed case here while other notices use lower case, which shows that
        /// update links are matched regardless of case.
        /// </summary>
        private static Notification Update(int id, string version) =>
            new Notification { NotificationId = id, Title = "Tiers " + version + " is now available!", ActionUrl = "QuaroRix://update" };

        [Fact]
        public void Keeps_other_notices_and_only_the_newest_update_above_the_running_version()
        {
            var notices = new List<Notification>
            {
                new Notification { NotificationId = 1, Title = "News", ActionUrl = "https://example.com" },
                Update(2, "4.1.0.0"),
                Update(3, "4.2.0.0"),
                Update(4, "4.1.0.5"),
                new Notification { NotificationId = 5, Title = "A new version is out", ActionUrl = "quarorix://update" }
            };

            Assert.Equal(new[] { 1, 5, 3 }, UpdateNotificationFilter.FilterUpdateNotifications(notices, "4.1.0.0").Select(n => n.NotificationId));
            Assert.Equal(new[] { 1, 5 }, UpdateNotificationFilter.FilterUpdateNotifications(notices, "4.2.0.0").Select(n => n.NotificationId));
            // A version that can't be read filters nothing.
            Assert.Equal(5, UpdateNotificationFilter.FilterUpdateNotifications(notices, "dev").Count);
        }
    }
}
