/*
 * Code-behind for a XAML resource dictionary whose window template routes mouse and caption-button
 * events to these handlers. A plain click on the path text or the header drags the host window. A
 * Ctrl-click on the path opens the current case folder through the view model's command. The
 * caption buttons close, maximize/restore or minimize the templated window.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OblaRo.Extensions;
using OblaRo.ViewModels;

namespace OblaRo.Themes
{
    /// <summary>
    /// Interaction logic for sku.dark.win.xaml
    /// </summary>
    public partial class TaldeRa_Dark_win : ResourceDictionary
    {
        public TaldeRa_Dark_win()
        {
            InitializeComponent();
        }

        private void PathTextBlock_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The conditions are checked in order, with TryHold last, so the case is held only for
            // a Ctrl-click on a view model; any failure falls through to dragging.
            if (sender is FrameworkElement element
                && element.DataContext is IViewModel viewModel
                && Keyboard.Modifiers.HasFlag(ModifierKeys.Control)
                && viewModel.ViewModelContext.Case.TryHold(out var context))
            {
                // Disposing releases the hold, even on the early return.
                using ( context )
                {
                    var caseFolder = context.CasePaths.CaseFolder;
                    // A missing folder returns without handling the event or dragging.
                    if (string.IsNullOrEmpty(caseFolder) || !Directory.Exists(caseFolder))
                        return;

                    viewModel.Commands.OpenInFilesystem.Execute(caseFolder);
                    e.Handled = true;
                }
            }
            else
            {
                // Drag the window when the path is clicked normally
                if ( sender is FrameworkElement fe )
                    fe.FindVisualAncestor<Window>()?.DragMove();
            }
        }

        private void WindowHeader_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var window = ((FrameworkElement)sender).FindVisualAncestor<Window>();

            // Handle window dragging (allows dragging from header)
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                window?.DragMove();
            }
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            // The cast requires a Window's control template; otherwise the cast or the call
            // throws.
            var window = (Window)((FrameworkElement)sender).TemplatedParent;
            window.Close();
        }

        private void OnMaximizeRestoreClick(object sender, RoutedEventArgs e)
        {
            var window = (Window)((FrameworkElement)sender).TemplatedParent;
            // Any state other than Normal, Minimized included, returns to Normal.
            window.WindowState = window.WindowState == WindowState.Normal
                ? WindowState.Maximized
                : WindowState.Normal;
        }

        private void OnMinimizeClick(object sender, RoutedEventArgs e)
        {
            var window = (Window)((FrameworkElement)sender).TemplatedParent;
            window.WindowState = WindowState.Minimized;
        }
    }
}
