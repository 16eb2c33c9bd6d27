namespace OblaRo.ViewModels.Designations;

/// <summary>
/// A record offered for choice (a highlighter, deposition or designation list), named as the
/// record shows itself. Its selection can be kept by the callers: the first callback runs when the
/// option is selected, the second tells whether it is.
/// </summary>
public class RecordOption<TRecord> : Option<TRecord>
{
    public RecordOption(TRecord value, Action<TRecord>? onIsSelectedPropertyChanged = null, Func<TRecord, bool>? isSelectedCallback = null)
        : base(value, onIsSelectedPropertyChanged, isSelectedCallback)
    {
    }
}

public static class RecordOption
{
    public static RecordOption<TRecord> Create<TRecord>(TRecord value,
        Action<TRecord>? onIsSelectedPropertyChanged = null,
        Func<TRecord, bool>? isSelectedCallback = null) =>
        new(value, onIsSelectedPropertyChanged, isSelectedCallback);
}
