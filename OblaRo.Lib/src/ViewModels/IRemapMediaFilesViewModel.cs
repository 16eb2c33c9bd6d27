using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.ViewModels;

/// <summary>
/// An interface for a view-providing model that remaps local media files.
/// </summary>
public interface IRemapMediaFilesViewModel : IDialogViewModel, IYesNoCancelCaptionConfig, IOkCancelCaptionConfig
{
	/// <summary>
	/// Sets records the user procided to look for remapped local media files,
	/// returning an awaitable operation for the user to wait for the mapping to be determined.
	/// </summary>
	/// <param name="records">The original records the user requested.</param>
	Task SetMediaRecords(IReadOnlyArray<IMediaRecord> records);

	/// <summary>
	/// Gets the remapped files as determined by whatever determination is done via SetMediaRecords.
	/// </summary>
	IReadOnlyArray<RemappedMediaFileViewModel> RemappedFiles { get; }
}
