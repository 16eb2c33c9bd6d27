namespace OblaRo.Commands;

/// <summary>
///   Determines the input used when showing the designation wizard view.
/// </summary>

public enum DesignationWizardInput
{
    None = 0,
    RecordParameter = 1,
}
