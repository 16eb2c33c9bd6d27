/*
 * Code-behind for the task manager dialog, a DialogViewBase over ITaskManagerViewModel that only
 * loads its XAML.
 */
using System.Diagnostics.CodeAnalysis;
using OblaRo.ViewModels;

using System.Windows;
using OblaRo.Windows.Framework;
using System.Windows.Controls;

namespace OblaRo.Windows.Views {
  /// <summary>
  /// Interaction logic for TaskManagerView.xaml
  /// </summary>
  [OblaRo.ServiceRegistration(OblaRo.ServiceInstanceScope.None)]
  public partial class TaskManagerView : TaskManagerViewBase {

    public TaskManagerView() {
      // Builds the visual tree declared in the XAML.
      this.InitializeComponent();
    }

  }


}
