using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// A <see cref="IRecordFilter"/> that filters media notebooks out of a rule.
/// </summary>
public class NotebookIsMediaFilter : NotebookFlagFilter
{
    #region Init and Cleanup

    /// <summary>
    /// 1. Instantiates a new instance of <see cref="NotebookIsMediaFilter"/>.
    /// </summary>
    /// <param name="isMedia">Set to true to include media notebooks, false to exclude them.</param>
    public NotebookIsMediaFilter(bool isMedia = true)
    : base(NotebookFlags.IsMedia, isMedia) { }

    #endregion
    #region Base Overrides
    
    /// <summary>
    /// The clone keeps the current IsMedia value, not the constructor default.
    /// </summary>
    public override IRecordFilter Clone()
    => new NotebookIsMediaFilter(IsMedia);

    #endregion
    #region Properties

    /// <summary>
    /// Set to filter for media notebooks. False to filter for non-media containers.
    /// </summary>
    public bool IsMedia
    {
        // IsMedia is an alias for HasFlag; true passes notebooks whose flags equal IsMedia
        // exactly.
        get => HasFlag;
        set => HasFlag = value;
    }

    #endregion
}
