using OblaRo.Collections;
using OblaRo.ViewModels.MediaTrees;

namespace OblaRo.ViewModels;

/// <summary>
/// An interface for a view-providing model that displays the media sidebars of the case.
/// </summary>
public interface IMediaBarViewModel : IDockableViewModel
{
	/// <summary>
	/// Gets the tab handling script actions for a case record.
	/// </summary>
	IDocumentsTabViewModel DocumentsTabModel { get; }

	/// <summary>
	/// Gets the tab handling timeline actions for a case record.
	/// </summary>
	ITimelineScriptsTabViewModel TimelineScriptsTabModel { get; }

	/// <summary>
	/// Gets the available sidebars.
	/// </summary>
	ObservableList<IMediaSidebarViewModel> Sidebars { get; }

	/// <summary>
	/// Gets the active content.
	/// </summary>
	IMediaTreeViewModel ActiveContent { get; }
}
