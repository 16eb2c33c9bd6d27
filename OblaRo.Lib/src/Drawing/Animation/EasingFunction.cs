namespace OblaRo.Drawing.Animation;

/// <summary>
/// Maps the linear progress between two keyframes (0 to 1) to the eased progress (see
/// <see cref="Easing"/>).
/// </summary>
public delegate float EasingFunction(float percent);
