/*
 * Dialog model for a transcript's details: deponent first and last names, a name for
 * non-deposition transcripts flagged by IsNonDepoTranscript, an optional date, a path, and page
 * format values beside CanEditFormat.
 */
using OblaRo.Models;

namespace OblaRo.ViewModels.Designations;

public interface IEditTranscriptInfoViewModel : IDialogViewModel
{
    string DeponentFirstName { get; set; }
    string DeponentLastName { get; set; }
    string NonDepoTranscriptName { get; set; }
    /// <summary>
    /// Nullable, so a transcript may have no date.
    /// </summary>
    DateTime? Date { get; set; }
    string Path { get; set; }
    bool IsNonDepoTranscript { get; set; }
    int LinesPerPage { get; set; }
    int MaxLineLength { get; set; }
    bool CanEditFormat { get; set; }
}
