using System;
using OblaRo.Collections;
using OblaRo.Commands.Annotations;
using OblaRo.Commands.Designations;
using OblaRo.Commands.Presentation;
using OblaRo.Services;

namespace OblaRo.Commands;

/// <summary>
///   Commands used throughout the OblaRo application.</para>
/// </summary>

public interface ICommands
{
    /// <summary>
    ///   Notifies all owned commands.
    /// </summary>

    void NotifyAll();

    /// <summary>
    ///   Get the <see cref="ICommand"/> that corresponds to the specified type.</para>
    /// </summary>
    /// <remarks>
    ///   <para>
    ///   No attempt is made to create or otherwise produce new instances of an <see cref="ICommand"/> that does not exist on this
    ///   <see cref="ICommands"/> container.</para>
    ///    <para>
    ///   Example:</para>
    ///    <code>
    ///     var command = commands.Get&lt;IPlayCommand&gt;();
    ///     if (command != null) command.Execute();
    ///   </code>
    ///  </remarks>
    ///  <typeparam name="TCommand">
    ///   The type of command being retrieved.</para>
    ///  </typeparam>
    ///  <returns>
    ///   An <see cref="ICommand"/> instance of the specified type, or <c>null</c> if one does not exist.</para>
    ///  </returns>

    TCommand Get<TCommand>() where TCommand : ICommand;

    /// <summary>
    ///   Get the <see cref="ICommand"/> that corresponds to the specified type.</para>
    /// </summary>
    /// <remarks>
    ///   <para>
    ///   No attempt is made to create or otherwise produce new instances of an <see cref="ICommand"/> that does not exist on this
    ///   <see cref="ICommands"/> container.</para>
    ///    <para>
    ///   Example:</para>
    ///    <code>
    ///     Type type = typeof(IPlayCommand);
    ///     var command = (IPlayCommand) commands.Get(type);
    ///     if (command != null) command.Execute();
    ///   </code>
    ///  </remarks>
    ///  <param name="commandType">
    ///   The type of command being retrieved.</para>
    ///  </param>
    ///  <returns>
    ///   An <see cref="ICommand"/> instance of the specified type, or <c>null</c> if one does not exist.</para>
    ///  </returns>

    ICommand Get(Type commandType);

    /// <summary>
    ///   Gets the collection of presentation commands for the presentation hub.</para>
    /// </summary>

    IPresentationCommands Presentation { get; }

    /// <summary>
    ///   Gets the collection of annotation commands for the annotation hub.</para>
    /// </summary>

    IAnnotationCommands Annotations { get; }

    /// <summary>
    ///   Gets the collection of designation commands for the designation tools.</para>
    /// </summary>

    IDesignationCommands Designations { get; }

    /// <summary>
    ///   Gets the collection of commands owned by this <see cref="ICommands"/> instance.</para>
    /// </summary>

    IReadOnlyArray<ICommand> All { get; }

    /// <summary>
    ///   Gets the collection of commands that can be hotkeyed.</para>
    /// </summary>

    IReadOnlyArray<ICommand> Hotkeyed { get; }

    #region Common Commands

    /// <summary>
    ///   Gets the <see cref="CheckForUpdatesCommand"/>.</para>
    /// </summary>

    ICheckForUpdatesCommand CheckForUpdates { get; }

    /// <summary>
    ///   Gets the <see cref="ContactOblaRoCommand"/>.</para>
    /// </summary>

    IContactOblaRoCommand ContactOblaRo { get; }

    /// <summary>
    ///   Gets the <see cref="ShowOnlineHelpCenterCommand"/>.</para>
    /// </summary>

    IShowOnlineHelpCenterCommand ShowOnlineHelpCenter { get; }

    /// <summary>
    ///   Gets the <see cref="DeleteRecordsCommand"/>.</para>
    /// </summary>

    IDeleteRecordsCommand DeleteRecords { get; }

    /// <summary>
    ///   Gets the <see cref="DeskewPagesCommand"/>.</para>
    /// </summary>

    IDeskewPagesCommand DeskewPages { get; }

