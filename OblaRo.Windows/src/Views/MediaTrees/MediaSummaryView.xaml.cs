/*
 * Code-behind for a media summary view bound to IMediaSummaryViewModel, registered as a service
 * and defined in XAML.
 */
using OblaRo.ViewModels.MediaTrees;
using System.Windows;
using System.Windows.Controls;

namespace OblaRo.Windows.Views.MediaTrees
{
    [ServiceRegistration]
    public partial class MediaSummaryView : ViewBase<IMediaSummaryViewModel>
    {
        public MediaSummaryView()
        {
            InitializeComponent();
        }
    }
}
