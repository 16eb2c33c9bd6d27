/*
 * Defines scene records that sit under a script parent and point at one attachment media record.
 * SceneBase keeps that attachment and mirrors its database id and media type into SourceId and
 * SourceType. When the attachment changes, SceneBase unbinds the old record and binds the new one
 * as an associated record. The label, time range, duration and media source are all derived from
 * the attachment. MediaScene and DesignationScene only fix the media type and parent script type,
 * and a DesignationScene also starts with auto-advance turned on.
 */
using OblaRo.Models;
using OblaRo.Data;
using OblaRo.Extensions;

namespace OblaRo.Models;

public class MediaScene : SceneBase<MediaScene, SceneAttributes, MediaScript>
{
    public MediaScene(IDataContext dataContext)
        : base(MediaType.MediaScene, dataContext)
    {
        
    }
}

public class DesignationScene : SceneBase<DesignationScene, SceneAttributes, DesignationScript>
{
    public DesignationScene(IDataContext dataContext)
        : base(MediaType.DesignationScene, dataContext)
    {
        // Each new DesignationScene gets its own attribute object with IsAutoAdvance set to true.
        Attributes = new SceneAttributes { IsAutoAdvance = true };
    }
}

public abstract class SceneBase<TSelf, TAttr, TParent> : L2Media<TSelf, TAttr, TParent, INoMedia>, ISceneRecord
    where TSelf : SceneBase<TSelf, TAttr, TParent>
    where TAttr : SceneAttributes<TAttr>, new()
    where TParent : class, IL1Media<TParent, TSelf>, IScriptRecord
{
    protected IMediaRecord _attachment;

    protected SceneBase(MediaType mediaType, IDataContext dataContext)
      : base(mediaType, dataContext) { }

    public override string GetLabel(OblaRo.Settings.IMediaLabelSettings? labelSettings = null)
    {
        // When no settings are given a default MediaTreeSettings is used, so callers may pass
        // null.
        labelSettings ??= new OblaRo.Settings.MediaTreeSettings();
        IMediaRecord attachment = Attachment;
        // IsAttachmentRequired is always true, so a null attachment yields a label such as "B12
        // (Missing media: 34)" built from the barcode and AttachmentDatabaseId.
        if (IsAttachmentRequired && attachment is null)
        {
            string missingText = $"Missing media: {AttachmentDatabaseId}";
            return $"{Barcode} ({missingText})";
        }
        else
        {
            return $"{Barcode} ({attachment?.GetLabel(labelSettings)})";
        }
    }

    #region IMediaRecordWithAttachment

    ISceneAttributes IMediaRecord<ISceneAttributes>.GetAttributes() => GetAttributes();
    ISceneAttributes IMediaRecord<ISceneAttributes>.Attributes { get => Attributes; }

    #endregion

    #region ICanCopyTo<T> Members

    public override void CopyTo(TSelf destination, bool doNotCopyPrimaryKey, bool deepCopy)
    {
        // The base copy runs first, then the attachment is assigned through its setter, which
        // rebinds the destination only if its attachment actually differs.
        base.CopyTo(destination, doNotCopyPrimaryKey, deepCopy);
        // When present, the destination shares the same attachment record, even on a deep copy.
        if (Attachment is not null) destination.Attachment = Attachment;
    }
    #endregion

    /// <summary>
    /// By default only Designation attachments are owned; derived scenes may override this.
    /// </summary>
    public virtual bool OwnsAttachmentType(MediaType attachmentType) => attachmentType == MediaType.Designation;

    protected override void OnChanging(IRecord changed)
    {
        base.OnChanging(changed);
        // If the changed record is a scene of this kind whose attachment is set and not equivalent
        // to this one's, this scene takes over that attachment.
        if (changed is SceneBase<TSelf, TAttr, TParent> changedScene && changedScene.Attachment != null && !changedScene.Attachment.IsEquivalent(Attachment))
        {
            Attachment = changedScene.Attachment;
        }
    }

    protected TimeRange FindTimeRange()
    {
        IMediaRecord media = Attachment;
        // For a level-1 media, its first child media record is asked for the duration instead of
        // the parent.
        if (media is IL1Media l1media)
        {
            media = l1media.Children.OfType<IMediaRecord>().FirstOrDefault();
        }
        if (media is IHasDuration hasDuration) return hasDuration.TimeRange;
        // Otherwise the first shared Clip on the attachment supplies the range. This checks
        // Attachment itself, not the child found above.
        if (Attachment is IAnnotationRecord annotated && annotated.HasSharedClips() &&
            annotated.SharedAnnotations.OfType<Clip>().FirstOrDefault()?.TimeRange is TimeRange timeRange) return timeRange;
        // With no timed source at all, the scene runs from zero for WaitTime.
        return new TimeRange(TimeSpan.Zero, WaitTime);
    }
    
    /// <summary>
    /// Recomputed on every read, so each access walks the attachment again.
    /// </summary>
    public TimeRange TimeRange => FindTimeRange();
    public TimeSpan Duration => TimeRange.Duration;

    public override IMediaSourceRecord? MediaSourceRecord => Attachment?.MediaSourceRecord;

    public bool OwnsAttachment => OwnsAttachmentType(SourceType);
    public bool IsAttachmentRequired => true;

    IScriptRecord ISceneRecord.Parent => Parent;

    public IMediaRecord Attachment
    {
        get => _attachment!;
        set
        {
            // Null is rejected, so a scene can switch attachments but can never clear one.
            Guard.IsNotNull(value);
            if (Notifier.SetProperty(ref _attachment!, value, out IMediaRecord? old))
            {
                // The old record is unbound before the new one is bound, and SourceId and
                // SourceType are updated in between, so they match the current attachment.
                if (old is not null) UnbindAssociatedRecord(old);
                SourceId = value?.DatabaseId.ToString();
                SourceType = (MediaType)(value is not null ? (int)value.MediaType : 0);
                if (value is not null) BindAssociatedRecord(value);
                OnPropertyChanged("Attachment");
            }
        }
    }
}
