/*
 * Kinds of wizard line, one for each SetAs method on the wizard line model, with Unknown as the
 * default 0 value.
 */
namespace OblaRo.ViewModels.Designations;

public enum DesignationWizardLineType
{
    Unknown,
    Designation,
    Deposition,
    Script,
    Highlighter
}
