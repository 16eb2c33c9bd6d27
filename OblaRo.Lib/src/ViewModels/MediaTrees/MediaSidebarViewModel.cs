/*
 * Sidebar contract combining the media tree and dockable contracts. It adds a reload from given
 * records and add-button state, plus flags choosing which records show and in which sidebar.
 */
using System;
using System.Threading.Tasks;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.ViewModels.Preferences;
using OblaRo.Data;

namespace OblaRo.ViewModels.MediaTrees;

public interface IMediaSidebarViewModel : IMediaTreeViewModel, IDockableViewModel
{
    /// <summary>
    /// Both flags default to false.
    /// </summary>
    Task Reload(IReadOnlyArray<ICaseRecord> records, bool showAllRecords = false, bool doNotExpandSingle = false);
    string AddCaption { get; set; }
    bool CanAdd { get; set; }
    bool IsAddEnabled { get; set; }
    void HandleAddClick();
}

/// <summary>
/// The two bits combine, so SelectedRecordInNewSidebar is 1|2 = 3. AllRecordsInPreviousSidebar is
/// 0, and HasFlag on it is true for every value, so test the bits instead.
/// </summary>
[Flags]
public enum MediaSidebarOptions
{
    SelectedRecordFlag = 1,
    NewSidebarFlag = 2,
    AllRecordsInPreviousSidebar = 0,
    AllRecordsInNewSidebar = NewSidebarFlag,
    SelectedRecordInPreviousSidebar = SelectedRecordFlag,
    SelectedRecordInNewSidebar = SelectedRecordFlag | NewSidebarFlag,
}
