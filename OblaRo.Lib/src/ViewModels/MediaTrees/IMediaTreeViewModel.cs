/*
 * Core contract for media tree view models, extending ITreeViewModel. It exposes tree items and
 * root, the selected records and a context. Copy and three paste placements each have a matching
 * Can flag. It also covers reloading, adding and selecting records, collapsing nodes and toggling
 * scene auto-advance.
 */
using System.Threading.Tasks;
using Humanizer;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Presenters;
using MvvmCross.Presenters.Hints;
using MvvmCross.ViewModels;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels.Preferences;
using OblaRo.Data;
using OblaRo.ViewModels.Diagnostics;

namespace OblaRo.ViewModels.MediaTrees;

public interface IMediaTreeViewModel : ITreeViewModel
{
    Task CopySelected();
    Task PasteIntoSelection();
    Task PasteBeforeSelection();
    Task PasteAfterSelection();
    Task Reload(bool forceRefresh);
    /// <summary>
    /// atIndex is nullable, so callers may give no position. The Task&lt;bool&gt; reports the
    /// outcome.
    /// </summary>
    Task<bool> TryAddRecord(ICaseRecord record, IParentRecord addToParent, int? atIndex, ICaseContext caseContext);
    /// <summary>
    /// Both flags default to false.
    /// </summary>
    Task SelectRecord(ICaseRecord record, bool bringToTop = false, bool doNotExpand = false);
    Task ShowViewForSelectedItem();
    Task ToggleSceneAutoAdvance(ITreeRecordViewModel vm);
    void CollapseAllNodes();
    bool IsOpened { get; set; }
    TreeRecordList TreeItems { get; }
    ITreeRecordRootViewModel TreeRoot { get; }
    IReadOnlyArray<ICaseRecord> SelectedItems { get; }
    IMediaTreeContext ViewModelContext { get; }
    bool AutoLoad { get; set; }
    bool CanCopy { get; }
    bool CanPaste { get; }
    bool CanPasteBeforeSelection { get; }
    bool CanPasteAfterSelection { get; }
}
