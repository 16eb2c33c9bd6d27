using OblaRo.Data;

namespace OblaRo.Models
{
    /// <summary>
    /// Options per scene
    /// </summary>
    public class SceneOptions : MediaOptions<SceneOptions>
    {
		/// <summary>
		/// Calls the base first so inherited fields are registered before the auto-advance flag.
		/// </summary>
		protected override void FillSerializableFields(IDataFields fields)
		{
			base.FillSerializableFields(fields);
			fields.ForType<SceneOptions>()
				.Add(nameof(IsAutoAdvance), d => d.IsAutoAdvance, (d, v) => d.IsAutoAdvance = v, false);
		}

		/// <summary>
		/// Gets or sets whether the attached audio/video will advance the script to the next scene when the media has completed playback
		/// </summary>
		public bool IsAutoAdvance { get; set; }
    }
}
