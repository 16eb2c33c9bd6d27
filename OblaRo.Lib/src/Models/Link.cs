/*
 * Represents a link media record that points at another media record through Attachment. Setting
 * Attachment rebinds the associated record and copies its database id and media type into SourceId
 * and SourceType, and the media source is read from the attachment. The label shows the link name
 * with the attachment's barcode, or "Clear Document" when nothing is attached.
 */
using System;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Settings;

namespace OblaRo.Models
{
	public class Link : L4Media<Link, LinkAttributes, Designation>, ILinkRecord
	{
		private IMediaRecord _attachment;

		public Link(IDataContext dataContext)
			: base( MediaType.Link, dataContext )
		{ }

		public override string GetLabel(IMediaLabelSettings labelSettings = null)
		{
			var attachment = this.Attachment;
			return (attachment == null) ? $"{this.Name} - Clear Document" : $"{this.Name} - {attachment.Barcode}";
		}

		public override void CopyTo(Link destination, bool doNotCopyPrimaryKey, bool deepCopy)
		{
			base.CopyTo( destination, doNotCopyPrimaryKey, deepCopy );
			destination.Attachment = this.Attachment;
		}

		/// <summary>
		/// Returns false and changes nothing when the start time already equals beginTime and the
		/// link is tuned; otherwise it sets both and returns true.
		/// </summary>
		public bool TuneBegin(TimeSpan beginTime)
		{
			if ((this.StartTime == beginTime) && (this.Attributes?.IsTuned ?? false))
				return false;

			this.StartTime = beginTime;
			this.GetAttributes().IsTuned = true;

			return true;
		}

		protected override void OnChanging(IRecord changed)
		{
			base.OnChanging( changed );
			// An incoming link's attachment is adopted only when it is non-null and not equivalent
			// to the current one.
			if ((changed is Link link) && (link.Attachment is not null) && !link.Attachment.IsEquivalent( this.Attachment ))
				this.Attachment = link.Attachment;
		}

		public override IMediaSourceRecord MediaSourceRecord
		{
			get
			{
				return this.Attachment?.MediaSourceRecord ?? default;
			}
		}

		public IMediaRecord Attachment
		{
			get { return _attachment; }
			set
			{
				if (this.Notifier.SetProperty( ref _attachment, value, out var old ))
				{
					if (old is not null)
						UnbindAssociatedRecord( old );

					this.SourceId = value?.DatabaseId.ToString();
					this.SourceType = value == null ? MediaType.Unknown : value.MediaType;
					// A null attachment marks the link as unlinked and clears its name.
					this.GetAttributes().Unlink = (value == null);
					if (value is null)
					{
						this.Name = null;
					}
					else
					{
						if (string.IsNullOrEmpty( this.Name ))
						{
							// A link that still has no name takes the attachment's media id as its
							// name, but only when AttachmentDatabaseId is empty.
							if (this.AttachmentDatabaseId.IsEmpty)
							{
								var mediaId = this.Attachment?.MediaId ?? MediaId.EmptyL1;
								if (!mediaId.IsEmpty)
									this.Name = mediaId.ToString();
							}
						}

						BindAssociatedRecord( value );
					}

					OnPropertyChanged( nameof( Link.Attachment ) );
				}
			}
		}

		public bool IsAttachmentRequired
		{
			// An attachment is required only when the link is not marked unlinked and an
			// attachment database id is set.
			get { return (this.Attributes?.Unlink != true && !this.AttachmentDatabaseId.IsEmpty); }
		}
	}
}
