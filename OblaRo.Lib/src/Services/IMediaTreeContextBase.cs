/*
 * Extends the tree context for media trees with handlers registered for root insertions and
 * deletions, edit and summary models, expanded-state tracking, settings and a display name.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.ViewModels;
using OblaRo.ViewModels.MediaTrees;

namespace OblaRo.Services;

public interface IMediaTreeContextBase : ITreeContext
{
    /// <summary>
    /// Both handlers are async and receive a CancellationToken; insertions pass the records
    /// themselves, while deletions pass only int values.
    /// </summary>
    void RegisterRootInsertionHandler(Func<IReadOnlyArray<IRecord>, CancellationToken, Task> handler);
    void RegisterRootDeletionHandler(Func<IReadOnlyArray<int>, CancellationToken, Task> handler);
    IEditRecordViewModel CreateEditRecordModel(ICaseContext caseContext);
    IMediaSummaryViewModel CreateSummaryModel();
    void ClearExpandedStates();
    bool IsExpanded(ITreeRecordViewModel node);
    void SaveExpandedState(ITreeRecordViewModel node);
    void SetExpandedState(IReadOnlyArray<IRecord> records, bool isExpanded);
    MediaTreeSettings Settings { get; }
    string DisplayName { get; }
}
