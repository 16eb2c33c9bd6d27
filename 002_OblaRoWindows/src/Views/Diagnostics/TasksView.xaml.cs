namespace OblaRo.Windows.Views.Diagnostics
{
    using ViewModels.Diagnostics;

    [ServiceRegistration(ServiceInstanceScope.Dependent)]
    public partial class TasksView : DockableViewBase<ITasksViewModel>
    {
        public TasksView()
        {
            // Loads the XAML, whose content is just an empty grid.
            InitializeComponent();
        }
    }
}
