/*
 * A serializable settings object holding one on/off flag. The flag is registered as a named
 * serializable field with getter and setter lambdas, and each change goes through the notifier.
 */
#nullable enable annotations


using OblaRo.Collections;
using OblaRo.Data;

#nullable restore

namespace OblaRo.Models;

public class AutoSyncConfig : SerializableObject<AutoSyncConfig>
{
    #region Constructors

    public AutoSyncConfig() : base(DataObjectType.Unknown) { }

    #endregion

    #region DataFields

    protected override void FillSerializableFields(IDataFields fields)
    {
        // Keeps whatever fields the base class registers before this type's own flag is added.
        base.FillSerializableFields(fields);

        fields.ForType<AutoSyncConfig>()
            .Add(nameof(IsEnabled), r => r.IsEnabled, (r, v) => r.IsEnabled = v);
    }

    #endregion

    #region Fields

    private bool _isEnabled;

    #endregion

    #region Properties

    public bool IsEnabled
    {
        get => _isEnabled;
        set => Notifier.SetProperty(ref _isEnabled, value);
    }

    #endregion
}
