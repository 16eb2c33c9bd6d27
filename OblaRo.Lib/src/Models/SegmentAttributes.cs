/*
 * Segment attributes extend the base media attributes with a rotation angle in degrees, registered
 * as a serializable field alongside the inherited ones.
 */
using OblaRo.Data;

namespace OblaRo.Models;

public class SegmentAttributes : MediaAttributes<SegmentAttributes>, IAnnotateableAttributes
{
    public float RotationDegrees { get; set; }

    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);

        fields.ForType<SegmentAttributes>()
            .Add(
                r => r.RotationDegrees,
                (r, v) => r.RotationDegrees = v);
    }
}