    /// <summary>
    ///   Gets the <see cref="ExitCommand"/>.</para>
    /// </summary>

    IExitCommand Exit { get; }

    /// <summary>
    ///   Gets the <see cref="ExportCommand"/>.</para>
    /// </summary>

    IExportCommand Export { get; }

    /// <summary>
    ///   Gets the <see cref="FeatureNotImplementedCommand"/>.</para>
    /// </summary>

    IFeatureNotImplementedCommand FeatureNotImplemented { get; }

    /// <summary>
    ///   Gets the <see cref="ImportCommand"/>.</para>
    /// </summary>

    IImportCommand Import { get; }

    /// <summary>
    ///   Gets the <see cref="CreateReportCommand"/>.</para>
    /// </summary>

    ICreateReportCommand CreateReport { get; }

    /// <summary>
    ///   Gets the <see cref="CreateHotkeyCardCommand"/>.</para>
    /// </summary>

    ICreateHotkeyCardCommand CreateHotkeyCard { get; }

    /// <summary>
    ///   Gets the <see cref="NewCaseCommand"/>.</para>
    /// </summary>

    INewCaseCommand NewCase { get; }

    /// <summary>
    ///   Gets the <see cref="OpenCaseCommand"/>.</para>
    /// </summary>

    IOpenCaseCommand OpenCase { get; }

    /// <summary>
    ///   Gets the <see cref="OpenLastCaseCommand"/>.</para>
    /// </summary>

    IOpenLastCaseCommand OpenLastCase { get; }

    /// <summary>
    ///   Gets the <see cref="OpenWorkspaceCommand"/>.</para>
    /// </summary>

    IOpenWorkspaceCommand OpenWorkspace { get; }

    /// <summary>
    ///   Gets the <see cref="OpenInBrowserCommand"/>.</para>
    /// </summary>

    IOpenInBrowserCommand OpenInBrowser { get; }

    /// <summary>
    ///   Gets the <see cref="OpenInFilesystemCommand"/>.</para>
    /// </summary>

    IOpenInFilesystemCommand OpenInFilesystem { get; }

    /// <summary>
    ///   Gets the <see cref="ClearRecentCasesCommand"/>.</para>
    /// </summary>

    IClearRecentCasesCommand ClearRecentCases { get; }

    /// <summary>
    ///   Gets the <see cref="OpenLocalWorkspaceFolderCommand"/>.</para>
    /// </summary>

    IOpenLocalWorkspaceFolderCommand OpenLocalWorkspaceFolder { get; }

    /// <summary>
    ///   Gets the <see cref="OptimizeMediaCommand"/>.</para>
    /// </summary>

    IOptimizeMediaCommand OptimizeMedia { get; }

    /// <summary>
    ///   Gets the <see cref="PrintCommand"/>.</para>
    /// </summary>

    IPrintCommand Print { get; }

    /// <summary>
    ///   Gets the <see cref="RefreshCaseCommand"/>.</para>
    /// </summary>

    IRefreshCaseCommand RefreshCase { get; }

    /// <summary>
    ///   Gets the <see cref="RegisterMediaCommand"/>.</para>
    /// </summary>

    IRegisterMediaCommand RegisterMedia { get; }

    /// <summary>
    ///   Gets the <see cref="ReleaseLicenseCommand"/>.</para>
    /// </summary>

    IReleaseLicenseCommand ReleaseLicense { get; }

    /// <summary>
    ///   Gets the <see cref="ManageLicensesCommand"/>.</para>
    /// </summary>

    IManageLicensesCommand ManageLicenses { get; }

    /// <summary>
    ///   Gets the <see cref="AddExhibitStickerCommand"/>.</para>
    /// </summary>

    IAddExhibitStickerCommand AddExhibitSticker { get; }

    /// <summary>
    ///   Gets the <see cref="CreateDocumentCommand"/>.</para>
    /// </summary>

    ICreateDocumentCommand CreateDocument { get; }

    /// <summary>
    ///   Gets the <see cref="RenameDisplayCommand"/>.</para>
    /// </summary>

