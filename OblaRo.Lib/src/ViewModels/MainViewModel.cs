/*
 * Main window model that holds the status bar, menu, toolbar and dock child models and reflects
 * application state in the window. Case opened and closed events rebuild the title and the case
 * name, folder and open-state properties. Presentation mode messages recolor the window border.
 * Closing is allowed only when the Exit command reports completion, and once the view disappears
 * the application context is shut down.
 */
using OblaRo.Extensions;
using OblaRo.Messaging;
using OblaRo.Services;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.ViewModels
{
	[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IMainViewModel))]
	public class MainViewModel : WindowViewModelBase, IMainViewModel
	{
		/// <inheritdoc />
		public MainViewModel(
			ISystemInfo system,
			IThemeManager themeManager,
			IStatusBarViewModel statusBarModel,
			IMenuViewModel menuModel,
			IToolbarViewModel toolbarModel,
			IDockViewModel dockModel,
			IViewModelContext viewModelContext)
			: base(viewModelContext)
		{
			DisplayName = Properties.Resources.App_Name;
			System = system;
			StatusBarModel = statusBarModel;
			MenuModel = menuModel;
			ToolbarModel = toolbarModel;
			DockModel = dockModel;
			ThemeManager = themeManager;
			// Subscribed once for the life of this single-instance model, rather than on each
			// appearance of the view.
			OblaRoContext.AppMessenger.Register<PresentationModeChangedMessage>(this, HandlePresentationModeChanged);
		}

		/// <inheritdoc />
		public void HideWorkspaceRibbon()
		{
			OblaRoContext.AppSettings.UserInterface.IsWorkspaceToolbarVisible = false;
		}

		/// <inheritdoc />
		public void ShowWorkspaceRibbon()
		{
			OblaRoContext.AppSettings.UserInterface.IsWorkspaceToolbarVisible = true;
		}

		/// <inheritdoc />
		protected override void OnViewAppeared()
		{
			// The ready message is sent without awaiting and its faults are logged, so listeners
			// do not delay appearing. The border color is applied right after, so it matches the
			// current presentation state from the first display.
			ViewModelContext.AppMessenger.SendAsync(new MainViewReadyMessage()).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
			base.OnViewAppeared();
			OnPresentationModeChanged();
		}

		/// <inheritdoc />
		protected override void OnViewDisappeared()
		{
			base.OnViewDisappeared();
			// Disappearance of the main view shuts down the application context.
			OblaRoContext.Shutdown(false);
		}

		/// <inheritdoc />
		protected override async Task<bool> CanClose(object? state)
		{
			// The close proceeds only when the Exit command's result reports completion, so the
			// exit flow can veto the close.
			return (await Commands.Exit.Execute()).IsCompleted;
		}

		/// <inheritdoc />
		protected override Task OnCaseClosed(CaseClosedMessage msg)
		{
			// Event: Case was closed
			RefreshHeader();
			return Task.CompletedTask;
		}

		/// <inheritdoc />
		protected override Task OnCaseOpened(CaseOpenedMessage msg)
		{
			// Event: Case was opened
			RefreshHeader();
			return Task.CompletedTask;
		}

		#region Methods

		/// <summary>
		/// Refreshes the display name of this window to include the current case name
		/// </summary>
		private void RefreshHeader()
		{
			try
			{
				string label = Properties.Resources.App_Name;

				// TryHold gives a held case context that the using block releases. For example, a
				// case named Case1 yields the title "App  ‒  Case1"; with no case, the title is
				// the app name alone and the case properties are cleared.
				if (this.ViewModelContext.Case.TryHold(out ICaseContext? caseContext))
				{
					using (caseContext)
					{
						label += "  ‒  " + caseContext.CaseName;
						CaseName = caseContext.CaseName;
						CaseFolderPath = caseContext.CasePaths.CaseFolderLocation;
						IsCaseOpen = true;
					}
				}
				else
				{
					IsCaseOpen = false;
					CaseName = null;
					CaseFolderPath = null;
				}

				DisplayName = label;
			}
			catch (Exception ex)
			{
				// When shutting down and presentation is active, there can be an error when setting DisplayName (since we no longer have a View)
				Log.Handle(ex, LogAspect.ViewModel_Lifecycle);
			}
		}

		private void OnPresentationModeChanged()
		{
			// On-air takes precedence over off-air, and otherwise the theme highlight color is
			// used.
			if (NavigationService.Presentation.IsPresentingOnAir)
			{
				BorderColor = ThemeManager.Presentation_OnAirIndicator_BackgroundColor;
			}
			else if (NavigationService.Presentation.IsPresentingOffAir)
			{
				BorderColor = ThemeManager.Presentation_OffAirIndicator_BackgroundColor;
			}
			else
			{
				BorderColor = ThemeManager.HighlightColor;
			}
		}

		#endregion Methods

		#region Event Handlers

		/// <summary>
		/// Adapts the messenger callback; the work is synchronous, so a completed task is returned.
		/// </summary>
		private Task HandlePresentationModeChanged(object receiver, PresentationModeChangedMessage msg, CancellationToken t)
		{
			OnPresentationModeChanged();
			return Task.CompletedTask;
		}

		#endregion Event Handlers

		#region Properties

		/// <inheritdoc />
		public IStatusBarViewModel StatusBarModel { get; }

		/// <inheritdoc />
		public IMenuViewModel MenuModel { get; }

		/// <inheritdoc />
		public IToolbarViewModel ToolbarModel { get; }

		/// <inheritdoc />
		public IDockViewModel DockModel { get; }

		/// <inheritdoc />
		public IThemeManager ThemeManager { get; }

		/// <inheritdoc />
		public ISystemInfo System { get; }

		/// <inheritdoc />
		public bool IsCaseOpen
		{
			get => _isCaseOpen;
			set => this.Notifier.SetProperty(ref _isCaseOpen, value);
		}

		/// <inheritdoc />
		public string? CaseName
		{
			get => _caseName;
			set => this.Notifier.SetProperty(ref _caseName, value);
		}

		/// <inheritdoc />
		public string? CaseFolderPath
		{
			get => _caseFolderPath;
			set => this.Notifier.SetProperty(ref _caseFolderPath, value);
		}

		/// <inheritdoc />
		public Drawing.Color BorderColor
		{
			get => _borderColor;
			set => this.Notifier.SetProperty(ref _borderColor, value);
		}

		#endregion Properties

		#region Private Members

		private Drawing.Color _borderColor;
		private string? _caseFolderPath;
		private string? _caseName;
		private bool _isCaseOpen;

		#endregion Private Members
	}
}
