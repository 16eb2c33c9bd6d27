/*
 * Holds five boolean link display flags. Each flag is registered with the serializer through
 * IDataFields with a default of false, and each raises change notification through the notifier
 * when it is set. The fields start out false, so a new instance and a deserialized record missing
 * a flag end up with the same value.
 */
using OblaRo.Data;

namespace OblaRo.Models
{
	public class LinkOptions : MediaOptions<LinkOptions>
	{
		private bool _unlink;
		private bool _isTuned = false;
		private bool _isSplitScreen = false;
		private bool _hideVideo = false;
		private bool _hideText = false;

		protected override void FillSerializableFields(IDataFields fields)
		{
			base.FillSerializableFields(fields);
			// Each entry pairs a field name with a getter, a setter and a default, so adding a
			// flag needs a backing field, a property and one more Add call here.
			fields.ForType<LinkOptions>()
				.Add(nameof(Unlink), d => d.Unlink, (d, v) => d.Unlink = v, false)
				.Add(nameof(IsTuned), d => d.IsTuned, (d, v) => d.IsTuned = v, false)
				.Add(nameof(IsSplitScreen), d => d.IsSplitScreen, (d, v) => d.IsSplitScreen = v, false)
				.Add(nameof(HideVideo), d => d.HideVideo, (d, v) => d.HideVideo = v, false)
				.Add(nameof(HideText), d => d.HideText, (d, v) => d.HideText = v, false);
		}

		/// <summary>
		/// Setters go through Notifier.SetProperty instead of assigning the field directly, so
		/// listeners are told about the new value.
		/// </summary>
		public bool Unlink { get => _unlink; set => Notifier.SetProperty(ref _unlink, value); }
        public bool IsTuned { get => _isTuned; set => Notifier.SetProperty(ref _isTuned, value); }
        public bool IsSplitScreen { get => _isSplitScreen; set => Notifier.SetProperty(ref _isSplitScreen, value); }
        public bool HideVideo { get => _hideVideo; set => Notifier.SetProperty(ref _hideVideo, value); }
        public bool HideText { get => _hideText; set => Notifier.SetProperty(ref _hideText, value); }
	}
}
