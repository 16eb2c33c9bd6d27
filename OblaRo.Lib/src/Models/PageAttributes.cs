/*
 * Extends media attributes with a page rotation in degrees, serialized as "RotationDegrees" after
 * the base class's fields.
 */
using OblaRo.Data;
using OblaRo.Media;

namespace OblaRo.Models
{
    public class PageAttributes : MediaAttributes<PageAttributes>, IAnnotateableAttributes
    {
        public float RotationDegrees { get; set; }

        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);
            fields.ForType<PageAttributes>().Add("RotationDegrees", r => r.RotationDegrees, (r, v) => r.RotationDegrees = v);
        }
    }
}
