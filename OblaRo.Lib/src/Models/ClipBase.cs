using CommunityToolkit.Mvvm.ComponentModel;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Settings;
using OblaRo.Extensions;
using System.Text.RegularExpressions;

namespace OblaRo.Models;

/// <summary>
/// Abstract base class for records representing an L-3 media segment of an annotated L-2 media resource.
/// </summary>
/// <typeparam name="TSelf">The concrete type that is deriving from this class.</typeparam>
/// <typeparam name="TAttr">The type of record that describes the independet attributes of this record.</typeparam>
/// <typeparam name="TParent">The type of record that can be the parent of this record.</typeparam>
/// <typeparam name="TChild">The type of record that can be the child of this record.</typeparam>
public abstract partial class ClipBase<TSelf, TAttr, TParent, TChild> :
    L3MediaWithFile<TSelf, TAttr, TParent, TChild>,
    IClipRecord
    where TSelf : ClipBase<TSelf, TAttr, TParent, TChild>
    where TParent : class, ISegmentRecord, IParentRecord<TParent, TSelf>
    where TChild : class, IL4Media
    where TAttr : AnnotationAttributesBase<TAttr>, new()
{
    protected ClipBase(MediaType mediaType, IDataContext dataContext) :
        base(mediaType, dataContext)
    {
        SharedAnnotations = new RecordList<IAnnotationRecord>();
        // The list always starts with the owning clip; OnChanging relies on that position.
        SharedAnnotations.SetItems(this);
        // Any change to the sharing group recomputes the shared annotation attributes.
        SharedAnnotations.ItemsChanging += HandleSharedAnnotationItemsChanging;
    }

    public virtual TimeRange GetTimeRange()
    {
        if (LimitInternal is Limit limit)
            return limit.TimeRange;

        // Without its own limit, the clip spans the whole parent from zero.
        if (Parent?.Limit is Limit defaultLimit)
            return new TimeRange(TimeSpan.Zero, defaultLimit.Duration);

        return TimeRange.Empty;
    }

    public override bool TryFindExistingMediaPath(out string? absolutePath)
        => this.TryFindExistingMediaPath(out absolutePath, DataContext);

    public sealed override string? GetLabel(IMediaLabelSettings? labelSettings = default) =>
        this.GetDefaultLabel(labelSettings);

    public sealed override string? GetRelativeFolderPath() => this.GetDefaultRelativeFolderPath();

    /// <summary>
    /// Copies the properties from the current instance to the specified destination.
    /// </summary>
    /// <param name="destination">The record to write the property as.</param>
    /// <param name="doNotCopyPrimaryKey">Indicates whether to skip copying the "AutoId" property.</param>
    /// <param name="deepCopy">Indicates whether to also copy referenced records.</param>
    public override void CopyTo(TSelf destination, bool doNotCopyPrimaryKey, bool deepCopy)
    {
        base.CopyTo(destination, doNotCopyPrimaryKey, deepCopy);

        // Reuses the destination's existing limit so its identity stays the same. When this clip
        // has no limit, the destination still ends up with a limit and never null.
        var limit = destination.LimitInternal ?? CreateLimit();
        LimitInternal?.CopyTo(limit, doNotCopyPrimaryKey, deepCopy);
        destination.Limit = limit;
    }

    /// <summary>
    /// Creates a new instance that is a copy of this instance.
    /// </summary>
    /// <param name="doNotSetPrimaryKey">Indicates whether to set the "AutoId" property of the clone to '0'.</param>
    /// <param name="deepCopy">Indicates whether to also associated clones of records from this instance.</param>
    /// <returns>The cloned record.</returns>
    public override TSelf Clone(bool doNotSetPrimaryKey, bool deepCopy)
    {
        var clone = base.Clone(doNotSetPrimaryKey, deepCopy);
        if (deepCopy)
            clone.Limit = LimitInternal?.Clone(doNotSetPrimaryKey, true);
        return clone;
    }

    /// <summary>
    /// Creates a new IL3Limit instance bound to the same data context as this instance.
    /// </summary>
    /// <returns>The new IL3Limit instance.</returns>
    public Limit CreateLimit() => new(DataContext);

    public virtual bool HasDefaultName() => Name is { } name && CreateTimeRangeRegex().IsMatch(name);

    public override bool SetDefaultName()
    {
        if (LimitInternal is not Limit limit)
            return false;

        // Builds a name such as "00:01:05.50 - 00:01:12.25". It must keep matching
        // CreateTimeRangeRegex, or HasDefaultName stops recognising generated names.
        var name = $"{limit.StartTime:hh\\:mm\\:ss\\.ff} - {limit.StopTime:hh\\:mm\\:ss\\.ff}";
        if (name == Name)
            return false;

        Name = name;
        return true;
    }

    public bool TuneBegin(TimeSpan beginTime)
    {
        if (LimitInternal is not Limit limit)
            return false;

        // Returns false only when the time is unchanged and already tuned. An equal but untuned
        // time is still set, to mark it tuned.
        if (limit.StartTime == beginTime && limit.IsStartTuned)
            return false;

        limit.SetBeginTime(beginTime, isTuned: true);
        return true;
    }

    public bool TuneEnd(TimeSpan endTime)
    {
        if (LimitInternal is not Limit limit)
            return false;

        if (limit.StopTime == endTime && limit.IsStopTuned)
            return false;

        limit.SetEndTime(endTime, isTuned: true);
        return true;
    }

    protected sealed override void OnAssociatedChanged()
    {
        // Only names still in the generated pattern are refreshed, so a name the user typed
        // survives later limit changes.
        if (HasDefaultName())
            SetDefaultName();

        base.OnAssociatedChanged();
    }

    protected sealed override void OnDatabaseIdChanged()
    {
        base.OnDatabaseIdChanged();

        // Once keys exist, a default filename can be derived and the limit linked to them.
        SetDefaultFilename();

        if (LimitInternal is { } limit)
        {
            limit.L2Id = ParentPrimaryKey;
            limit.L3Id = PrimaryKey;
        }
    }

    public void SetDefaultFilename()
    {
        // An existing filename is never replaced.
        if (!string.IsNullOrWhiteSpace(Filename))
            return;

        if (this.TryGetDefaultFilename(out var filename))
            Filename = filename;
    }

    protected override void OnChanging(IRecord changed)
    {
        base.OnChanging(changed);

        if (changed is Clip clip && !clip.SharedAnnotations.IsSequenceEquivalent(SharedAnnotations))
            SharedAnnotations.SetItems(
                clip.SharedAnnotations.Skip(1).Prepend(this).ToReadOnly());
    }

    private void HandleSharedAnnotationItemsChanging(object? sender, CollectionChangeEventArgs<IAnnotationRecord> e) =>
        this.UpdateSharedAnnotationAttributes();

    IAnnotationAttributes IMediaRecord<IAnnotationAttributes>.GetAttributes() => GetAttributes();

    IAnnotationAttributes IMediaRecord<IAnnotationAttributes>.Attributes => Attributes;

    protected Limit? LimitInternal
    {
        get => _limit;
        set
        {
            if (!this.Notifier.SetProperty(ref _limit, value, out var oldValue))
                return;

            if (oldValue != null)
                UnbindAssociatedRecord(oldValue);

            if (value != null)
            {
                // Keys of zero or less mean the clip is not stored yet, so the limit keeps its own
                // keys.
                if (L2Id > 0)
                    value.L2Id = L2Id;
                if (AutoId > 0)
                    value.L3Id = AutoId;
                BindAssociatedRecord(value);
            }

            // Runs after binding so a default name follows the new limit.
            OnAssociatedChanged();
            OnPropertyChanged(nameof(LimitInternal));
        }
    }
    Limit? _limit;

    public IRecordList<IAnnotationRecord> SharedAnnotations { get; }

    public bool HasTreatmentFile => TryFindExistingMediaPath(out _);

    public TimeRange TimeRange => GetTimeRange();

    public TimeSpan Duration => TimeRange.Duration;

    public sealed override IMediaSourceRecord? MediaSourceRecord => (IMediaSourceRecord?)Parent;

    public ILimit? Limit
    {
        get => LimitInternal;
        set => LimitInternal = (Limit?)value;
    }

    private static Regex CreateTimeRangeRegex() => new(@"^\d\d:\d\d:\d\d\.\d\d - \d\d:\d\d:\d\d\.\d\d$");
}
