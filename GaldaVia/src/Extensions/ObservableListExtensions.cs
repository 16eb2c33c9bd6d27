using System.Windows.Data;
using OblaRo.Collections;

namespace OblaRo.Extensions;

public static class ObservableListExtensions
{
	/// <summary>
	/// Lets WPF views take the list's changes from any thread (the list is its own lock), or stops
	/// that again.
	/// </summary>
	public static void SetViewSynchronizationEnabled<T>(this IReadOnlyObservableList<T> collection, bool isEnabled)
	{
		if (isEnabled)
			BindingOperations.EnableCollectionSynchronization(collection, collection);
		else
			BindingOperations.DisableCollectionSynchronization(collection);
	}
}
