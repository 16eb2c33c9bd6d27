/*
 * Extends the media attributes with annotation data: a pane-content lock flag and two arrays of
 * ids of records that share the annotation. It also registers these three values for serialization
 * after the base fields.
 */
using System;
using OblaRo.Data;
using OblaRo.Extensions;

namespace OblaRo.Models;

/// <summary>
/// Common implementations of the <see cref="IAnnotationAttributes"/> interface
/// </summary>
/// <typeparam name="TSelf">The concrete type of the attributes</typeparam>
public abstract class AnnotationAttributesBase<TSelf> : MediaAttributes<TSelf>, IAnnotationAttributes
    where TSelf : AnnotationAttributesBase<TSelf>, new()
{
    #region Serializable Overrides

    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);

        // The id arrays are stored as string arrays. Each id is written with ToString and read
        // back with DatabaseId.TryParseEach against Document or Audiovisual. A null array writes
        // null, and a failed parse leaves the property null.
        fields
            .ForType<TSelf>()
            .Add(nameof(IsPaneContentLocked), r => r.IsPaneContentLocked, (r, v) => r.IsPaneContentLocked = v)
            .Add(nameof(SharedTreatments), r => r.SharedTreatments?.SelectToArray(i => i.ToString()), (r, v) => r.SharedTreatments = DatabaseId.TryParseEach(typeof(Document), v, out var m) ? m : null)
            .Add(nameof(SharedClips), r => r.SharedClips?.SelectToArray(i => i.ToString()), (r, v) => r.SharedClips = DatabaseId.TryParseEach(typeof(Audiovisual), v, out var m) ? m : null);
    }

    #endregion // Serializable Overrides
    #region Annotation Properties

    public bool IsPaneContentLocked { get; set; }
    public DatabaseId[] SharedTreatments { get; set; }
    public DatabaseId[] SharedClips { get; set; }

    #endregion // Annotation Properties
}
