/*
 * Runs an animated switch from one canvas visual to another. The constructor builds a storyboard
 * from the transition type: a cross-fade animates the opacities, an immediate or null transition
 * has no storyboard, and any other timed transition animates the progress of a shader effect
 * placed on the target visual. Begin starts the storyboard and waits on a completion source that
 * OnEnded sets, either when the storyboard finishes or when End is called. OnEnded also removes
 * the shader effect from the target visual.
 */
using OblaRo.Drawing.Effects;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Windows.Services;
using OblaRo.Windows.Shaders;

using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace OblaRo.Windows.Controls
{
    public class CanvasVisualTransition
    {
        #region fields
        /// <summary>
        /// Shared by all instances; each new instance takes the next value, starting at 1.
        /// </summary>
        private static int _nextTransitionId = 0;

        private readonly int _transitionId = ++_nextTransitionId;
        /// <summary>
        /// Set by OnEnded with TrySetResult, so ending more than once does not throw.
        /// </summary>
        private readonly TaskCompletionSource<object> _completed = new TaskCompletionSource<object>();
        #endregion
        public CanvasVisualTransition(Transition transition,
                                      CanvasVisual from,
                                      CanvasVisual to,
                                      CanvasVisual container)
        {
            this.CanvasContext = container.CanvasContext;
            this.From = from;
            this.To = to;
            this.Container = container;
            this.Transition = transition;

            // Because the storyboard is built here, the shader path puts its effect on To at
            // construction, before Begin.
            this.Storyboard = BuildStoryboard();
        }

        public async Task Begin()
        {
            try
            {
                if(this.Storyboard is null)
                {
                    // With no storyboard the transition ends at once and Begin returns.
                    OnEnded();
                    return;
                }

                this.Storyboard.Begin();
                // Waits until the storyboard completes or End is called.
                await _completed.Task;
            }
            catch(Exception ex)
            {
                // Failures are logged and not rethrown to the caller.
                Log.Handle(ex);
            }
        }
        public void End()
        {
            // Completes the pending task before stopping, so an awaiting Begin resumes even though
            // a stopped storyboard does not raise Completed.
            OnEnded();
            this.Storyboard?.Stop();
        }

        public override string ToString() => this.ToDiagnostic(Transition);

        private Storyboard BuildStoryboard()
        {
            return Transition switch
            {
                CrossFadeTransition => BuildCrossfadeStoryboard(),
                ImmediateTransition or null => BuildImmediateStoryboard(),
                _ => BuildShaderTransitionStoryboard(),
            };
        }

        private Storyboard BuildShaderTransitionStoryboard()
        {
            var transition = Transition.Clone(false) as TimedTransition;
            // Any transition reaching this path must clone to a TimedTransition, or the guard
            // fails.
            Guard.IsNotNull(transition, nameof(transition));

            var effect = MediaProvider.GetPlatformTransition(transition, CanvasContext);
            // A brush of the From visual becomes the shader's second input, while the effect
            // itself sits on To, so the shader mixes both.
            var visual = new System.Windows.Media.VisualBrush(this.From)
            {
                AutoLayoutContent = true
            };
            try
            {
                effect.InputTwo = visual;
                // A failure here is logged and the storyboard is still built.
                if(effect.CanFreeze && !effect.IsFrozen)
                    effect.Freeze();
            }
            catch(Exception ex)
            {
                Log.Handle(ex);
            }

            var duration = new Duration(this.Duration);
            // Progress runs from 0 to 1 over the transition's duration.
            var animation = new DoubleAnimation(0d, 1d, duration);
            animation.SetValue(Storyboard.TargetProperty, effect);
            animation.SetValue(Storyboard.TargetPropertyProperty, new PropertyPath(TransitionShaderEffect.ProgressProperty));

            this.To.Effect = effect;

            var storyboard = new Storyboard();
            storyboard.Children.Add(animation);
            storyboard.Completed += Storyboard_Completed;
            storyboard.Freeze();

            return storyboard;
        }

        private Storyboard BuildCrossfadeStoryboard()
        {
            var transition = this.Transition as CrossFadeTransition;
            Guard.IsNotNull(transition, nameof(transition));

            // To starts from its current opacity only when it is partly shown; at full opacity it
            // starts from 0.
            var toStart = To.Opacity < 1 ? To.Opacity : 0;
            var fromStart = From.Opacity;
            // The duration is scaled by the larger opacity change: To at 0.4 and From at 0.5 give
            // max(0.6, 0.5) = 0.6, so each fade takes 60% of the transition time.
            var opRange = (float)Math.Max(1 - toStart,
                                          fromStart);
            var duration = new Duration(transition.Duration.Multiply(opRange));
            var toAnimation = new DoubleAnimation()
            {
                From = toStart,
                To = 1,
                Duration = duration
            };
            var fromAnimation = new DoubleAnimation()
            {
                From = fromStart,
                To = 0,
                BeginTime = duration.TimeSpan,
                Duration = duration
            };

            toAnimation.SetValue(Storyboard.TargetProperty, To);
            toAnimation.SetValue(Storyboard.TargetPropertyProperty, new PropertyPath(UIElement.OpacityProperty));

            fromAnimation.SetValue(Storyboard.TargetProperty, From);
            fromAnimation.SetValue(Storyboard.TargetPropertyProperty, new PropertyPath(UIElement.OpacityProperty));

            var storyboard = new Storyboard();
            storyboard.Children.Add(toAnimation);
            storyboard.Children.Add(fromAnimation);
            storyboard.Completed += Storyboard_Completed;
            // The Completed handler is attached before the storyboard is frozen.
            storyboard.Freeze();

            return storyboard;
        }

        private Storyboard BuildImmediateStoryboard()
        {
            // A null storyboard makes Begin end the transition at once.
            return null;
        }

        private void OnEnded()
        {
            // Clears any shader effect set by the shader path; the cross-fade path sets none.
            this.To.Effect = null;
            _completed.TrySetResult(null);
        }

        private void Storyboard_Completed(object sender, EventArgs e)
        {
            OnEnded();
        }

        #region properties

        private ICanvasContext CanvasContext { get; }
        private IWindowsMediaProvider MediaProvider => (IWindowsMediaProvider)CanvasContext.MediaProvider;

        protected Storyboard Storyboard { get; }

        #region public properties
        /// <summary>
        /// True when the transition is not timed or its duration is zero.
        /// </summary>
        public bool IsImmediate => Duration == TimeSpan.Zero;
        public TimeSpan Duration => (Transition as TimedTransition)?.Duration ?? TimeSpan.Zero;
        public bool IsUsingBrush
        {
            get
            {
                // A null transition uses no brush.
                if(!(Transition is Transition t))
                    return false;

                // Only the shader path, which samples From through a VisualBrush, counts as using
                // a brush.
                return !t.IsOfAnyType<CrossFadeTransition, ImmediateTransition>();
            }
        }
        public CanvasVisual Container { get; }
        public Transition Transition { get; }
        public CanvasVisual From { get; }
        public CanvasVisual To { get; }
        #endregion

        #endregion
    }
}
