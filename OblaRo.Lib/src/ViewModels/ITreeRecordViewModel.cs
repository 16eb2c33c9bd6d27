/*
 * Tree node for a case record. It checks and accepts pastes at a child index and expands down to a
 * given record. It also narrows the inherited context, children and parent to record-tree types.
 */
using OblaRo.Collections;
using OblaRo.IO;
using OblaRo.Models;

namespace OblaRo.ViewModels;

public interface ITreeRecordViewModel : ITreeItemViewModel
{
    /// <summary>
    /// AcceptPaste is async and returns an array of case records, and CanAcceptPaste is the
    /// synchronous check that takes the same arguments.
    /// </summary>
    Task<IReadOnlyArray<ICaseRecord>> AcceptPaste(int atChildIndex, IReadOnlyArray<ICaseRecord> items);

    bool CanAcceptPaste(int atChildIndex, IReadOnlyArray<ICaseRecord> items);

    /// <summary>
    /// The result is nullable, and the token defaults to CancellationToken.None.
    /// </summary>
    Task<ITreeRecordViewModel?> ExpandToRecord(ICaseRecord record, CancellationToken token = default);

    void RefreshHighlighter();

    new IMediaTreeContext TreeContext { get; }

    ITreeRecordRootViewModel Root { get; }

    new TreeRecordList Children { get; }

    ICaseRecord Item { get; set; }

    new ITreeRecordViewModel? Parent { get; }

    IFilesystemItem NativeItem { get; }

    /// <summary>
    /// Nullable, so it can hold no override.
    /// </summary>
    bool? IsExpandableOverride { get; set; }

    bool AutoLoadChildren { get; set; }
}
