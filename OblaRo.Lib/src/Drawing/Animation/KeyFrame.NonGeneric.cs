/*
 * Base for animation key frames: each frame holds a time Position and an Easing, and raises
 * property-change notifications through the observable base. Equality defaults to reference
 * identity, and derived frames can override it to compare position and value.
 */
using ObservableBase = CommunityToolkit.Mvvm.ComponentModel.ObservableObject;
using System;
using OblaRo.Extensions;

namespace OblaRo.Drawing.Animation; 

public abstract class KeyFrame : ObservableBase, IEquivalence
{
    private EasingFunction _easing;
    private TimeSpan _position;

    protected KeyFrame()
    {
    }

    public bool IsEquivalent(object? other) => IsEquivalent(other, Tolerance.DefaultOffset);

    /// <summary>
    /// Frames compare by reference unless a derived frame compares its position and value.
    /// </summary>
    public virtual bool IsEquivalent(object? other, Tolerance tolerance) => ReferenceEquals(this, other);

    public TimeSpan Position
    {
        get => _position;
        set
        {
            // A new position within the default tolerance of the current one is ignored, so tiny
            // drifts raise no change notification.
            if (value.IsEquivalent(_position))
                return;

            SetProperty(ref _position, value);
        }
    }

    public EasingFunction Easing
    {
        get => _easing;
        set => SetProperty(ref _easing, value);
    }
}
