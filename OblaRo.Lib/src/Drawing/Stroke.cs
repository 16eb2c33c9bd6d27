/*
 * Models the pen that outlines a shape: a brush, a thickness and a joint style. Each setter stores
 * its value through the notifier and, only when the value actually changes, invalidates the
 * platform instance and raises the change events. The stroke subscribes to whichever brush it
 * currently holds. A field provider built from FillSerializableFields drives both CopyTo and the
 * ISerializable members.
 */
using System;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using StrokeJointStyle = OblaRo.Graphics.StrokeJointStyle;

namespace OblaRo.Drawing;

/// <summary>
/// The pen that outlines a shape: a brush, a thickness and the style of its joints. Edits made
/// inside the brush are forwarded as this stroke's Changed event.
/// </summary>
public class Stroke : PlatformBase<Stroke>, ICanTransform<Stroke>, ISerializable
{
    private readonly IDataFieldProvider _fieldProvider;
    private Brush? _brush;
    private float _thickness;
    private StrokeJointStyle _jointStyle;

    public Stroke()
    {
        // GetType() keys the provider to the runtime type, so subclasses that override
        // FillSerializableFields add their own fields; a property left out of that method is
        // neither copied nor serialized.
        _fieldProvider = DataFieldProvider.Create(GetType(), DataObjectType.Stroke, FillSerializableFields);
    }

    public override string ToString() => this.ToDiagnostic(Brush, Thickness);

    public override Stroke CloneEmpty() => new Stroke();

    public override void CopyTo(Stroke destination, bool copyPlatformInstanceReference, bool deepCopy = false)
    {
        base.CopyTo(destination, copyPlatformInstanceReference, deepCopy);
        // Only the fields registered in FillSerializableFields are copied here, after the base
        // copy.
        _fieldProvider.CopyValues(this, destination, deepCopy);
    }

    public override bool IsEquivalent(object? other, Tolerance tolerance)
    {
        if (other is not Stroke b)
            return false;

        // Two null brushes count as equivalent; a null brush against a non-null one does not.
        if ((Brush == null) != (b.Brush == null))
            return false;

        if (Brush != null && !Brush.IsEquivalent(b.Brush, tolerance))
            return false;

        return Thickness.IsEquivalent(b.Thickness, tolerance) && JointStyle == b.JointStyle;
    }

    /// <summary>
    /// The thickness scales with the matrix, so a stroke of 2 under a 2x scale becomes 4; the
    /// source stroke is left unchanged.
    /// </summary>
    public virtual Stroke Transform(ITransform matrix)
    {
        var result = Clone(true);
        // A null brush stays null, while a non-null brush is replaced by its own transformed
        // result.
        result.Brush = result.Brush?.Transform(matrix);
        result.Thickness = matrix.Transform(Thickness);
        return result;
    }

    protected virtual void FillSerializableFields(IDataFields fields)
    {
        fields.ForType<Stroke>()
            .Add("Brush", r => r.Brush, (r, v) => r.Brush = v)
            .Add("Thickness", r => r.Thickness, (r, v) => r.Thickness = v)
            .Add("JointStyle", r => r.JointStyle, (r, v) => r.JointStyle = v);
    }

    private void HandleBrushChanged(object? sender, EventArgs e)
    {
        InvalidatePlatformInstance();
        OnChanged();
    }

    /// <summary>
    /// Runs only after a setter's SetProperty has reported a real change, because every setter
    /// returns early otherwise.
    /// </summary>
    private void OnStrokeChanged()
    {
        InvalidatePlatformInstance();
        OnChanged();
        OnPropertyChanged();
    }

    public Brush? Brush
    {
        get => _brush;
        set
        {
            if (!Notifier.SetProperty(ref _brush, value, out var oldValue))
                return;

            // The replaced brush is unsubscribed so that its later edits no longer mark this
            // stroke as changed.
            if (oldValue != null)
                oldValue.Changed -= HandleBrushChanged;

            if (value != null)
                value.Changed += HandleBrushChanged;

            OnStrokeChanged();
        }
    }

    public float Thickness
    {
        get => _thickness;
        set
        {
            if (!Notifier.SetProperty(ref _thickness, value, out _))
                return;

            OnStrokeChanged();
        }
    }

    public StrokeJointStyle JointStyle
    {
        get => _jointStyle;
        set
        {
            if (!Notifier.SetProperty(ref _jointStyle, value, out _))
                return;

            OnStrokeChanged();
        }
    }

    /// <summary>
    /// These members expose the provider's data, so they reflect the runtime type's registered
    /// fields.
    /// </summary>
    DataObjectType ISerializable.Type => _fieldProvider.SerializingType;

    string? ISerializable.SubType => _fieldProvider.SerializingSubType;

    IReadOnlyArray<DataField> ISerializable.DataFields => _fieldProvider.Fields;
}