    IRenameDisplayCommand RenameDisplay { get; }

    /// <summary>
    ///   Gets the <see cref="AddBatesNumbersCommand"/>.</para>
    /// </summary>

    IAddBatesNumbersCommand AddBatesNumbers { get; }

    /// <summary>
    ///   Gets the <see cref="RemoveBatesNumbersCommand"/>.</para>
    /// </summary>

    IRemoveBatesNumbersCommand RemoveBatesNumbers { get; }

    /// <summary>
    ///   Gets the <see cref="MarkMediaAsAdmittedCommand"/>.</para>
    /// </summary>

    IMarkMediaAsAdmittedCommand MarkMediaAsAdmitted { get; }

    /// <summary>
    ///   Gets the <see cref="MarkL1MediaAsAdmittedCommand"/>.</para>
    /// </summary>

    IMarkL1MediaAsAdmittedCommand MarkL1MediaAsAdmitted { get; }

    /// <summary>
    ///   Gets the <see cref="UnmarkMediaAsAdmittedCommand"/>.</para>
    /// </summary>

    IUnmarkMediaAsAdmittedCommand UnmarkMediaAsAdmitted { get; }

    /// <summary>
    ///   Gets the <see cref="RemapMediaFilesCommand"/>.</para>
    /// </summary>

    IRemapMediaFilesCommand RemapMediaFiles { get; }

    /// <summary>
    ///   Gets the <see cref="EditRecordsCommand"/>.</para>
    /// </summary>

    IEditRecordsCommand EditRecords { get; }

    /// <summary>
    ///   Gets the <see cref="RenumberIdsCommand"/>.</para>
    /// </summary>

    IRenumberIdsCommand RenumberIds { get; }

    /// <summary>
    ///   Gets the <see cref="ResetSettingsCommand"/>.</para>
    /// </summary>

    IResetSettingsCommand ResetSettings { get; }

    /// <summary>
    ///   Gets the <see cref="ImageExportCommand"/>.</para>
    /// </summary>

    IImageExportCommand ImageExport { get; }

    /// <summary>
    ///   Gets the <see cref="VideoExportCommand"/>.</para>
    /// </summary>

    IVideoExportCommand VideoExport { get; }

    /// <summary>
    ///   Gets the <see cref="MediaExportCommand"/>.</para>
    /// </summary>

    IMediaExportCommand MediaExport { get; }

    /// <summary>
    ///   Gets the <see cref="EditHighlightersCommand"/>.</para>
    /// </summary>

    IEditHighlightersCommand EditHighlighters { get; }

    /// <summary>
    ///   Gets the <see cref="RotatePagesCommand"/>.</para>
    /// </summary>

    IRotatePagesCommand RotatePages { get; }

    /// <summary>
    ///   Gets the <see cref="SaveWorkspaceCommand"/>.</para>
    /// </summary>

    ISaveWorkspaceCommand SaveWorkspace { get; }

    /// <summary>
    ///   Gets the <see cref="SearchMediaBarCommand"/>.</para>
    /// </summary>

    ISearchMediaBarCommand SearchMediaBar { get; }

    /// <summary>
    ///   Gets the <see cref="ShowPreferencesViewCommand"/>.</para>
    /// </summary>

    IShowPreferencesViewCommand ShowPreferencesView { get; }

    /// <summary>
    ///   Gets the <see cref="ShowFileBrowserViewCommand"/>.</para>
    /// </summary>

    IShowFileBrowserViewCommand ShowFileBrowser { get; }

    /// <summary>
    ///   Gets the <see cref="ShowDatabaseToolsCommand"/>.</para>
    /// </summary>

    IShowDatabaseToolsCommand ShowDatabaseTools { get; }

    /// <summary>
    ///   Gets the <see cref="ShowDesignationsSidebarViewCommand"/>.</para>
    /// </summary>

    IShowDesignationsSidebarViewCommand ShowDesignationsSidebar { get; }

    /// <summary>
    ///   Gets the <see cref="ShowMediaScriptsSidebarViewCommand"/>.</para>
    /// </summary>

