/*
 * Code-behind for the task manager dialog. Its two buttons call StopSelectedWork or StopAllWork
 * only when ViewModel is a TaskManagerViewModel, and do nothing when it is null or another type.
 */
using System.Windows;
using OblaRo.ViewModels;

namespace OblaRo.Views
{
    /// <summary>
    /// Interaction logic for TaskManagerView.xaml
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.Global)]
    public partial class TaskManagerView : TaskManagerViewBase
    {
        public TaskManagerView()
        {
            InitializeComponent();
        }

        private void HandleStopSelectedWorkClick(object sender, RoutedEventArgs e) => (ViewModel as TaskManagerViewModel)?.StopSelectedWork();

        private void HandleStopAllWorkClick(object sender, RoutedEventArgs e) => (ViewModel as TaskManagerViewModel)?.StopAllWork();
    }
}
