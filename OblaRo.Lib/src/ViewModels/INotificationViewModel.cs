using OblaRo.Threading;

namespace OblaRo.ViewModels;

/// <summary>
/// An interface for a view-providing model that represents a notification.
/// </summary>
public interface INotificationViewModel : IViewModel, ICanUndo
{
	/// <summary>
	/// Marks the user as having viewed this notification.
	/// </summary>
	void MarkAsRead();

	/// <summary>
	/// Cancels whatever work underlies this notification.
	/// </summary>
	void Cancel();

	/// <summary>
	/// Gets or sets the work underlying this notification.
	/// </summary>
	IWork Work { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether the context has removed this notification.
	/// </summary>
	bool IsRemoved { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether this notification has been read.
	/// </summary>
	bool IsRead { get; set; }
}
