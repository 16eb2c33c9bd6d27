/*
 * Steps the media one small step backward through FrameStepCommandBase. It stays disabled when the
 * resolved timeline cannot seek backward, or while a designation editor is playing its preview.
 */
using OblaRo.Drawing.Animation;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels.Designations;
using OblaRo.ViewModels;

namespace OblaRo.Commands.Playback
{
    public interface IFrameStepBackwardCommand : ICommand<ICanvasViewModel> { }

    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IFrameStepBackwardCommand))]
    public class FrameStepBackwardCommand : FrameStepCommandBase, IFrameStepBackwardCommand
    {
        public FrameStepBackwardCommand(ICommandContext commandContext)
            : base(commandContext)
        {
            DisplayName = "Step Backward by One Frame";
            DisplayNameMultiLine = "Step Backward"+ Str.Nl + "by One Frame";
        }

        protected override bool CanExecuteOverride(OblaRo.ViewModels.ICanvasViewModel param)
        {
            var timeline = GetTimeline(ref param);
            // GetTimeline may replace param with the focused editor or viewer, so the preview
            // check applies to that view model. A non-editor gives null, which != true treats as
            // not previewing.
            return (timeline?.CanSeekBackward ?? false) && (param as IDesignationEditorViewModel)?.IsPlayingPreview != true;
        }

        protected override System.TimeSpan GetStep()
        {
            // The step is negative so the relative seek in the base moves backward.
            return -CommandContext.AppSettings.Audiovisuals.StepSmall;
        }
    }
}
