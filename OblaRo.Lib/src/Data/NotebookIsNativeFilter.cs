using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// A <see cref="IRecordFilter"/> that filters native notebooks out of a rule.
/// </summary>
public class NotebookIsNativeFilter : NotebookFlagFilter
{
    #region Init and Cleanup

    /// <summary>
    /// 1. Instantiates a new instance of <see cref="NotebookIsNativeFilter"/>.
    /// </summary>
    /// <param name="isNative">Set to true to include native notebooks, false to exclude them.</param>
    public NotebookIsNativeFilter(bool isNative = true)
    : base(NotebookFlags.IsNative, isNative) { }

    #endregion
    #region Base Overrides
    
    /// <summary>
    /// The clone keeps the current IsNative value, not the constructor default.
    /// </summary>
    public override IRecordFilter Clone()
    => new NotebookIsNativeFilter(IsNative);

    #endregion
    #region Properties

    /// <summary>
    /// Set to filter for native notebooks. False to filter for non-native containers.
    /// </summary>
    public bool IsNative
    {
        // IsNative is an alias for HasFlag; true passes notebooks whose flags equal IsNative
        // exactly.
        get => HasFlag;
        set => HasFlag = value;
    }

    #endregion
}
