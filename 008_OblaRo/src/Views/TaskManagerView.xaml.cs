using System.Windows;

namespace OblaRo.Views
{
    /// <summary>
    /// Interaction logic for TaskManagerView.xaml
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.Global)]
    public partial class TaskManagerView : TaskManagerViewBase
    {
        /// <summary>
        /// Dialog view for ITaskManagerViewModel; its behaviour lives in XAML and base types.
        /// </summary>
        public TaskManagerView()
        {
            InitializeComponent();
        }
    }
}
