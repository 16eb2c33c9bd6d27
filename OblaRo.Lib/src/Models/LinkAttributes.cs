/*
 * Holds five boolean flags for a link and registers each with the serialization field list. Link
 * sets Unlink whenever its attachment changes, TuneBegin sets IsTuned, and IsAttachmentRequired
 * reads Unlink.
 */
using OblaRo.Collections;
using OblaRo.Data;

namespace OblaRo.Models
{
	/// <summary>
	/// Per-link display options, each saved under its own property name.
	/// </summary>
	public class LinkAttributes : MediaAttributes<LinkAttributes>
	{
		private bool _unlink;
		private bool _isTuned;
		private bool _isSplitScreen;
		private bool _hideVideo;
		private bool _hideText;

		protected override void FillSerializableFields(IDataFields fields)
		{
			// Calling the base first keeps any fields the base class registers alongside these
			// five.
			base.FillSerializableFields( fields );
			fields.ForType<LinkAttributes>()
				.Add<bool>( nameof( LinkAttributes.Unlink ), r => r.Unlink, (r, v) => r.Unlink = v )
				.Add<bool>( nameof( LinkAttributes.IsTuned ), r => r.IsTuned, (r, v) => r.IsTuned = v )
				.Add<bool>( nameof( LinkAttributes.IsSplitScreen ), r => r.IsSplitScreen, (r, v) => r.IsSplitScreen = v )
				.Add<bool>( nameof( LinkAttributes.HideVideo ), r => r.HideVideo, (r, v) => r.HideVideo = v )
				.Add<bool>( nameof( LinkAttributes.HideText ), r => r.HideText, (r, v) => r.HideText = v )
				;
		}

		/// <summary>
		/// Set to true by Link when its attachment is cleared; while true, IsAttachmentRequired
		/// reports false.
		/// </summary>
		public bool Unlink
		{
			get { return _unlink; }
			// These setters go through the notifier only and do not mark the owner dirty
			// themselves.
			set { this.Notifier.SetProperty( ref _unlink, value ); }
		}

		/// <summary>
		/// Set by Link.TuneBegin; while true and the start time is unchanged, TuneBegin returns
		/// false.
		/// </summary>
		public bool IsTuned
		{
			get { return _isTuned; }
			set { this.Notifier.SetProperty( ref _isTuned, value ); }
		}

		public bool IsSplitScreen
		{
			get { return _isSplitScreen; }
			set { this.Notifier.SetProperty( ref _isSplitScreen, value ); }
		}

		public bool HideVideo
		{
			get { return _hideVideo; }
			set { this.Notifier.SetProperty( ref _hideVideo, value ); }
		}

		public bool HideText
		{
			get { return _hideText; }
			set { this.Notifier.SetProperty( ref _hideText, value ); }
		}
	}
}
