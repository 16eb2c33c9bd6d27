using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels.MediaTrees;

namespace OblaRo.ViewModels;

/// <summary>
/// An interface for a context service with regard to a relational database filtering media-focused
/// prospects. You should usually use this interface instead of IMediaTreeContext when no Refilter method is needed.
/// </summary>
public interface IMediaTreeContextBase : ITreeContext, IHasDispatcher
{
	/// <summary>
	/// Registers the handling method for a request to insert records into
	/// the top of the root.
	/// </summary>
	void RegisterRootInsertionHandler(Func<IReadOnlyArray<IRecord>, CancellationToken, Task> handler);

	/// <summary>
	/// Registers the handling method for a request to delete records at the top of the root.
	/// </summary>
	void RegisterRootDeletionHandler(Func<IReadOnlyArray<int>, CancellationToken, Task> handler);

	/// <summary>
	/// Creates an edit record model for records of the given case/cocounsel context.
	/// </summary>
	IEditRecordViewModel CreateEditRecordModel(ICaseContext caseContext);

	/// <summary>
	/// Gets a view model for viewing and modifying columnar summary information.
	/// </summary>
	IMediaSummaryViewModel CreateSummaryModel();

	/// <summary>
	/// Clears the expanded states associated within this context.
	/// </summary>
	void ClearExpandedStates();

	/// <summary>
	/// Determines whether a given node is expanded within this context.
	/// </summary>
	/// <param name="node">The node to check.</param>
	/// <returns>True if the node is expanded.</returns>
	bool IsExpanded(ITreeRecordViewModel node);

	/// <summary>
	/// Sets the expanded state of the view model, saving it within this context.
	/// </summary>
	/// <param name="node">The node to save the expanded state of.</param>
	void SaveExpandedState(ITreeRecordViewModel node);

	/// <summary>
	/// Sets the expanded state for all of the given records to the given value.
	/// </summary>
	void SetExpandedState(IReadOnlyArray<IRecord> records, bool isExpanded);

	/// <summary>
	/// Gets the settings currently backing this context.
	/// </summary>
	MediaTreeSettings Settings { get; }

	/// <summary>
	/// Gets the display name of this context.
	/// </summary>
	string DisplayName { get; }
}

/// <summary>
/// The media tree context of a root holding records of type TRootData.
/// </summary>
public interface IMediaTreeContextBase<TRootData> : IMediaTreeContext, ITreeContext<ITreeRecordRootViewModel, TRootData, ITreeRecordViewModel>
    where TRootData : class, ICaseRecord
{
}
