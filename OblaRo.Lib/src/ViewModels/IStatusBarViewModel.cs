using OblaRo.Collections;
using OblaRo.Messaging;
using OblaRo.Services;

namespace OblaRo.ViewModels;

/// <summary>
/// An interface to a view-providing model that contains various status indicators for the current work.
/// </summary>
public interface IStatusBarViewModel : IViewModel
{
	/// <summary>
	/// Marks all remaining notifications as read.
	/// </summary>
	void MarkNotificationsRead();

	/// <summary>
	/// Removes all notifications.
	/// </summary>
	void ClearNotifications();

	/// <summary>
	/// Gets a collection of notifications.
	/// </summary>
	IReadOnlyObservableList<NotificationMessage> Notifications { get; }

	/// <summary>
	/// Gets top notification.
	/// </summary>
	NotificationMessage TopNotification { get; }

	/// <summary>
	/// Gets a service for key press hooks on Windows.
	/// </summary>
	IKeyHookService KeyHookService { get; }
}
