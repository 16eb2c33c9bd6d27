/*
 * Code-behind for a dark theme dictionary. A Ctrl+click on the path text opens the current case
 * folder through the view model's command. Any other press on the path text, or a left press on
 * the header, drags the window, which it finds by looking up the visual tree. The close,
 * maximize/restore and minimize buttons reach their window in a different way, by casting the
 * sender's TemplatedParent, so they only work on elements that sit directly in a Window's
 * template.
 */
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.ViewModels;
using System.IO;
using System.Windows;

namespace OblaRo.Themes
{
    public partial class Dark_win
    {
        public Dark_win()
        {
            InitializeComponent();
        }

        private void PathTextBlock_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is System.Windows.FrameworkElement el && el.DataContext is IViewModel viewModel)
            {
                if (System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control))
                {
                    // The held case context is released by the using block whether the folder
                    // opens or the method returns early.
                    if (viewModel.ViewModelContext.Case.TryHold(out ICaseContext caseContext))
                    {
                        using (caseContext)
                        {
                            var casePath = caseContext.CasePaths.CaseFolder;
                            // Nothing is opened for an empty path or a folder that does not exist,
                            // and the event stays unhandled with no drag.
                            if (string.IsNullOrEmpty(casePath) || !Directory.Exists(casePath))
                            {
                                return;
                            }

                            viewModel.Commands.OpenInFilesystem.Execute(casePath);
                            // Marking the event handled stops it here once the folder has been
                            // opened.
                            e.Handled = true;
                            return;
                        }
                    }

                    // A Ctrl+click when no case can be held ends here without dragging.
                    return;
                }
            }

            TryDragMove(sender as System.Windows.FrameworkElement);
        }

        private void WindowHeader_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                TryDragMove(sender as System.Windows.FrameworkElement);
            }
        }

        /// <summary>
        /// Returns false when el is null or the ancestor lookup yields no Window. Otherwise it
        /// starts WPF's DragMove and returns true.
        /// </summary>
        private static bool TryDragMove(System.Windows.FrameworkElement el)
        {
            if (el?.FindVisualAncestor<System.Windows.Window>() is System.Windows.Window window)
            {
                window.DragMove();
                return true;
            }

            return false;
        }

        #region WINDOW STYLE BUTTONS

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            // These handlers assume that the button's TemplatedParent is the Window itself.
            var target = ((FrameworkElement)sender).TemplatedParent;
            var window = (Window)target;
            window.Close();
        }

        private void OnMaximizeRestoreClick(object sender, RoutedEventArgs e)
        {
            var target = ((FrameworkElement)sender).TemplatedParent;
            var window = (Window)target;
            // Maximized and Minimized both go back to Normal, and only Normal goes to Maximized.
            if (window.WindowState == WindowState.Normal)
            {
                window.WindowState = WindowState.Maximized;
            }
            else
            {
                window.WindowState = WindowState.Normal;
            }
        }

        private void OnMinimizeClick(object sender, RoutedEventArgs e)
        {
            var target = ((FrameworkElement)sender).TemplatedParent;
            var window = (Window)target;
            window.WindowState = WindowState.Minimized;
        }

        #endregion
    }
}
