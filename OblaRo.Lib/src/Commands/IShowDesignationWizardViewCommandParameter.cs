namespace OblaRo.Commands;

/// <summary>
///   Represents the parameter used by the <see cref="IShowDesignationsWizardViewCommand"/>.
/// </summary>

public interface IShowDesignationWizardViewCommandParameter : IRecordCommandParameter, IHasRecords
{
    /// <summary>
    /// Decides which input the wizard opens with.
    /// </summary>
    DesignationWizardInput InputMode { get; }
}
