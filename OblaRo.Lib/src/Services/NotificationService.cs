/*
 * Keeps the main window's notifications in a list, with the newest at the end as the top
 * notification. Sending appends a message and subscribes to its Expired event, unless it has
 * already expired. Each send, clear or expiry runs a pass through TaskHelper.RunChecked. That pass
 * trims expired messages off the end of the list, then raises change notices for HasNotification
 * and TopNotification. An expired message lower in the list stays until every message above it has
 * expired, or until the list is cleared.
 */
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Threading;
using System;
using OblaRo.Messaging;

namespace OblaRo.Services
{
    /// <summary>
    /// Defines a service that shows notifications in the main window.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(INotificationService))]
    public class NotificationService : ServiceBase, INotificationService
    {
        public NotificationService(Lazy<IOblaRoContext> oblaRoContext)
            : base(oblaRoContext)
        {
            NotificationsInternal = new ObservableList<NotificationMessage>();
        }

        public void ClearNotifications()
        {
            NotificationsInternal.Clear();
            OnMessagesChanged();
        }

        public NotificationMessage SendMessage(NotificationMessage notification)
        {
            Guard.IsNotNull(notification, nameof(notification));

            // A message that has already expired is returned without being listed or subscribed
            // to.
            if (notification.IsExpired)
                return notification;

            notification.Expired += HandleMessageExpired;
            NotificationsInternal.Add(notification);
            OnMessagesChanged();

            return notification;
        }

        public NotificationMessage SendMessage(string message, int? durationMilliseconds = null)
        {
            // When no duration is given,
            // NotificationMessage.DefaultNotificationDurationMilliseconds is used.
            var notification = durationMilliseconds.HasValue
                ? new NotificationMessage(message, durationMilliseconds.Value)
                : new NotificationMessage(message, NotificationMessage.DefaultNotificationDurationMilliseconds);
            SendMessage(notification);
            return notification;
        }

        private void OnMessagesChanged()
        {
            TaskHelper.RunChecked(() =>
            {
                // The trim runs in a notification suspension scope and holds the list's SyncRoot
                // lock, so the scan and the copy see the same items.
                using (NotificationsInternal.BeginNotifySuspensionScope(false))
                {
                    using (TimedLocker.Lock(NotificationsInternal.SyncRoot))
                    {
                        var messages = NotificationsInternal.ReadOnly;
                        // Walks back from the newest message to the first unexpired one. For
                        // example, with 5 messages where the last 2 have expired, i stops at 2 and
                        // 3 messages remain.
                        int i = messages.Count - 1;
                        for (; i >= 0; i--)
                        {
                            if (!messages[i].IsExpired)
                                break;
                        }

                        // The list is only rewritten when something was trimmed. If every message
                        // has expired, i ends at -1 and the list becomes empty.
                        if (i < messages.Count - 1)
                        {
                            int remaining = i + 1;
                            var array = new NotificationMessage[remaining];
                            NotificationsInternal.CopyTo(array, 0, remaining);
                            NotificationsInternal.SetItems(array.ToReadOnly());
                        }
                    }
                }

                OnPropertyChanged(nameof(HasNotification));
                OnPropertyChanged(nameof(TopNotification));
            });
        }

        private void HandleMessageExpired(object sender, EventArgs e)
        {
            var notification = (NotificationMessage)sender;
            // The handler unsubscribes first, so each message's expiry triggers this handler only
            // once.
            notification.Expired -= HandleMessageExpired;
            OnMessagesChanged();
        }

        protected ObservableList<NotificationMessage> NotificationsInternal { get; }
        public IReadOnlyObservableList<NotificationMessage> Notifications => NotificationsInternal;

        public bool HasNotification => TopNotification != null;

        /// <summary>
        /// Returns the last item in the list, which is the newest message, or null when the list is
        /// empty.
        /// </summary>
        public NotificationMessage TopNotification
        {
            get
            {
                var messages = NotificationsInternal.ReadOnly;
                if (messages.Count == 0)
                    return null;
                int top = messages.Count - 1;
                return messages[top];
            }
        }
    }
}
