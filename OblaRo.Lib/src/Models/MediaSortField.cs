/*
 * Fields a media list can be sorted by; Text is 0, the default.
 */
namespace OblaRo.Models;

public enum MediaSortField
{
    Text,
    Created,
    Modified,
    DisplayOrder,
    TreePosition,
    Barcode,
    Name,
    AdmittedDate,
}
