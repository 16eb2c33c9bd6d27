/*
 * Animates the change from one canvas visual to another. The constructor picks a storyboard from
 * the transition's type, Begin starts it and waits on a completion source, and End cuts it short.
 * Cross-fades fade the incoming visual in and then fade the outgoing one out. Other timed
 * transitions only fade the incoming visual in. Immediate, null or zero-length transitions get no
 * storyboard and finish at once through OnEnded, which clears the incoming visual's effect and
 * releases whoever awaits Begin.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using OblaRo.Drawing;
using OblaRo.Drawing.Effects;
using OblaRo.Services;
using static OblaRo.Extensions.ObjectExtensions;
using OblaRo.Extensions;

namespace OblaRo.Controls;

public partial class CanvasVisualTransition
{
    /// <summary>
    /// Completed by OnEnded through TrySetResult, so ending a second time (End after the storyboard
    /// has finished) does nothing.
    /// </summary>
    private readonly TaskCompletionSource<object?> _completed = new();

    public CanvasVisualTransition(Transition transition, CanvasVisual? from, CanvasVisual to, CanvasVisual container)
    {
        // Each instance takes the next value of a counter shared by all instances, so the first
        // transition gets 1.
        _transitionId = _nextTransitionId = _nextTransitionId + 1;
        CanvasContext = container.CanvasContext;
        From = from;
        To = to;
        Container = container;
        Transition = transition;

        Storyboard = BuildStoryboard();
    }

    public async Task Begin()
    {
        try
        {
            // With no storyboard the transition ends at once, so a caller awaiting Begin does not
            // wait forever.
            if (Storyboard is null)
            {
                OnEnded();
                return;
            }

            Storyboard.Begin();
            await _completed.Task;
        }
        catch (Exception ex)
        {
            // Failures are logged and not rethrown, so the awaiting caller just sees Begin return.
            Log.Handle(ex, LogAspect.Rendering, false);
        }
    }

    public void End()
    {
        // Ends explicitly rather than relying on the storyboard's Completed event, then stops the
        // animation if there is one.
        OnEnded();
        Storyboard?.Stop();
    }

    public override string ToString() => this.ToDiagnostic(Transition);

    private Storyboard? BuildStoryboard()
    {
        Transition transition = Transition;

        Storyboard? storyboard = transition switch
        {
            ImmediateTransition or null => BuildImmediateStoryboard(),
            CrossFadeTransition => BuildCrossfadeStoryboard(),
            _ => BuildShaderTransitionStoryboard(),
        };

        return storyboard;
    }

    private Storyboard? BuildCrossfadeStoryboard()
    {
        CrossFadeTransition? crossfade = Transition as CrossFadeTransition;
        Guard.IsNotNull(crossfade, "transition", LogLevel.Warning);

        // A partly visible incoming visual fades on from its current opacity, while one at full
        // opacity starts again from 0. The outgoing visual fades from whatever opacity it has now,
        // which requires From to be non-null.
        double fromTarget = To.Opacity < 1 ? To.Opacity : 0;
        double toTarget = From!.Opacity;
        // Each half is scaled by how far it has left to go. With To at 0.4 and From at 0.3,
        // max(0.6, 0.3) = 0.6, so a 500 ms cross-fade runs each half for 300 ms.
        float ratio = (float)Math.Max(1 - fromTarget, toTarget);
        Duration duration = crossfade.Duration.Multiply(ratio);

        DoubleAnimation fadeIn = new()
        {
            From = fromTarget,
            To = 1,
            Duration = duration
        };

        // The fade-out begins only when the fade-in ends, so the whole storyboard lasts twice the
        // scaled duration.
        DoubleAnimation fadeOut = new()
        {
            From = toTarget,
            To = 0,
            BeginTime = duration.TimeSpan,
            Duration = duration
        };

        fadeIn.SetValue(Storyboard.TargetProperty, To);
        fadeIn.SetValue(Storyboard.TargetPropertyProperty, new PropertyPath(UIElement.OpacityProperty));
        fadeOut.SetValue(Storyboard.TargetProperty, From);
        fadeOut.SetValue(Storyboard.TargetPropertyProperty, new PropertyPath(UIElement.OpacityProperty));

        Storyboard storyboard = new();
        storyboard.Children.Add(fadeIn);
        storyboard.Children.Add(fadeOut);
        // The handler is hooked before Freeze, after which the storyboard can no longer be
        // modified.
        storyboard.Completed += new EventHandler(Storyboard_Completed);
        storyboard.Freeze();

        return storyboard;
    }

    private Storyboard? BuildImmediateStoryboard() => null;

    /// <summary>
    /// The other timed transitions (wipe, slide, blinds, pixelate, ...) are pixel-shader effects,
    /// and no compiled shaders ship with the program: the incoming visual fades in over the
    /// transition's duration instead.
    /// </summary>
    private Storyboard? BuildShaderTransitionStoryboard()
    {
        // A zero duration covers transitions that are not timed and timed ones set to zero, and
        // both skip animation.
        if (IsImmediate)
        {
            return BuildImmediateStoryboard();
        }

        DoubleAnimation fadeIn = new()
        {
            From = 0,
            To = 1,
            Duration = new Duration(Duration)
        };

        fadeIn.SetValue(Storyboard.TargetProperty, To);
        fadeIn.SetValue(Storyboard.TargetPropertyProperty, new PropertyPath(UIElement.OpacityProperty));

        Storyboard storyboard = new();
        storyboard.Children.Add(fadeIn);
        storyboard.Completed += new EventHandler(Storyboard_Completed);
        storyboard.Freeze();

        return storyboard;
    }

    private void OnEnded()
    {
        // Clears any effect left on the incoming visual once the transition is over.
        To.Effect = null;
        _completed.TrySetResult(null);
    }

    private void Storyboard_Completed(object? sender, EventArgs e) => OnEnded();

    private ICanvasContext CanvasContext { get; }
    protected Storyboard? Storyboard { get; }

    public bool IsImmediate => Duration == TimeSpan.Zero;

    /// <summary>
    /// Only timed transitions carry a duration; every other kind counts as zero, which makes it
    /// immediate.
    /// </summary>
    public TimeSpan Duration => Transition is TimedTransition timed ? timed.Duration : TimeSpan.Zero;
    /// <summary>
    /// True for any non-null transition other than a cross-fade or an immediate one.
    /// </summary>
    public bool IsUsingBrush => Transition is not null
        && Transition!.IsOfAnyType<CrossFadeTransition, ImmediateTransition>() is false;

    public CanvasVisual? Container { get; }
    public Transition Transition { get; }

    public CanvasVisual? From { get; }
    public CanvasVisual To { get; }
    private static int _nextTransitionId;
    private readonly int _transitionId;
}
