/*
 * Builds one list of every command the app exposes and serves commands from it by type. The list
 * is built on the first read of All: it reflects over the loaded assemblies, resolves each
 * matching interface from the MvvmCross container, and caches the result. Get, Get(Type), Hotkeyed
 * and every typed property below read that cached list. NotifyAll raises a change notification for
 * each property whose type is an ICommand, so bindings re-read them. The annotation, designation
 * and presentation command groups come in through the constructor, not through discovery.
 */
using System;
using System.Linq;
using MvvmCross;
using OblaRo.Collections;
using OblaRo.Commands.Designations;
using ICommandManager = OblaRo.Services.ICommandManager;

namespace OblaRo.Commands
{
	[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ICommands))]
	public class Commands : ObservableObject, ICommands
	{
		/// <summary>
		/// Stays null until All is first read. After that it holds the resolved commands sorted by
		/// DisplayName. Nothing in this class resets it, so a command that becomes resolvable after
		/// the first read never appears.
		/// </summary>
		private IReadOnlyArray<ICommand>? _all;


		/// <summary>
		/// Only stores the dependencies. No discovery or container lookup for commands happens
		/// here, so constructing this class resolves no command implementations.
		/// </summary>
		public Commands(
			ICommandManager commandManager,
			IAnnotationCommands annotations,
			IDesignationCommands designations,
			IPresentationCommands presentation)
		{
			this.CommandManager = commandManager;
			this.Annotations = annotations;
			this.Designations = designations;
			this.Presentation = presentation;
		}



		/// <summary>
		/// Uses GetType(), so command properties declared on a subclass are included too. A
		/// property counts when its declared type is ICommand or any interface or class assignable
		/// to it, such as Exit or NewCase. The getters return instances from the same cached list,
		/// so the notification only prompts listeners to read them again.
		/// </summary>
		public void NotifyAll()
		{
			var commandType = typeof(ICommand);

			foreach(var propertyInfo in this.GetType().GetProperties())
			{
				if(commandType.IsAssignableFrom(propertyInfo.PropertyType))
				{
					this.OnPropertyChanged(propertyInfo.Name);
				}
			}
		}



		/// <summary>
		/// The first call triggers discovery through All. Single throws unless exactly one resolved
		/// command implements TCommand. For example, a base interface that two commands both
		/// implement makes this throw, and so does an interface that no resolved command
		/// implements.
		/// </summary>
		public TCommand Get<TCommand>()
			where TCommand : ICommand
		{
			return this.All.OfType<TCommand>().Single();
		}



		/// <summary>
		/// Matches with IsInstanceOfType, so any interface, base class or concrete type works as
		/// the key. As in the generic overload, anything other than exactly one match throws.
		/// </summary>
		public ICommand Get(Type commandType)
		{
			return this.All.Single(commandType.IsInstanceOfType);
		}
		
		
		
		protected ICommandManager CommandManager { get; }
		public IReadOnlyArray<ICommand> All
		{
			get
			{
				if(_all is null)
				{
					// Discovery runs only on the first read and sees only assemblies already
					// loaded at that moment. It keeps exported interfaces from assemblies whose
					// full name starts with "OblaRo" that derive from ICommand and whose names
					// end in "Command". An assembly loaded later is never scanned, because the
					// result is cached below.
					var commands = AppDomain.CurrentDomain
						.GetAssemblies()
						.Where(a => a.FullName.StartsWith("OblaRo"))
						.SelectMany(a => a.ExportedTypes)
						.Where(t => t?.IsInterface == true && typeof(ICommand).IsAssignableFrom(t) && t.Name.EndsWith("Command"))
						.Where(t => t != typeof(ICommand) && t != typeof(ICommand<>))
						.ToReadOnly();

					// Each discovered interface that the MvvmCross container serves is resolved
					// (base interfaces such as IHotkeyCommand and IRecordCommand are served by
					// none). Results are ordered by DisplayName and cached for the life of this
					// instance.
					_all = commands
						.Where(t => Mvx.IoCProvider!.CanResolve(t))
						.Select(t => (ICommand)Mvx.IoCProvider!.Resolve(t))
						.OrderBy(c => c.DisplayName)
						.ToReadOnly();
				}

				return _all;
			}
		}

		/// <summary>
		/// Builds a new filtered list on every read, filtering the cached All. A command whose
		/// Hotkey is null is excluded, because null?.IsNone yields null, which is not equal to
		/// false. Only commands with a Hotkey whose IsNone is false are kept.
		/// </summary>
		public IReadOnlyArray<ICommand> Hotkeyed
		{
			get
			{
				return this.All.Where(a => a.Hotkey?.IsNone == false)
					.ToReadOnly();
			}
		}
		
		public IAnnotationCommands Annotations { get; }
		public IDesignationCommands Designations { get; }
		public IPresentationCommands Presentation { get; }


		/// <summary>
		/// Each shortcut below has no cache of its own. Every read runs a linear Single scan over
		/// All. A read throws when the container serves no implementation of that interface, or
		/// when its assembly was not yet loaded at the moment All was first read.
		/// </summary>
		public ICheckForUpdatesCommand CheckForUpdates => this.Get<ICheckForUpdatesCommand>();
		public IContactOblaRoCommand ContactOblaRo => this.Get<IContactOblaRoCommand>();
		public IShowOnlineHelpCenterCommand ShowOnlineHelpCenter => this.Get<IShowOnlineHelpCenterCommand>();
		public IExitCommand Exit => this.Get<IExitCommand>();
		public IFeatureNotImplementedCommand FeatureNotImplemented => this.Get<IFeatureNotImplementedCommand>();
		public INewCaseCommand NewCase => this.Get<INewCaseCommand>();
		public IOpenCaseCommand OpenCase => this.Get<IOpenCaseCommand>();
		public IOpenLastCaseCommand OpenLastCase => this.Get<IOpenLastCaseCommand>();
		public IOpenWorkspaceCommand OpenWorkspace => this.Get<IOpenWorkspaceCommand>();
		public IOpenInBrowserCommand OpenInBrowser => this.Get<IOpenInBrowserCommand>();
		public IOpenInFilesystemCommand OpenInFilesystem => this.Get<IOpenInFilesystemCommand>();
		public IOpenLocalWorkspaceFolderCommand OpenLocalWorkspaceFolder => this.Get<IOpenLocalWorkspaceFolderCommand>();
		public IClearRecentCasesCommand ClearRecentCases => this.Get<IClearRecentCasesCommand>();
		public IOptimizeMediaCommand OptimizeMedia => this.Get<IOptimizeMediaCommand>();
		public IRefreshCaseCommand RefreshCase => this.Get<IRefreshCaseCommand>();
		public IRegisterMediaCommand RegisterMedia => this.Get<IRegisterMediaCommand>();
		public IReleaseLicenseCommand ReleaseLicense => this.Get<IReleaseLicenseCommand>();
		public IManageLicensesCommand ManageLicenses => this.Get<IManageLicensesCommand>();
		public IResetSettingsCommand ResetSettings => this.Get<IResetSettingsCommand>();
		public ISaveWorkspaceCommand SaveWorkspace => this.Get<ISaveWorkspaceCommand>();
		public ISearchMediaBarCommand SearchMediaBar => this.Get<ISearchMediaBarCommand>();
		public ICreateHotkeyCardCommand CreateHotkeyCard => this.Get<ICreateHotkeyCardCommand>();
		public IImportCommand Import => this.Get<IImportCommand>();
		public IExportCommand Export => this.Get<IExportCommand>();
		public ICreateReportCommand CreateReport => this.Get<ICreateReportCommand>();
		public IDeleteRecordsCommand DeleteRecords => this.Get<IDeleteRecordsCommand>();
		public IDeskewPagesCommand DeskewPages => this.Get<IDeskewPagesCommand>();
		public IPrintCommand Print => this.Get<IPrintCommand>();
		public IRenameDisplayCommand RenameDisplay => this.Get<IRenameDisplayCommand>();
		public IAddBatesNumbersCommand AddBatesNumbers => this.Get<IAddBatesNumbersCommand>();
		public IRemoveBatesNumbersCommand RemoveBatesNumbers => this.Get<IRemoveBatesNumbersCommand>();
		public IMarkMediaAsAdmittedCommand MarkMediaAsAdmitted => this.Get<IMarkMediaAsAdmittedCommand>();
		public IUnmarkMediaAsAdmittedCommand UnmarkMediaAsAdmitted => this.Get<IUnmarkMediaAsAdmittedCommand>();
		public IMarkL1MediaAsAdmittedCommand MarkL1MediaAsAdmitted => this.Get<IMarkL1MediaAsAdmittedCommand>();
		public IRemapMediaFilesCommand RemapMediaFiles => this.Get<IRemapMediaFilesCommand>();
		public IEditRecordsCommand EditRecords => this.Get<IEditRecordsCommand>();
		public IRenumberIdsCommand RenumberIds => this.Get<IRenumberIdsCommand>();
		public IRotatePagesCommand RotatePages => this.Get<IRotatePagesCommand>();
		public IImageExportCommand ImageExport => this.Get<IImageExportCommand>();
		public IVideoExportCommand VideoExport => this.Get<IVideoExportCommand>();
		public IMediaExportCommand MediaExport => this.Get<IMediaExportCommand>();
		public IEditHighlightersCommand EditHighlighters => this.Get<IEditHighlightersCommand>();
		public IAddExhibitStickerCommand AddExhibitSticker => this.Get<IAddExhibitStickerCommand>();
		public ICreateDocumentCommand CreateDocument => this.Get<ICreateDocumentCommand>();
		public IShowPreferencesViewCommand ShowPreferencesView => this.Get<IShowPreferencesViewCommand>();
		public IShowFileBrowserViewCommand ShowFileBrowser => this.Get<IShowFileBrowserViewCommand>();
		public IShowLogViewCommand ShowLogView => this.Get<IShowLogViewCommand>();
		public IShowDesignationsSidebarViewCommand ShowDesignationsSidebar => this.Get<IShowDesignationsSidebarViewCommand>();
		public IShowMediaScriptsSidebarViewCommand ShowMediaScriptsSidebar => this.Get<IShowMediaScriptsSidebarViewCommand>();
		public IShowTimelineScriptsSidebarViewCommand ShowTimelineScriptsSidebar => this.Get<IShowTimelineScriptsSidebarViewCommand>();
		public IShowNotebooksSidebarViewCommand ShowNotebooksSidebar => this.Get<IShowNotebooksSidebarViewCommand>();
		public IShowDesignationsSidebarWithSelectedViewCommand ShowDesignationsSidebarWithSelected => this.Get<IShowDesignationsSidebarWithSelectedViewCommand>();
		public IShowMediaScriptsSidebarWithSelectedViewCommand ShowMediaScriptsSidebarWithSelected => this.Get<IShowMediaScriptsSidebarWithSelectedViewCommand>();
		public IShowTimelineScriptsSidebarWithSelectedViewCommand ShowTimelineScriptsSidebarWithSelected => this.Get<IShowTimelineScriptsSidebarWithSelectedViewCommand>();
		public IShowNotebooksSidebarWithSelectedViewCommand ShowNotebooksSidebarWithSelected => this.Get<IShowNotebooksSidebarWithSelectedViewCommand>();
		public IShowPropertiesViewCommand ShowPropertiesView => this.Get<IShowPropertiesViewCommand>();
		public IShowViewTypeCommand ShowViewType => this.Get<IShowViewTypeCommand>();
		public IShowDesignationEditorViewCommand ShowDesignationEditorView => this.Get<IShowDesignationEditorViewCommand>();
		public IShowViewerViewCommand ShowViewerView => this.Get<IShowViewerViewCommand>();
		public IShowDesignationsWizardViewCommand ShowDesignationsWizardView => this.Get<IShowDesignationsWizardViewCommand>();
		public IShowTranscriptSyncherViewCommand ShowTranscriptSyncherView => this.Get<IShowTranscriptSyncherViewCommand>();
		public IShowMonkeyViewCommand ShowMonkeyView => this.Get<IShowMonkeyViewCommand>();
		public IShowDatabaseToolsCommand ShowDatabaseTools => this.Get<IShowDatabaseToolsCommand>();
		public IShowDashboardViewCommand ShowDashboardView => this.Get<IShowDashboardViewCommand>();
		/// <summary>
		/// Discovered the same way as the Show commands, because discovery checks only that the
		/// interface name ends in "Command". The verb at the start of the name plays no part.
		/// </summary>
		public IHideDashboardViewCommand HideDashboardView => this.Get<IHideDashboardViewCommand>();
		public IShowHelpTopicCommand ShowHelpTopic => this.Get<IShowHelpTopicCommand>();
		public IAddDesignationCommand AddDesignation => this.Get<IAddDesignationCommand>();
		/// <summary>
		/// Like every shortcut above, this one is reachable only if its interface is exported from
		/// an assembly whose name starts with "OblaRo" and derives from ICommand. Adding a new
		/// shortcut also needs a container registration for its interface, or reading the property
		/// throws.
		/// </summary>
		public ICollapseAllTreeNodesCommand CollapseAllTreeNodes => this.Get<ICollapseAllTreeNodesCommand>();
	}
}
