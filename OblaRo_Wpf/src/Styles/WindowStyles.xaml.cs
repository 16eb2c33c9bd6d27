/*
 * Handles the header and caption buttons of a window template defined in this resource dictionary.
 * Every handler reaches the window through the sender's TemplatedParent and casts it to Window, so
 * these handlers only work on elements that sit directly in a Window's control template.
 */
namespace OblaRo.Styles
{
    public partial class WindowStyles
    {
        public WindowStyles()
        {
            InitializeComponent();
        }

        private void WindowHeader_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var target = ((System.Windows.FrameworkElement)sender).TemplatedParent;
            var window = (System.Windows.Window)target;
            // WPF's DragMove requires the left button to be held down, so the check avoids calling
            // it after the press has already ended.
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                window.DragMove();
            }
        }

        private void OnCloseClick(object sender, System.Windows.RoutedEventArgs e)
        {
            var target = ((System.Windows.FrameworkElement)sender).TemplatedParent;
            var window = (System.Windows.Window)target;
            window.Close();
        }

        private void OnMaximizeRestoreClick(object sender, System.Windows.RoutedEventArgs e)
        {
            var target = ((System.Windows.FrameworkElement)sender).TemplatedParent;
            var window = (System.Windows.Window)target;
            // Any state other than Normal, including Minimized, goes back to Normal.
            if (window.WindowState == System.Windows.WindowState.Normal)
            {
                window.WindowState = System.Windows.WindowState.Maximized;
            }
            else
            {
                window.WindowState = System.Windows.WindowState.Normal;
            }
        }

        private void OnMinimizeClick(object sender, System.Windows.RoutedEventArgs e)
        {
            var target = ((System.Windows.FrameworkElement)sender).TemplatedParent;
            var window = (System.Windows.Window)target;
            window.WindowState = System.Windows.WindowState.Minimized;
        }
    }
}
