/*
 * Record selection plus an input mode that tells the designation wizard where its scripts come
 * from.
 */
using OblaRo.Services;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Commands;

/******************************************************************************/
public class ShowDesignationWizardCommandParameter
    : RecordCommandParameter,IShowDesignationWizardViewCommandParameter
{
    public DesignationWizardInput InputMode { get; set; }
}
