/*
 * Code-behind for a timeline scripts tab item bound to ITimelineScriptsTabViewModel, registered as
 * a service, with its content defined in XAML.
 */
using OblaRo.ViewModels.MediaTrees;
using OblaRo.Windows.Views;
using System.Windows;
using System.Windows.Controls;

namespace OblaRo.Windows.Views.MediaTrees
{
    [ServiceRegistration]
    public partial class TimelineScriptsTabView : TabItemViewBase<ITimelineScriptsTabViewModel>
    {
        public TimelineScriptsTabView()
        {
            InitializeComponent();
        }
    }
}
