/*
 * One line of the designations wizard. A SetAs call classifies its text as a designation,
 * highlighter, deposition, script or unknown line and fills the matching nullable record property.
 * Validate returns a bool and sits beside HasValidated and the error and warning state.
 */
using OblaRo.Models;
using OblaRo.Transcripts;

namespace OblaRo.ViewModels.Designations;

public interface IDesignationsWizardLineViewModel : IViewModel
{
    bool Validate();

    /// <summary>
    /// Each SetAs method takes the record for its line type, and SetAsUnknown takes none.
    /// </summary>
    void SetAsDesignation(Designation designation);

    void SetAsHighlighter(Highlighter highlighter);

    void SetAsDeposition(Deposition deposition);

    void SetAsScript(DesignationScript script);

    void SetAsUnknown();

    ITranscriptToolkit TranscriptToolkit { get; }

    string Text { get; set; }

    Highlighter? Highlighter { get; }

    Deposition? Deposition { get; }

    Designation? Designation { get; }

    DesignationScript? ScriptRecord { get; }

    bool IsIgnored { get; }

    bool IsDeposition { get; }

    bool IsScript { get; }

    bool IsDesignation { get; }

    bool IsHighlighter { get; }

    bool HasValidated { get; }

    bool HasError { get; }

    bool HasWarning { get; }

    /// <summary>
    /// Error and Warning are settable nullable strings, and HasError and HasWarning are read-only
    /// flags beside them.
    /// </summary>
    string? Error { get; set; }

    string? Warning { get; set; }

    DesignationWizardLineType Type { get; }
}
