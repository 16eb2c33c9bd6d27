/*
 * Serializable container for a collection of AppUpdate releases. The list field is registered with
 * only a getter, and Releases starts as an empty list rather than null.
 */
using OblaRo.Collections;
using OblaRo.Data;

namespace OblaRo.Models;

public class AppUpdates : SerializableObject<AppUpdates>
{
    #region Constructors

    public AppUpdates() : base(DataObjectType.Unknown)
    {
    }

    #endregion Constructors

    #region Methods

    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);
        fields.ForType<AppUpdates>()
            .AddListField(nameof(Releases), r => r.Releases);
    }

    #endregion Methods

    #region Properties

    public List<AppUpdate> Releases { get; set; } = new();

    #endregion Properties
}
