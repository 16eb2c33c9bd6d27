using System.Diagnostics.CodeAnalysis;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Spatial;

namespace OblaRo.Drawing;

/// <summary>
/// Represents a base class for a <see cref="Brush"/>.
/// </summary>
public abstract class Brush : PlatformBase<Brush>,
    ICanTransform<Brush>,
    IReferenceCounter,
    ISerializable
{
    private readonly IDataFieldProvider _fieldProvider;

    /// <summary>
    /// Initializes a new instance of <see cref="Brush"/>.
    /// </summary>
    protected Brush()
    {
        // Callbacks run when the count goes from zero to one and back to zero.
        ReferenceCounter = new ReferenceCounter(
            OnFirstReferenceAdded,
            OnLastReferenceRemoved);

        // Field metadata is built from the runtime type, so subclasses describe their own fields
        // through FillSerializableFields.
        _fieldProvider = DataFieldProvider.Create(
            GetType(),
            DataObjectType.Brush,
            FillSerializableFields);
    }

    /// <inheritdoc/>
    public override void CopyTo(
        Brush destination,
        bool copyPlatformInstanceReference,
        bool deepCopy = false)
    {
        base.CopyTo(destination, copyPlatformInstanceReference, deepCopy);

        // Runs after the base copy so field values are copied on top of the platform state.
        _fieldProvider.CopyValues(
            this,
            destination,
            deepCopy: deepCopy,
            doNotSetPrimaryKey: false);
    }

    /// <inheritdoc/>
    public void AddReference(CancellationToken token)
    {
        ReferenceCounter.AddReference(token);
    }

    /// <inheritdoc/>
    public void RemoveReference()
    {
        ReferenceCounter.RemoveReference();
    }

    /// <inheritdoc />
    public IDisposable HoldReference(CancellationToken token)
    {
        return ReferenceCounter.HoldReference(token);
    }

    /// <inheritdoc/>
    public bool TryHoldReferenceIfAny([NotNullWhen(true)] out IDisposable? held)
    {
        return ReferenceCounter.TryHoldReferenceIfAny(out held);
    }

    /// <summary>
    /// Called when serialization is being performed.
    /// </summary>
    protected virtual void FillSerializableFields(IDataFields fields)
    {
    }

    /// <summary>
    /// Called when the first reference as been added.
    /// </summary>
    protected virtual void OnFirstReferenceAdded(CancellationToken token)
    {
    }

    /// <summary>
    /// Called when the last reference as been removed.
    /// </summary>
    protected virtual void OnLastReferenceRemoved()
    {
        // Frees the platform instance once no holder remains; it is rebuilt when next needed.
        InvalidatePlatformInstance(true);
    }

    /// <inheritdoc />
    public virtual Brush Transform(ITransform matrix)
    {
        // Brushes ignore the transform by default and return a deep clone.
        return Clone(true);
    }

    private ReferenceCounter ReferenceCounter { get; }

    /// <inheritdoc />
    public virtual bool CanEditPredominantColor => false;

    /// <inheritdoc />
    public virtual Color? PredominantColor { get => null; set { } }

    /// <inheritdoc />
    DataObjectType ISerializable.Type => _fieldProvider.SerializingType;

    /// <inheritdoc />
    string? ISerializable.SubType => _fieldProvider.SerializingSubType;

    /// <inheritdoc />
    IReadOnlyArray<DataField> ISerializable.DataFields => _fieldProvider.Fields;
}
