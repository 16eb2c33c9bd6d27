using System;

namespace OblaRo.Utils
{
    /// <summary>
    /// Runs an action when it is disposed, once; a <c>using</c> block defers the action to the end
    /// of the block.
    /// </summary>
    public class DeferredAction : Disposable
    {
        readonly Action? _action;

        public DeferredAction(Action? action)
        {
            _action = action;
        }

        /// <summary>
        /// The action runs only on explicit disposal, never from finalization.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
                _action?.Invoke();
        }
    }
}
