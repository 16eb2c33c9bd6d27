/*
 * Forms the base for a scene record whose timing and media source come from one attached media
 * record. Setting Attachment also stores the attachment's database id and media type, then raises
 * AttachmentChanged and a property notification. TimeRange and Duration use the attachment's own
 * timing when it implements IHasDuration. Otherwise they fall back to WaitSeconds, so a plain
 * attachment with WaitSeconds 5 gives a range from 0 to 5 seconds.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.IO;
using OblaRo.Utils;
using System;
using System.Collections.Generic;

namespace OblaRo.Models
{
    /// <summary>
    /// Base model for a single scene in a script
    /// </summary>
    public abstract class SceneBase<TSelf, TParent> :
        L2Media<TSelf, SceneOptions, TParent, L3None>,
        ISceneRecord
        where TSelf : SceneBase<TSelf, TParent>, new()
        where TParent : class, IScriptRecord
    {
		/// <summary>
		/// Writing this field directly skips the id and type updates and the change events that the
		/// Attachment setter performs.
		/// </summary>
		protected IMediaRecord _attachment;

        public event EventHandler<ChangeEventArgs<IMediaRecord>> AttachmentChanged;

        public override void CopyTo(TSelf destination, bool doNotCopyPrimaryKey, bool deepCopy)
        {
            base.CopyTo(destination, doNotCopyPrimaryKey, deepCopy);
            // Goes through the destination's setter, so its stored attachment id and type are
            // updated as well.
            destination.Attachment = Attachment;
        }

        /// <summary>
        /// By default only Designation attachments are owned. Subclasses can widen this.
        /// </summary>
        public virtual bool OwnsAttachmentType(MediaType attachmentType)
            => attachmentType == MediaType.Designation;

        /// <summary>
        /// <see cref="ISceneRecord.TimeRange"/>
        /// </summary>
        public TimeRange TimeRange => (Attachment as IHasDuration)?.TimeRange ?? new TimeRange(TimeSpan.Zero, Duration);

        /// <summary>
        /// <see cref="ISceneRecord.Duration"/>
        /// </summary>
        public TimeSpan Duration => (Attachment as IHasDuration)?.Duration ?? TimeSpan.FromSeconds(WaitSeconds);

		/// <summary>
		/// <see cref="ISceneRecord.MediaSourceRecord"/>
		/// </summary>
		public override IMediaSourceRecord MediaSourceRecord => Attachment?.MediaSourceRecord;

		/// <summary>
		/// <see cref="ISceneRecord.OwnsAttachment"/>
		/// </summary>
		public bool OwnsAttachment => OwnsAttachmentType(AttachmentType);

		/// <summary>
		/// <see cref="ISceneRecord.IsAttachmentRequired"/>
		/// </summary>
		public bool IsAttachmentRequired => true;

		IScriptRecord ISceneRecord.Parent => Parent;

        /// <summary>
        /// <see cref="ISceneRecord.Attachment"/>
        /// </summary>
        public IMediaRecord Attachment
        {
            get => _attachment;
            set
            {
                // When the notifier reports no change, the id, the type and the events are all
                // left untouched.
                if (!Notifier.SetPropertyNotNull(ref _attachment, value, out var previous)) return;

                // The id and type are stored as separate fields, so they stay in step with the
                // attachment object.
                AttachmentDatabaseId = value.DatabaseId;
                AttachmentType = Attachment.MediaType;

                Notifier.RaiseEvent(AttachmentChanged, ChangeEventArgs.Create(value, previous));
                OnPropertyChanged(nameof(Attachment));
            }
        }
    }
}
