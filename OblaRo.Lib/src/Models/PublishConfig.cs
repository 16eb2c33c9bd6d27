/*
 * Holds one publishing option, a flag for showing a designation as text only, and registers it
 * with the serialization base so it is stored and restored by name.
 */
using OblaRo.Data;

namespace OblaRo.Models
{
	/// <summary>
	/// Defines configuration settings for the use of publishing assets and resources.
	/// </summary>
	public class PublishConfig : SerializableObject<PublishConfig>
	{
		#region Public Serializable Properties

		public bool IsDesignationAsTextOnly { get; set; }

		#endregion

		#region SerializableObject<PublishConfig> Overrides

		protected override void FillSerializableFields(IDataFields fields)
		{
			base.FillSerializableFields(fields);

			// The base fields are added first, then this flag under its own property name, with a
			// getter and setter the serializer uses to read and assign it.
			fields.ForType<PublishConfig>()
				.Add(nameof(IsDesignationAsTextOnly), r => r.IsDesignationAsTextOnly, (r, v) => r.IsDesignationAsTextOnly = v);
		}

		#endregion

		#region Constructor

		public PublishConfig() : base(DataObjectType.Unknown)
		{

		}

		#endregion
	}
}
