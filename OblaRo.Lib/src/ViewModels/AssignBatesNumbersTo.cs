/*
 * Three target scopes for numbering, with SelectedRecords at zero.
 */
namespace OblaRo.ViewModels;

public enum AssignBatesNumbersTo
{
    SelectedRecords = 0,
    FirstRecordAndSiblingsAfter = 1,
    FirstRecordAndAllAfter = 2,
}
