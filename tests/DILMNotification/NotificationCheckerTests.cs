/*
 * Tests NotificationChecker against notices served from JSON by TestData.ServeApi, with each
 * notice built by the Notice helper. The tests fix which notices a check returns and in what
 * order. They also fix which of those count as active: not dismissed, and not an update notice for
 * the version being run. Lists already handed out must stay as they were when notices are
 * dismissed later.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using DILMNotification;
using Xunit;

namespace Tests.DILMNotification
{
    public class NotificationCheckerTests
    {
        /// <summary>
        /// CreatedAt puts the id in a single-digit day, so ids must stay between 1 and 9. A higher
        /// id also means a newer notice.
        /// </summary>
        private static string Notice(int id, string product, string title, string actionUrl = null,
            int scopePriority = 1, int priority = 1, string start = null, string end = null) =>
            $@"{{ ""NotificationId"": {id}, ""ProductName"": ""{product}"", ""NotificationTypeId"": 1, ""Title"": ""{title}"",
                 ""ActionUrl"": {(actionUrl == null ? "null" : $@"""{actionUrl}""")}, ""ScopePriority"": {scopePriority},
                 ""Priority"": {priority}, ""StartDate"": {(start == null ? "null" : $@"""{start}""")},
                 ""EndDate"": {(end == null ? "null" : $@"""{end}""")}, ""CreatedAt"": ""2026-01-0{id}T00:00:00+00:00"" }}";

        [Fact]
        public async Task Check_lists_the_products_live_notices_without_dismissed_or_installed_updates()
        {
            TestData.RestartDismissalTracker(TestData.NewFolder());
            TestData.ServeApi(("notifications.json", "[" + string.Join(",",
                Notice(1, "Tiers", "Welcome", priority: 2),
                Notice(2, "", "For every product", scopePriority: 2),
                Notice(3, "Tiers", "Dismissed one"),
                Notice(4, "Tiers", "Tiers 1.0.0.0 is now available!", "quarorix://update"),
                Notice(5, "Tiers", "Tiers 2.0.0.0 is now available!", "quarorix://update"),
                Notice(6, "Other", "Another product's notice"),
                Notice(7, "Tiers", "Expired", end: "2020-01-01T00:00:00+00:00"),
                Notice(8, "Tiers", "Not yet", start: "2999-01-01T00:00:00+00:00")) + "]"));
            DismissalTracker.Dismiss("notif_3");

            var checker = new NotificationChecker("Tiers", "1.0.0.0", Guid.Empty);
            NotificationEventArgs raised = null;
            checker.NewNotificationsAvailable += (s, e) => raised = e;
            NotificationFetchResult result = await checker.CheckNowAsync();

            Assert.Equal(NotificationFetchStatus.Success, result.Status);
            // Another product's notice and those outside their date range (7, 8) are dropped. The
            // rest are sorted by ScopePriority, then Priority, then newest first. Scope 1 at
            // priority 1 gives 5, 4, 3, then notice 1 at priority 2 follows, and notice 2 comes
            // last with scope 2.
            Assert.Equal(new[] { 5, 4, 3, 1, 2 }, result.Notifications.Select(n => n.NotificationId));
            Assert.Equal(new[] { 1, 2, 5 }, checker.LastActiveNotifications.Select(n => n.NotificationId));
            Assert.Equal(new[] { 1, 2, 5 }, raised.ActiveNotifications.Select(n => n.NotificationId));
        }

        [Fact]
        public async Task Dismissing_leaves_the_lists_already_handed_out_as_they_were()
        {
            TestData.RestartDismissalTracker(TestData.NewFolder());
            TestData.ServeApi(("notifications.json", "[" + Notice(1, "Tiers", "One") + "," + Notice(2, "Tiers", "Two") + "]"));
            var checker = new NotificationChecker("Tiers", "1.0.0.0", Guid.Empty);
            NotificationEventArgs raised = null;
            checker.NotificationsChecked += (s, e) => raised = e;
            await checker.CheckNowAsync();

            foreach (Notification notice in checker.LastActiveNotifications)
                checker.DismissNotification(notice);

            Assert.Empty(checker.LastActiveNotifications);
            // The list passed to NotificationsChecked keeps both notices in check order: 2 before
            // 1, the newer one first at equal priorities.
            Assert.Equal(new[] { 2, 1 }, raised.ActiveNotifications.Select(n => n.NotificationId));
        }

        [Fact]
        public async Task Check_with_no_notices_file_is_NoNotifications()
        {
            // ServeApi with no files means there is no notifications.json. That is reported as
            // NoNotifications, which still counts as Success.
            TestData.ServeApi();
            NotificationFetchResult result = await new NotificationChecker("Tiers", "1.0.0.0", Guid.Empty).CheckNowAsync();
            Assert.Equal(NotificationFetchStatus.NoNotifications, result.Status);
            Assert.True(result.Success);
        }
    }
}
