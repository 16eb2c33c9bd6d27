using System.Collections.Concurrent;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Messaging;
using OblaRo.Services;

namespace OblaRo.Models;

/// <summary>
/// Base of every record kept in a case database: a primary key, the fields that are read and
/// written, and the change notifications that keep loaded copies of one record in step.
/// </summary>
public abstract class Record<TSelf> : SerializableBase<TSelf>, IRecord
    where TSelf : Record<TSelf>
{
    private readonly Lazy<ConcurrentDictionary<string, string>> _metadata = new(() => new ConcurrentDictionary<string, string>());
    private bool _isDirty;
    private bool _isDeleted;

    protected Record(IDataContext dataContext) : base(DataObjectType.Record)
    {
        DataContext = dataContext;
    }

    public event EventHandler<ValueChangeEventArgs<int>>? PrimaryKeySet;

    public event EventHandler? Changed;

    public event AsyncEventHandler? ChangedAsync;

    public event EventHandler? Deleted;

    /// <summary>
    /// Raised by records that have children; a record without children never raises it.
    /// </summary>
    public event EventHandler<CollectionChangeEventArgs>? ChildCollectionChanged;

    public IDataContext DataContext { get; }

    public abstract int PrimaryKey { get; set; }

    public DatabaseId DatabaseId => new(this);

    public RecordKey RecordKey => RecordKey.Create(GetType(), PrimaryKey);

    public bool IsDirty => _isDirty;

    /// <summary>
    /// A record that has not been stored yet has a key of zero or less.
    /// </summary>
    public bool IsPhantom => PrimaryKey <= 0;

    public bool IsDeleted => _isDeleted;

    public ConcurrentDictionary<string, string> Metadata => _metadata.Value;

    public bool HasMetadata => _metadata.IsValueCreated && !_metadata.Value.IsEmpty;

    public virtual bool HasParent => false;

    public virtual bool HasChildren => false;

    IParent? IHasParent.Parent => null;

    IReadOnlyArray<IChild> IHasChildren.Children => ReadOnlyArray<IChild>.Empty;

    /// <summary>
    /// Gets the messenger of the open case, or null when no case is open.
    /// </summary>
    protected IChangeMessenger? DataMessenger
    {
        get
        {
            if (DataContext?.Case is not { } cases || !cases.TryHold(out var caseContext) || caseContext is null)
                return null;

            using (caseContext)
                return caseContext.Repository.DataMessenger;
        }
    }

    public virtual bool CanHaveChild(IRecord child) => false;

    public virtual bool CanHaveParent(IRecord parent) => false;

    public virtual void ClearDirty()
    {
        if (!_isDirty)
            return;

        _isDirty = false;
        OnPropertyChanged(nameof(IsDirty));
    }

    public IReadOnlyArray<ChangeRegistration> GetChangeRegistrations(IChangeMessenger messenger) => GetChangeRegistrationsInternal(messenger);

    public override TSelf CloneEmpty() => DataContext.CreateRecord<TSelf>();

    public virtual TSelf Clone(bool doNotSetPrimaryKey, bool deepCopy)
    {
        var clone = CloneEmpty();
        CopyTo(clone, doNotSetPrimaryKey, deepCopy);
        return clone;
    }

    public override void CopyTo(TSelf destination, bool deepCopy = false) => CopyTo(destination, false, deepCopy);

    /// <summary>
    /// Copies every field; the primary key is left alone when doNotSetPrimaryKey is set.
    /// </summary>
    public virtual void CopyTo(TSelf destination, bool doNotSetPrimaryKey, bool deepCopy)
    {
        foreach (var field in ((ISerializable)this).DataFields)
        {
            if (doNotSetPrimaryKey && field.IsPrimaryKey)
                continue;

            field.CopyValue(this, destination, deepCopy);
        }
    }

    /// <summary>
    /// Two records are equivalent when they are the same record: the same type and key.
    /// </summary>
    public override bool IsEquivalent(object? other, Tolerance tolerance)
        => other is IRecord record && record.RecordKey == RecordKey;

    public override string ToString() => this.ToDiagnostic(PrimaryKey);

    IRecord IRecord.Clone(bool doNotCopyPrimaryKey, bool deepCopy) => Clone(doNotCopyPrimaryKey, deepCopy);

    void IRecord.CopyTo(IRecord destination, bool doNotSetPrimaryKey, bool deepCopy) => CopyTo((TSelf)destination, doNotSetPrimaryKey, deepCopy);

    IRecord ICanClone<IRecord>.Clone(bool deepCopy) => Clone(deepCopy);

    void ICanCopyTo<IRecord>.CopyTo(IRecord destination, bool deepCopy) => CopyTo((TSelf)destination, deepCopy);

    protected void SetDirty()
    {
        if (_isDirty)
            return;

        _isDirty = true;
        OnPropertyChanged(nameof(IsDirty));
    }

    protected virtual void OnPrimaryKeyChanged(int value, int previousValue)
        => PrimaryKeySet?.Invoke(this, new ValueChangeEventArgs<int>(value, previousValue));

    /// <summary>
    /// Registers for the changes and deletion of this record, keyed by its record key.
    /// </summary>
    protected virtual IReadOnlyArray<ChangeRegistration> GetChangeRegistrationsInternal(IChangeMessenger messenger)
    {
        var recordKey = RecordKey;
        return new ChangeRegistration[]
        {
            new ChangeRegistration<RecordChangingDataMessage>(this, recordKey, (_, message) => HandleChanging(message)),
            new ChangeRegistration<RecordChangedDataMessage>(this, recordKey, (_, _, _) => RaiseChanged()),
            new ChangeRegistration<RecordDeletedDataMessage>(this, recordKey, (_, _) => HandleDeleted()),
        }.AsReadOnlyArray();
    }

    /// <summary>
    /// Takes the stored values of another copy of this record, which now match the database.
    /// </summary>
    protected virtual void OnChanging(IRecord changed)
    {
        if (changed is not TSelf other)
            return;

        other.CopyTo((TSelf)this, true, false);
        ClearDirty();
    }

    protected virtual void OnDeleted()
    {
        Deleted?.Invoke(this, EventArgs.Empty);
    }

    private void HandleChanging(RecordChangingDataMessage message)
    {
        if (!ReferenceEquals(message.Record, this))
            OnChanging(message.Record);
    }

    private async Task RaiseChanged()
    {
        Changed?.Invoke(this, EventArgs.Empty);
        await ChangedAsync.InvokeAsync(this, EventArgs.Empty);
    }

    private void HandleDeleted()
    {
        if (_isDeleted)
            return;

        _isDeleted = true;
        OnPropertyChanged(nameof(IsDeleted));
        OnDeleted();
    }
}
