using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DILMNotification
{
    /// <summary>
    /// Drop-down list of notices: title, message, an action link and a dismiss link each, unread
    /// ones in bold on a tinted background. Clicking a notice marks it read.
    /// </summary>
    public class NotificationPanel : UserControl
    {
        private readonly List<Notification> _notifications = new List<Notification>();
        private readonly FlowLayoutPanel _list;

        public event EventHandler<Notification> NotificationDismissed;
        public event EventHandler<Notification> NotificationMarkedAsRead;
        public event EventHandler<Notification> ActionClicked;

        /// <summary>True while the panel lists at least one notice.</summary>
        public bool HasNotifications => _notifications.Count > 0;

        public NotificationPanel()
        {
            BorderStyle = BorderStyle.FixedSingle;
            BackColor = Color.White;
            Size = new Size(320, 350);
            _list = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true
            };
            var header = new Label
            {
                Dock = DockStyle.Top,
                Height = 26,
                Padding = new Padding(6, 0, 0, 0),
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Text = "Notifications"
            };
            Controls.Add(_list);
            Controls.Add(header);
        }

        /// <summary>Replaces the listed notices.</summary>
        public void SetNotifications(List<Notification> notifications)
        {
            _notifications.Clear();
            if (notifications != null)
                _notifications.AddRange(notifications);
            Render();
        }

        /// <summary>Marks an unread notice read and tells the host, which recounts its badge.</summary>
        internal void OpenNotification(Notification notification)
        {
            if (notification.IsRead)
                return;
            DismissalTracker.MarkAsRead(notification);
            Render();
            NotificationMarkedAsRead?.Invoke(this, notification);
        }

        /// <summary>Takes the notice off the panel before the host dismisses it for good.</summary>
        internal void DismissNotification(Notification notification)
        {
            _notifications.Remove(notification);
            Render();
            NotificationDismissed?.Invoke(this, notification);
        }

        /// <summary>The host handles its own links (quarorix://); a web link opens in the browser.</summary>
        internal void RunAction(Notification notification)
        {
            ActionClicked?.Invoke(this, notification);
            if (notification.ActionUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                notification.ActionUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    Process.Start(notification.ActionUrl);
                }
                catch (Exception)
                {
                    // No browser to hand the link to; the panel stays as it is.
                }
            }
        }

        private void Render()
        {
            _list.SuspendLayout();
            foreach (Control old in _list.Controls.Cast<Control>().ToList())
                old.Dispose();
            if (_notifications.Count == 0)
                _list.Controls.Add(new Label { AutoSize = true, Margin = new Padding(6), ForeColor = Color.Gray, Text = "No notifications." });
            foreach (Notification notification in _notifications)
                _list.Controls.Add(CreateItem(notification));
            _list.ResumeLayout();
        }

        /// <summary>
        /// Both re-render the list, which disposes the link or label whose click is still being
        /// handled, so the work waits until that click has returned.
        /// </summary>
        private void Later(Action action)
        {
            if (IsHandleCreated)
                BeginInvoke(action);
            else
                action();
        }

        private Control CreateItem(Notification notification)
        {
            int width = _list.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 6;
            bool read = notification.IsRead;
            var item = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                MinimumSize = new Size(width, 0),
                Margin = new Padding(2),
                Padding = new Padding(4),
                BackColor = read ? Color.White : Color.AliceBlue,
                Cursor = Cursors.Hand
            };
            var title = new Label
            {
                Name = "lblTitle",
                AutoSize = true,
                MaximumSize = new Size(width - 10, 0),
                ForeColor = NotificationBadge.ColorFor(notification.Type),
                Font = new Font("Segoe UI", 9F, read ? FontStyle.Regular : FontStyle.Bold),
                Text = notification.Title
            };
            var message = new Label
            {
                Name = "lblMessage",
                AutoSize = true,
                MaximumSize = new Size(width - 10, 0),
                Text = notification.Message
            };
            var links = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            if (notification.HasAction)
            {
                var action = new LinkLabel { Name = "lnkAction", AutoSize = true, Text = notification.ActionDisplayText };
                action.LinkClicked += (s, e) => RunAction(notification);
                links.Controls.Add(action);
            }
            var dismiss = new LinkLabel { Name = "lnkDismiss", AutoSize = true, Text = "Dismiss" };
            dismiss.LinkClicked += (s, e) => Later(() => DismissNotification(notification));
            links.Controls.Add(dismiss);

            item.Controls.AddRange(new Control[] { title, message, links });
            EventHandler open = (s, e) => Later(() => OpenNotification(notification));
            item.Click += open;
            title.Click += open;
            message.Click += open;
            return item;
        }
    }
}
