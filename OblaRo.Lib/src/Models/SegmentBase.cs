using OblaRo.Data;

namespace OblaRo.Models;

/// <summary>
/// Base of audiovisual and deposition segments: level-two media that play a span of their parent's
/// file, given by their limit (a limit with the segment's key and no level-three key).
/// </summary>
public abstract class SegmentBase<TSelf, TAttr, TParent, TChild> : L2MediaWithFile<TSelf, TAttr, TParent, TChild>, ISegmentRecord
    where TSelf : SegmentBase<TSelf, TAttr, TParent, TChild>
    where TAttr : MediaAttributes<TAttr>, new()
    where TParent : class, IL1Media<TParent, TSelf>, IL1MediaWithFile, IRecordWithFile
    where TChild : class, IL3Media
{
    private Limit? _limit;

    protected SegmentBase(MediaType mediaType, IDataContext dataContext) : base(mediaType, dataContext)
    {
    }

    public ILimit? Limit
    {
        get => _limit;
        set
        {
            if (!Notifier.SetProperty(ref _limit, (Limit?)value, out var oldValue))
                return;

            if (oldValue != null)
                UnbindAssociatedRecord(oldValue);

            if (_limit != null)
            {
                // A segment not yet stored has no key; its limit keeps its own until it is stored.
                if (AutoId > 0)
                    _limit.L2Id = AutoId;
                _limit.L3Id = 0;
                BindAssociatedRecord(_limit);
            }

            OnAssociatedChanged();
            OnPropertyChanged(nameof(Limit));
        }
    }

    /// <summary>
    /// Gets the span of the parent's media that the segment plays; empty without a limit.
    /// </summary>
    public TimeRange TimeRange => _limit?.TimeRange ?? TimeRange.Empty;

    public TimeSpan Duration => TimeRange.Duration;

    public Limit CreateLimit() => new(DataContext);

    public override void CopyTo(TSelf destination, bool doNotSetPrimaryKey, bool deepCopy)
    {
        base.CopyTo(destination, doNotSetPrimaryKey, deepCopy);

        // The destination keeps its own limit instance; a segment without a limit still gives the
        // destination one.
        if (_limit is null && destination._limit is null)
            return;

        var limit = destination._limit ?? CreateLimit();
        _limit?.CopyTo(limit, doNotSetPrimaryKey, deepCopy);
        destination.Limit = limit;
    }

    protected override void OnDatabaseIdChanged()
    {
        base.OnDatabaseIdChanged();

        if (_limit is { } limit && AutoId > 0)
        {
            limit.L2Id = AutoId;
            limit.L3Id = 0;
        }
    }
}
