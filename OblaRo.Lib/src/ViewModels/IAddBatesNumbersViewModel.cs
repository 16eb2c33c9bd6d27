/*
 * Settable state for a Bates numbering dialog: target records, the assignment scope, the first
 * number and media ids as text, skip and conflict-warning flags, a notebook flag and captions.
 */
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.ViewModels;

public interface IAddBatesNumbersViewModel : IDialogViewModel
{
    IReadOnlyArray<ICaseRecord> Records  { get; set; }
    AssignBatesNumbersTo AssignTo  { get; set; }
    string FirstBatesNumber  { get; set; }
    string MediaIdCaption  { get; set; }
    string MediaIds  { get; set; }
    bool SkipExistingBatesNumbers  { get; set; }
    bool WarnIfConflicts  { get; set; }
    bool HasNotebooks  { get; set; }
    string SelectedRecordsCaption  { get; set; }
}
