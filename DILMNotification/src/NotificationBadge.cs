using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DILMNotification
{
    /// <summary>
    /// Small status-strip badge: the number of unread notices on a dot coloured by the highest
    /// severity among them, and nothing at zero. A click raises BadgeClicked.
    /// </summary>
    public class NotificationBadge : Control
    {
        /// <summary>Raised when the badge is clicked; the host opens or closes its NotificationPanel.</summary>
        public event EventHandler BadgeClicked;

        /// <summary>Fill of the dot behind the count.</summary>
        internal Color BadgeColor { get; private set; }

        public NotificationBadge()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            Size = new Size(28, 20);
            Cursor = Cursors.Hand;
            Font = new Font("Segoe UI", 7.5F, FontStyle.Bold);
            Text = "";
        }

        /// <summary>Shows the unread count of the given notices, coloured by the worst unread one.</summary>
        public void UpdateFromNotifications(List<Notification> notifications)
        {
            int unread = DismissalTracker.GetUnreadCount(notifications);
            Text = unread == 0 ? "" : unread > 99 ? "99+" : unread.ToString();
            if (unread > 0)
                BadgeColor = ColorFor((NotificationType)notifications.Where(n => !n.IsRead).Max(n => n.NotificationTypeId));
            Invalidate();
        }

        /// <summary>The colour a severity is shown in, by the badge and by NotificationPanel.</summary>
        internal static Color ColorFor(NotificationType type)
        {
            switch (type)
            {
                case NotificationType.Critical: return Color.DarkRed;
                case NotificationType.Error: return Color.Firebrick;
                case NotificationType.Warning: return Color.DarkOrange;
                default: return Color.FromArgb(0, 120, 212);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (Text == "")
                return;
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var dot = new Rectangle(1, 1, Width - 3, Height - 3);
            using (var brush = new SolidBrush(BadgeColor))
                e.Graphics.FillEllipse(brush, dot);
            TextRenderer.DrawText(e.Graphics, Text, Font, dot, Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            BadgeClicked?.Invoke(this, EventArgs.Empty);
        }
    }
}
