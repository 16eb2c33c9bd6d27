using OblaRo.Threading;

namespace OblaRo.Drawing
{
    /// <summary>
    /// A change that executes user-defined delegate functions to apply the initial and final states of the change.
    /// </summary>
    public class DelegatedCanvasChange : CanvasChange
    {
        /// <summary>
        /// Both delegates run synchronously and are always treated as a change, since their effect
        /// can't be inspected.
        /// </summary>
        public DelegatedCanvasChange(Action<ICanvasList> applyInitial, Action<ICanvasList> applyFinal)
        {
            _applyInitial = applyInitial;
            _applyFinal = applyFinal;
            HasChanges = true;
        }

        protected override Task OnApplyInitial(ICanvasList content)
        {
            // Wraps the synchronous delegate so it fits the async pipeline.
            return TaskHelper.InvokeAndReturnAsTask(() => _applyInitial(content));
        }

        protected override Task OnApplyFinal(ICanvasList content)
        {
            return TaskHelper.InvokeAndReturnAsTask(() => _applyFinal(content));
        }

        private readonly Action<ICanvasList> _applyInitial;
        private readonly Action<ICanvasList> _applyFinal;
    }
}
