/*
 * Runs the attach, detach and update lifecycle for a renderer bound to one CanvasDrawingVisual,
 * leaving the actual work to the virtual hooks. Each public call takes SyncLock through
 * TimedLocker. The _updating counter is raised around the hooks, so an Update call made from
 * inside a hook, or made during attach or detach, returns at once. Attach runs OnAttaching, marks
 * the renderer attached, runs OnAttached, releases the lock and then calls Update once. Detach
 * runs its two hooks around clearing IsAttached.
 */
using System.Windows.Media;

using OblaRo.Drawing.Effects;
using OblaRo.Extensions;
using OblaRo.Spatial;
using OblaRo.Threading;

using WinMedia = System.Windows.Media;

namespace OblaRo.Windows.Controls {
    public abstract class EffectRendererBase
        : IHasOwner<CanvasDrawingVisual>, IHasDispatcher {
        public IDispatcher Dispatcher => ((IHasDispatcher)Owner).Dispatcher;

        public bool IsAttached { get; private set; }

        public CanvasDrawingVisual Owner { get; }

        /// <summary>
        /// Counter instead of flag, so nested raises from Attach, Detach and Update stack
        /// correctly.
        /// </summary>
        private bool IsUpdating => _updating > 0;

        private int _updating;

        protected object SyncLock { get; } = new object();

        object IHasOwner.Owner => Owner;

        /// <summary>
        /// Gets or sets whether a mask is required when the renderer is
        /// attached to an unmasked context.
        /// </summary>
        public bool IsMaskRequired { get; protected set; } = false;

        public Thickness MaskPadding { get; protected set; }

        protected WinMedia.ContainerVisual Target { get; set; }

        protected EffectRendererBase(CanvasDrawingVisual owner) {
            Owner = owner;
            // The owner's background is the default target until a subclass replaces it.
            Target = Owner.Background;
        }

        public void Attach() {
            using (var locker = TimedLocker.Lock(SyncLock)) {
                // Attaching twice, or detaching while not attached, fails the Guard check.
                Guard.IsFalse(IsAttached, nameof(IsAttached));
                _updating++;

                OnAttaching();
                IsAttached = true;
                OnAttached();

                _updating--;
            }

            // Called after the lock block ends, so Update takes the lock itself and sees _updating
            // back at zero.
            Update();
        }

        public void Detach() {
            using var locker = TimedLocker.Lock(SyncLock);
            Guard.IsTrue(IsAttached, nameof(IsAttached));

            _updating++;

            OnDetaching();
            IsAttached = false;
            OnDetached();

            _updating--;
        }

        public void Update() {
            using var locker = TimedLocker.Lock(SyncLock);

            if (IsUpdating || !IsAttached) {
                return;
            }

            _updating++;

            // OnUpdated runs only when OnUpdating reports true; the default returns false, so
            // nothing is updated unless a subclass overrides it.
            if (OnUpdating()) {
                OnUpdated();
            }

            _updating--;
        }

        public override string ToString() =>
            this.ToDiagnostic(Target);

        protected virtual void OnAttaching() { }

        protected virtual void OnAttached() { }

        protected virtual void OnDetaching() { }

        protected virtual void OnDetached() { }

        protected virtual bool OnUpdating() => false;

        protected virtual void OnUpdated() { }
    }
}
