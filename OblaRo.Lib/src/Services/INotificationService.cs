using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Messaging;

namespace OblaRo.Services {
    /// <summary>
    /// Defines an interface to send notification messages to the status bar.
    /// </summary>
    public interface INotificationService {
        /// <summary>
        /// Sends a status notification message to the status bar.
        /// </summary>
        /// <param name="notification">The notification to send.</param>
        NotificationMessage SendMessage(NotificationMessage notification);

        /// <summary>
        /// Sends a status notification message to the status bar.
        /// </summary>
        /// <param name="message">The message to send.</param>
        /// <param name="durationMilliseconds">
        /// An optional duration in milliseconds how long the message should
        /// be visible. Specify null to use the service default.
        /// </param>
        NotificationMessage SendMessage(string message, int? durationMilliseconds = null);

        /// <summary>
        /// Removes all notifications from the display.
        /// </summary>
        void ClearNotifications();

        /// <summary>
        /// Both SendMessage overloads return the NotificationMessage, which can be matched against
        /// this list. ClearNotifications removes the entries from the display.
        /// </summary>
        IReadOnlyObservableList<NotificationMessage> Notifications { get; }
        /// <summary>
        /// This is read-only here. It is used alongside Notifications as the message to show first.
        /// </summary>
        NotificationMessage TopNotification { get; }
    }
}
