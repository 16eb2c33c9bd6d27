/*
 * Code-behind for a dark theme dictionary. A Ctrl+click on the path text opens the current case
 * folder through the view model's command, and any other press on it, or a left press on the
 * header, starts dragging the window. The window is found through a visual-ancestor lookup and not
 * through TemplatedParent.
 */
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.ViewModels;
using System.IO;

namespace OblaRo.Themes
{
    public partial class Dark_mac
    {
        public Dark_mac()
        {
            InitializeComponent();
        }

        private void PathTextBlock_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is System.Windows.FrameworkElement el && el.DataContext is IViewModel viewModel)
            {
                if (System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control))
                {
                    // TryHold hands out a held case context, and the using block releases it on
                    // every return path.
                    if (viewModel.ViewModelContext.Case.TryHold(out ICaseContext caseContext))
                    {
                        using (caseContext)
                        {
                            var casePath = caseContext.CasePaths.CaseFolder;
                            // A missing or nonexistent folder ends the click unhandled and does
                            // not start a drag either.
                            if (string.IsNullOrEmpty(casePath) || !Directory.Exists(casePath))
                            {
                                return;
                            }

                            viewModel.Commands.OpenInFilesystem.Execute(casePath);
                            e.Handled = true;
                            return;
                        }
                    }

                    // A Ctrl+click with no case to hold does nothing at all, not even a drag.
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
        /// Returns false without dragging when el is null, as happens when the sender is not a
        /// FrameworkElement, or when the ancestor lookup finds no Window.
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
    }
}
