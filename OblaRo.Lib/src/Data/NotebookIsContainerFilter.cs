using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// A <see cref="IRecordFilter"/> that filters notebook containers out of a rule.
/// </summary>
public class NotebookIsContainerFilter : NotebookFlagFilter
{
    #region Init and Cleanup

    /// <summary>
    /// 1. Instantiates a new instance of <see cref="NotebookIsContainerFilter"/>.
    /// </summary>
    /// <param name="isContainer">Set to true to include container notebooks, false to exclude them.</param>
    public NotebookIsContainerFilter(bool isContainer = true)
    : base(NotebookFlags.None, isContainer) { }

    #endregion
    #region Base Overrides
    
    /// <summary>
    /// The clone keeps the current IsContainer value, not the constructor default.
    /// </summary>
    public override IRecordFilter Clone()
    => new NotebookIsContainerFilter(IsContainer);

    #endregion
    #region Properties

    /// <summary>
    /// Set to filter for container notebooks. False to filter for non-containers.
    /// </summary>
    public bool IsContainer
    {
        // IsContainer is an alias for HasFlag against NotebookFlags.None, so true passes notebooks
        // whose flags are exactly None.
        get => HasFlag;
        set => HasFlag = value;
    }

    #endregion
}
