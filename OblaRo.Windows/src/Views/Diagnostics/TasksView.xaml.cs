namespace OblaRo.Windows.Views.Diagnostics
{
    using ViewModels.Diagnostics;

    [ServiceRegistration(ServiceInstanceScope.Dependent)]
    public partial class TasksView : DockableViewBase<ITasksViewModel>
    {
        public TasksView()
        {
            // Loads the XAML: the list of the view model's background tasks.
            InitializeComponent();
        }
    }
}
