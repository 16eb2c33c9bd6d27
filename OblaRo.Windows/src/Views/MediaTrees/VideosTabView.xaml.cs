/*
 * Videos tab view built per request; its base binds it to the videos tab view model, under
 * nullable checks.
 */
#nullable enable



namespace OblaRo.Windows.Views.MediaTrees
{
    using ViewModels.MediaTrees;

    [ServiceRegistration(ServiceInstanceScope.Dependent)]
    public partial class VideosTabView : TabItemViewBase<IVideosTabViewModel>
    {
        public VideosTabView()
        {
            InitializeComponent();
        }
    }
}
