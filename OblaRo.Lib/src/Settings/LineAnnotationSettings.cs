/*
 * Holds two settings beyond the stroked ones, rounded joints and the arrowhead, and moves them
 * three ways: into another settings object, onto an annotation's stroke and arrow shape, and into
 * an equivalence check. Each override runs the base step first, so the stroked settings are
 * handled before these two are applied or compared.
 */
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using StrokeJointStyle = OblaRo.Graphics.StrokeJointStyle;
using OblaRo.Spatial;

namespace OblaRo.Settings;

/// <summary>
/// Settings of lines, arrows and freehand strokes: the outline settings with rounded joints and
/// the arrowhead.
/// </summary>
public class LineAnnotationSettings : StrokedAnnotationSettings
{
    private bool _useRoundedCorners;
    private Arrowhead _arrowhead;

    public bool UseRoundedCorners
    {
        get => _useRoundedCorners;
        set => Notifier.SetProperty(ref _useRoundedCorners, value);
    }

    public Arrowhead Arrowhead
    {
        get => _arrowhead;
        set => Notifier.SetProperty(ref _arrowhead, value);
    }

    public override void SetDefaults()
    {
        base.SetDefaults();

        UseRoundedCorners = true;
        Arrowhead = Arrowhead.Default;
    }

    public override void CopyTo(AnnotationSettings destination, bool deepCopy = false)
    {
        base.CopyTo(destination, deepCopy);

        // A destination of another settings type keeps the base values just copied and skips these
        // two.
        if (destination is not LineAnnotationSettings d)
            return;

        d.UseRoundedCorners = UseRoundedCorners;
        d.Arrowhead = Arrowhead;
    }

    /// <summary>
    /// Rounds the joints of the outline, and gives an arrow its arrowhead.
    /// </summary>
    public override void CopyTo(Annotation destination, bool deepCopy = false)
    {
        base.CopyTo(destination, deepCopy);

        // The property pattern matches only a StrokedStyle whose Stroke is non-null, and any other
        // style keeps its joints. When UseRoundedCorners is false the joint is set to Angled
        // rather than left as it was.
        if (destination.Style is StrokedStyle { Stroke: { } stroke })
            stroke.JointStyle = UseRoundedCorners ? StrokeJointStyle.Rounded : StrokeJointStyle.Angled;

        // Any shape other than Arrow takes no arrowhead.
        if (destination.Shape is Arrow arrow)
            arrow.Arrowhead = Arrowhead;
    }

    /// <summary>
    /// The base comparison runs first and the type test second, so an object of another type fails
    /// even if the base would accept it. The arrowhead is compared with Equals and does not use the
    /// tolerance.
    /// </summary>
    public override bool IsEquivalent(object? other, Tolerance tolerance)
    {
        return base.IsEquivalent(other, tolerance)
            && other is LineAnnotationSettings o
            && UseRoundedCorners == o.UseRoundedCorners
            && Arrowhead.Equals(o.Arrowhead);
    }
}
