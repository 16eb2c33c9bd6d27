/*
 * Steps the focused canvas's timeline forward by the configured small step. The base class does
 * the relative seek, and this class adds an enable check that uses the timeline GetTimeline
 * returns.
 */
using OblaRo.Drawing.Animation;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels.Designations;
using OblaRo.ViewModels;

namespace OblaRo.Commands.Playback
{
    public interface IFrameStepForwardCommand : ICommand<ICanvasViewModel> { }

    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IFrameStepForwardCommand))]
    public class FrameStepForwardCommand : FrameStepCommandBase, IFrameStepForwardCommand
    {
        public FrameStepForwardCommand(ICommandContext commandContext)
            : base(commandContext)
        {
            DisplayName = "Step Forward by One Frame";
            DisplayNameMultiLine = "Step Forward"+ Str.Nl + "by One Frame";
        }

        /// <summary>
        /// Disabled during a designation preview or when the timeline cannot seek forward.
        /// </summary>
        protected override bool CanExecuteOverride(OblaRo.ViewModels.ICanvasViewModel param)
        {
            // GetTimeline may swap param for the focused designation editor or viewer, so the
            // preview check below tests the view model the step would act on.
            var timeline = GetTimeline(ref param);
            // A null timeline disables the command. A param that is not an editor yields null,
            // which is not true, so only a playing preview blocks it.
            return (timeline?.CanSeekForward ?? false) && (param as IDesignationEditorViewModel)?.IsPlayingPreview != true;
        }

        protected override System.TimeSpan GetStep()
        {
            return CommandContext.AppSettings.Audiovisuals.StepSmall;
        }
    }
}
