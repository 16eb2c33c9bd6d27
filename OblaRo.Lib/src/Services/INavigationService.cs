/*
 * Acts as the application's hub for windows and focus. It saves, loads and lists user workspaces
 * and layout files, finds view models, and tracks focus and application focus. It shows windows,
 * dockable panes, dialogs, message boxes and error dialogs, opens file, folder and colour pickers,
 * and pushes binding updates. A dialog's typed result comes back from Show<TResult>, and
 * Close<TResult> takes a result of that same type.
 */
using System;
using System.Threading.Tasks;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.ViewModels;
using OblaRo.Drawing;
using OblaRo.Collections;
using OblaRo.Threading;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Services
{
    public interface INavigationService : INotify
    {
        Task SaveUserWorkspace();
        Task LoadUserWorkspace();
        Task RefreshUserWorkspaces();
        Task<TViewModel> Find<TViewModel>(Func<TViewModel, bool> predicate = null) where TViewModel : class, IViewModel;
        Task<bool> TryLoadLayout(string path);
        Task<bool> TrySaveLayout(string path);
        IViewModel HotkeyFocusedViewModel { get; }
        IMainViewModel MainViewModel { get; }        
        IReadOnlyArray<Workspace> UserWorkspaces { get; }
        IMediaBarViewModel MediaBar { get; }
        IPresentationContext Presentation { get; }
        bool IsApplicationFocused { get; }

        Task SetFocus(IViewModel viewModel, bool hasFocus);
        /// <summary>
        /// Overload that narrows the last focused view model of the given type with a predicate.
        /// </summary>
        bool TryGetLastFocused<TViewModel>(out TViewModel viewModel, Func<TViewModel, bool> predicate) where TViewModel : class, IViewModel;
        bool TryGetLastFocused<TViewModel>(out TViewModel viewModel) where TViewModel : class, IViewModel;
        Task Show(IWindowViewModel viewModel);
        /// <summary>
        /// Docks at the bottom unless another DockPosition is passed.
        /// </summary>
        Task Show(IDockableViewModel viewModel, DockPosition dockPosition = DockPosition.DockedBottom);
        Task OpenInBrowser(string url, IExecutionStatus status);
        Task<TResult> Show<TResult>(IDialogViewModel<TResult> viewModel);
        /// <summary>
        /// The result's type is tied to the dialog's TResult, which is also the type
        /// Show&lt;TResult&gt; returns for that dialog.
        /// </summary>
        Task<bool> Close<TResult>(IDialogViewModel<TResult> viewModel, TResult result);
        Task<bool> Close(ICloseableViewModel viewModel);
        IMessageBoxViewModel CreateMessageDialog(IMessageBoxConfig config = null);
        Task ShowErrorDialog(string message, string title = null, string details = null);
        Task<FileDialogResult> ShowOpenFolderDialog(string folderPath = null, string title = null);
        Task<FileDialogResult> ShowSaveFileDialog(IFileFilter filter, string folderPath = null, string title = null);
        /// <summary>
        /// The only file picker here with allowMultiple, which is false by default.
        /// </summary>
        Task<FileDialogResult> ShowOpenFileDialog(IFileFilter filter, string folderPath = null, string title = null, bool allowMultiple = false, string filename = null);
        /// <summary>
        /// Both the starting colour and the colour list are optional and default to null.
        /// </summary>
        Task<Color?> ShowColorDialog(Color? color = null, IObservableList<Color> allColors = null, string title = null);
        void SetViewSynchronizationEnabled<T>(IReadOnlyObservableList<T> collection, bool isEnabled);

        /// <summary>
        /// Updates bindings in both directions by default and returns a bool outcome.
        /// </summary>
        Task<bool> UpdateBindings(IViewModel viewModel, BindingUpdateDirection direction = BindingUpdateDirection.Both);

        Task<bool> UpdateAllBindings(BindingUpdateDirection direction = BindingUpdateDirection.Both);
    }
}
