/*
 * Alternate forward frame step. The shared base class seeks the focused canvas's timeline forward
 * by the small step this class returns. When no view model is passed, the hotkey-focused
 * presentation display is tried first.
 */
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Playback
{
        public interface IFrameStepForward2Command : ICommand<ICanvasViewModel> { }

    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IFrameStepForward2Command))]
        public class FrameStepForward2Command : FrameStepCommandBase, IFrameStepForward2Command
    {
        public FrameStepForward2Command(ICommandContext commandContext)
            : base(commandContext)
        {
            DisplayName = "Step Forward by One Frame (Alternate)";
            DisplayNameMultiLine = "Step Forward" + Str.Nl + "by One Frame (Alternate)";
        }

        /// <summary>
        /// Falls back to the hotkey-focused presentation display when no parameter is passed.
        /// </summary>
        protected override bool TryPrepareParameter(ref ICanvasViewModel parameter)
        {
            // Only a null parameter is replaced, so an explicit view model from the caller is
            // kept. If the hotkey-focused view model is not a presentation display, the parameter
            // stays null and the base class handles it.
            if (parameter == null && CommandContext.NavigationService.HotkeyFocusedViewModel is IPresentationDisplayViewModel viewModel)
                parameter = viewModel;

            return base.TryPrepareParameter(ref parameter);
        }

        protected override System.TimeSpan GetStep()
        {
            // Positive small step, added to the current position.
            return CommandContext.AppSettings.Audiovisuals.StepSmall;
        }
    }
}
