/*
 * Tests that the dismissed and read marks kept by the static DismissalTracker outlast
 * TestData.RestartDismissalTracker on the same folder. Each test takes a fresh folder from
 * TestData.NewFolder, so marks left by other tests cannot leak in. The last test writes a storage
 * file by hand and expects the tracker to ignore its contents.
 */
using System.Collections.Generic;
using System.IO;
using DILMNotification;
using Xunit;

namespace Tests.DILMNotification
{
    public class DismissalTrackerTests
    {
        [Fact]
        public void Dismissals_survive_a_restart_and_can_be_undone()
        {
            string folder = TestData.NewFolder();
            TestData.RestartDismissalTracker(folder);
            DismissalTracker.Dismiss("notif_1");
            DismissalTracker.Dismiss("notif_2");
            DismissalTracker.Undismiss("notif_2");

            TestData.RestartDismissalTracker(folder);
            Assert.True(DismissalTracker.IsDismissed("notif_1"));
            Assert.False(DismissalTracker.IsDismissed("notif_2"));
            // The test relies on notice ids matching the "notif_" keys. With notif_1 dismissed,
            // only notice 2 is left.
            Assert.Equal(new[] { 2 }, FilterIds(DismissalTracker.FilterDismissed(new[] { new Notification { NotificationId = 1 }, new Notification { NotificationId = 2 } })));

            DismissalTracker.ClearAll();
            TestData.RestartDismissalTracker(folder);
            // ClearAll has to reach the stored file as well, since the count is still 0 after the
            // restart.
            Assert.Equal(0, DismissalTracker.DismissedCount);
        }

        [Fact]
        public void Read_state_counts_unread_and_survives_a_restart()
        {
            string folder = TestData.NewFolder();
            TestData.RestartDismissalTracker(folder);
            var notices = new List<Notification> { new Notification { NotificationId = 1 }, new Notification { NotificationId = 2 }, new Notification { NotificationId = 3 } };
            DismissalTracker.MarkAsRead(notices[0]);
            DismissalTracker.MarkAsRead(notices[1]);
            DismissalTracker.MarkAsUnread(notices[1]);

            TestData.RestartDismissalTracker(folder);
            Assert.True(notices[0].IsRead);
            Assert.False(notices[1].IsRead);
            // Notice 1 stays read and notice 2 was marked read and then unread, so 3 - 1 = 2
            // notices remain unread.
            Assert.Equal(2, DismissalTracker.GetUnreadCount(notices));

            DismissalTracker.ClearAllRead();
            // ClearAllRead drops the last read mark, so all three notices count as unread again.
            Assert.Equal(3, DismissalTracker.GetUnreadCount(notices));
        }

        [Fact]
        public void A_file_that_cannot_be_decrypted_loads_as_empty()
        {
            string folder = TestData.NewFolder();
            // The file holds plain JSON naming notif_1, not what the tracker writes itself, and
            // the test expects it to load as an empty list.
            File.WriteAllText(Path.Combine(folder, "dismissals.dat"), "[\"notif_1\"]");
            TestData.RestartDismissalTracker(folder);
            Assert.False(DismissalTracker.IsDismissed("notif_1"));
        }

        private static List<int> FilterIds(List<Notification> notices) => notices.ConvertAll(n => n.NotificationId);
    }
}