    IShowMediaScriptsSidebarViewCommand ShowMediaScriptsSidebar { get; }

    /// <summary>
    ///   Gets the <see cref="ShowTimelineScriptsSidebarViewCommand"/>.</para>
    /// </summary>

    IShowTimelineScriptsSidebarViewCommand ShowTimelineScriptsSidebar { get; }

    /// <summary>
    ///   Gets the <see cref="ShowNotebooksSidebarViewCommand"/>.</para>
    /// </summary>

    IShowNotebooksSidebarViewCommand ShowNotebooksSidebar { get; }

    /// <summary>
    ///   Gets the <see cref="ShowDesignationsSidebarWithSelectedViewCommand"/>.</para>
    /// </summary>

    IShowDesignationsSidebarWithSelectedViewCommand ShowDesignationsSidebarWithSelected { get; }

    /// <summary>
    ///   Gets the <see cref="ShowMediaScriptsSidebarWithSelectedViewCommand"/>.</para>
    /// </summary>

    IShowMediaScriptsSidebarWithSelectedViewCommand ShowMediaScriptsSidebarWithSelected { get; }

    /// <summary>
    ///   Gets the <see cref="ShowTimelineScriptsSidebarWithSelectedViewCommand"/>.</para>
    /// </summary>

    IShowTimelineScriptsSidebarWithSelectedViewCommand ShowTimelineScriptsSidebarWithSelected { get; }

    /// <summary>
    ///   Gets the <see cref="ShowNotebooksSidebarWithSelectedViewCommand"/>.</para>
    /// </summary>

    IShowNotebooksSidebarWithSelectedViewCommand ShowNotebooksSidebarWithSelected { get; }

    /// <summary>
    ///   Gets the <see cref="ShowLogViewCommand"/>.</para>
    /// </summary>

    IShowLogViewCommand ShowLogView { get; }

    /// <summary>
    ///   Gets the <see cref="ShowPropertiesViewCommand"/>.</para>
    /// </summary>

    IShowPropertiesViewCommand ShowPropertiesView { get; }

    /// <summary>
    ///   Gets the <see cref="ShowViewTypeCommand"/>.</para>
    /// </summary>

    IShowViewTypeCommand ShowViewType { get; }

    /// <summary>
    ///   Gets the <see cref="ShowDesignationEditorViewCommand"/>.</para>
    /// </summary>

    IShowDesignationEditorViewCommand ShowDesignationEditorView { get; }

    /// <summary>
    ///   Gets the <see cref="ShowViewerViewCommand"/>.</para>
    /// </summary>

    IShowViewerViewCommand ShowViewerView { get; }

    /// <summary>
    ///   Gets the <see cref="ShowDesignationsWizardViewCommand"/>.</para>
    /// </summary>

    IShowDesignationsWizardViewCommand ShowDesignationsWizardView { get; }

    /// <summary>
    ///   Gets the <see cref="ShowTranscriptSyncherViewCommand"/>.</para>
    /// </summary>

    IShowTranscriptSyncherViewCommand ShowTranscriptSyncherView { get; }

    /// <summary>
    ///   Gets the <see cref="ShowMonkeyViewCommand"/>.</para>
    /// </summary>

    IShowMonkeyViewCommand ShowMonkeyView { get; }

    /// <summary>
    ///   Gets the <see cref="ShowDashboardViewCommand"/>.</para>
    /// </summary>

    IShowDashboardViewCommand ShowDashboardView { get; }

    /// <summary>
    ///   Gets the <see cref="HideDashboardViewCommand"/>.</para>
    /// </summary>

    IHideDashboardViewCommand HideDashboardView { get; }

    /// <summary>
    ///   Gets the <see cref="ShowHelpTopicCommand"/>.</para>
    /// </summary>

    IShowHelpTopicCommand ShowHelpTopic { get; }

    /// <summary>
    ///   Gets the <see cref="CollapseAllTreeNodesCommand"/>.</para>
    /// </summary>

    ICollapseAllTreeNodesCommand CollapseAllTreeNodes { get; }

    #endregion
}
