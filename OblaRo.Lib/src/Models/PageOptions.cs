/*
 * Holds page options that carry a rotation angle in degrees. The angle is registered for
 * serialization after the base fields, with a default of 0.
 */
using OblaRo.Data;

namespace OblaRo.Models
{
	public class PageOptions : MediaOptions<PageOptions>,
		IRotationOptions
	{
        /// <summary>
        /// <see cref="IRotationOptions.RotationDegrees"/>
        /// </summary>
        public float RotationDegrees { get; set; }

		protected override void FillSerializableFields(IDataFields fields)
		{
			base.FillSerializableFields(fields);
			fields.ForType<PageOptions>()
				.Add(nameof(RotationDegrees), d => d.RotationDegrees, (d, v) => d.RotationDegrees = v, 0f);
		}
	}
}
