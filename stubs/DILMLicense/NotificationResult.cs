// Stand-in for the maker's notification DTO: one notice as the DILM Suite API returns it.
using System;

namespace DILMLicense
{
    public class NotificationResult
    {
        public int NotificationId { get; set; }
        public int NotificationScopeId { get; set; }
        public string ScopeName { get; set; }
        public int NotificationTypeId { get; set; }
        public string NotificationTypeName { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public string ActionUrl { get; set; }
        public string ActionText { get; set; }
        public int Priority { get; set; }
        public DateTimeOffset? StartDate { get; set; }
        public DateTimeOffset? EndDate { get; set; }
        public DateTimeOffset CreatedAt { get; set; }
        public int ScopePriority { get; set; }
    }
}
