using System;
using OblaRo.Services;

namespace OblaRo.Drawing
{
    /// <summary>
    /// Describes types that represent an operation and it's reversal to be used on some
    /// target of type <typeparamref name="T"/>
    /// </summary>
    /// <typeparam name="T">The type of target to modify when the operation occurs</typeparam>
    public class Interaction<T> : Interaction 
        where T : class
    {
        /// <summary>
        /// Signifies the start of an interactive operation operation so that necessary configuration 
        /// and preparation are made to the provided <paramref name="target"/>
        /// </summary>
        /// <param name="target">The target be modified as a result of this operation</param>
        /// <param name="canvasContext">The <see cref="ICanvasContext"/> that hosts graphical canvas intended
        /// to be affected by the this interaction</param>
        /// <param name="endedCallback">A method to invoke when the interactive operation has come to an end</param>
        public virtual void Begin(T target, ICanvasContext canvasContext, Action<bool>? endedCallback)
        {
            // The target is set before the base Begin so OnBegin can use it.
            this.Target = target;
            this.Begin(canvasContext, endedCallback);
        }

        protected override void OnEnded()
        {
            base.OnEnded();
            // The target is cleared only after End; Cancel does not call OnEnded, so the target
            // stays set after a cancel.
            this.Target = null;
        }

        /// <summary>
        /// Gets the instance that will be modified as a result of this interaction
        /// </summary>
        protected T? Target { get; private set; }
    }

    /// <summary>
    /// Describes the overall behavior of an interaction that can commence, persist and end
    /// </summary>
    public class Interaction
    {
        private Action<bool>? _endedCallback;

        /// <summary>
        /// Gets a value indicating if the interaction is actively occurring
        /// </summary>
        public bool IsActive { get; private set; }

        /// <summary>
        /// Signifies the start of an interactive operation operation so that necessary configuration 
        /// and preparation are made so that the interaction may proceed until it is <see cref="Cancel"/>'d
        /// or <see cref="End"/>'d
        /// </summary>
        /// <param name="canvasContext">The <see cref="ICanvasContext"/> that hosts graphical canvas intended
        /// to be affected by the this interaction</param>
        /// <param name="endedCallback">A method to invoke when the interactive operation has come to an end</param>
        public void Begin(ICanvasContext canvasContext, Action<bool>? endedCallback)
        {
            this.CanvasContext = canvasContext;
            this._endedCallback = endedCallback;
            this.IsActive = true;
            this.OnBegin();
        }

        ///<summary>Signifies that the interactive operation should be undone and stop</summary>
        public void Cancel()
        {
            // IsActive is cleared before OnCancel so the state reads as inactive while restoring.
            this.IsActive = false;
            this.OnCancel();
            // The callback receives false for a cancel and true for a normal end, and is invoked
            // at most once per Begin.
            this._endedCallback?.Invoke(false);
            this._endedCallback = null;
            this.CanvasContext = null;
        }

        /// <summary>Signifies that the interactive operation should conclude naturally without undoing
        /// the effects of the interactive operation</summary>
        public CanvasChange End()
        {
            this.IsActive = false;
            // OnEnd runs before the callback and OnEnded, while the target and context are still
            // set.
            var change = this.OnEnd();
            this._endedCallback?.Invoke(true);
            this._endedCallback = null;
            this.OnEnded();
            this.CanvasContext = null;
            return change;
        }

        /// <summary>
        /// When implemented by a derived type, performs steps that ensure that subsequent interactions with the application
        /// with this instance are performed correctly
        /// </summary>
        protected virtual void OnBegin()
        {
        }

        /// <summary>
        /// When implemented by a derived type, performs steps that reverse or undo any work toward the 
        /// target that occurred as a result of the operation
        /// </summary>
        protected virtual void OnCancel()
        {
        }

        /// <summary>
        /// When implemented by a derived type, performs steps that finalize the interactive operation
        /// </summary>
        protected virtual CanvasChange OnEnd()
        {
            return CanvasChange.None;
        }

        /// <summary>
        /// When implemented by a derived type, performs clean up subsequent to an
        /// interactive operation
        /// </summary>
        protected virtual void OnEnded()
        {
        }

        /// <summary>
        /// Gets the <see cref="ICanvasContext"/> that hosts the graphical canvas that will be affected
        /// by this task
        /// </summary>
        protected ICanvasContext? CanvasContext { get; private set; }
    }
}
