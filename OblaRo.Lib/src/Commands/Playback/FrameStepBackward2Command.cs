/*
 * An alternate one-frame backward step that also works on a presentation display holding hotkey
 * focus when no parameter is given. Resolving the timeline and seeking are left to
 * FrameStepCommandBase.
 */
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Playback
{
    public interface IFrameStepBackward2Command : ICommand<ICanvasViewModel> { }

    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IFrameStepBackward2Command))]
    public class FrameStepBackward2Command : FrameStepCommandBase, IFrameStepBackward2Command
    {
        public FrameStepBackward2Command(ICommandContext commandContext)
            : base(commandContext)
        {
            DisplayName = "Step Backward by One Frame (Alternate)";
            DisplayNameMultiLine = "Step Backward" + Str.Nl + "by One Frame (Alternate)";
        }

        protected override bool TryPrepareParameter(ref ICanvasViewModel parameter)
        {
            // The hotkey-focused view model is used only when no parameter was passed and it is a
            // presentation display. The base preparation then runs on the result either way.
            if (parameter == null && CommandContext.NavigationService.HotkeyFocusedViewModel is IPresentationDisplayViewModel viewModel)
                parameter = viewModel;

            return base.TryPrepareParameter(ref parameter);
        }

        protected override System.TimeSpan GetStep()
        {
            // The negated StepSmall gives a backward move, because the base seeks relative to the
            // current position.
            return -CommandContext.AppSettings.Audiovisuals.StepSmall;
        }
    }
}
