/*
 * Checks the notification badge and panel against two notices, one Info and one Critical with an
 * action link. Each test restarts the dismissal tracker on a new folder, so read and dismissed
 * state starts empty. The badge is refreshed after each `DismissalTracker.MarkAsRead`, and its
 * count and colour change to match. The panel raises its read, dismiss and action events as the
 * test drives it.
 */
using System.Collections.Generic;
using System.Drawing;
using DILMNotification;
using Xunit;

namespace Tests.DILMNotification
{
    public class NotificationControlsTests
    {
        /// <summary>
        /// A new list is built on each call, so one test's changes to these notices never reach
        /// another test.
        /// </summary>
        private static List<Notification> Notices() => new List<Notification>
        {
            new Notification { NotificationId = 1, NotificationTypeId = (int)NotificationType.Info, Title = "One" },
            new Notification { NotificationId = 2, NotificationTypeId = (int)NotificationType.Critical, Title = "Two", ActionUrl = "quarorix://update" }
        };

        [Fact]
        public void Badge_counts_unread_coloured_by_the_worst_unread_and_shows_nothing_at_zero()
        {
            // The tracker is static, so without a restart, notices marked read in an earlier test
            // would lower the badge count here.
            TestData.RestartDismissalTracker(TestData.NewFolder());
            var notices = Notices();
            var badge = new NotificationBadge();

            // Both notices are unread, so the text is "2" and the colour is dark red because the
            // Critical notice is the worst unread one.
            badge.UpdateFromNotifications(notices);
            Assert.Equal("2", badge.Text);
            Assert.Equal(Color.DarkRed, badge.BadgeColor);

            // Once the Critical notice is read, only the Info one is counted, and the colour falls
            // back to the Info colour.
            DismissalTracker.MarkAsRead(notices[1]);
            badge.UpdateFromNotifications(notices);
            Assert.Equal("1", badge.Text);
            Assert.Equal(NotificationBadge.ColorFor(NotificationType.Info), badge.BadgeColor);

            DismissalTracker.MarkAsRead(notices[0]);
            badge.UpdateFromNotifications(notices);
            // With no unread notices the badge shows an empty string rather than "0".
            Assert.Equal("", badge.Text);
        }

        [Fact]
        public void Panel_marks_read_dismisses_and_raises_actions()
        {
            TestData.RestartDismissalTracker(TestData.NewFolder());
            var notices = Notices();
            var panel = new NotificationPanel();
            var read = new List<int>();
            var dismissed = new List<int>();
            var actions = new List<int>();
            panel.NotificationMarkedAsRead += (s, n) => read.Add(n.NotificationId);
            panel.NotificationDismissed += (s, n) => dismissed.Add(n.NotificationId);
            panel.ActionClicked += (s, n) => actions.Add(n.NotificationId);
            panel.SetNotifications(notices);

            // The same notice is opened twice but raises the read event only once, so opening an
            // already-read notice stays silent.
            panel.OpenNotification(notices[0]);
            panel.OpenNotification(notices[0]);
            Assert.Equal(new[] { 1 }, read);
            Assert.True(DismissalTracker.IsRead(notices[0]));

            // Only the notice with an action link is run here, and the event reports its id, 2.
            panel.RunAction(notices[1]);
            Assert.Equal(new[] { 2 }, actions);

            // One notice is still left after the first dismissal, so the panel reports it still
            // has notifications until both are gone.
            panel.DismissNotification(notices[0]);
            Assert.True(panel.HasNotifications);
            panel.DismissNotification(notices[1]);
            Assert.Equal(new[] { 1, 2 }, dismissed);
            Assert.False(panel.HasNotifications);
        }

        [Fact]
        public void Highest_severity_is_the_largest_type_id()
        {
            // Critical is expected here because it has the larger type id of the two notices.
            Assert.Equal(NotificationType.Critical, NotificationFetchResult.CreateSuccess(Notices()).HighestSeverity);
        }
    }
}
