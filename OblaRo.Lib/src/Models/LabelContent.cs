/*
 * What a label can show; Empty is 0, so it is the default.
 */
namespace OblaRo.Models;

public enum LabelContent
{
    Empty,
    Barcode,
    BatesNumber,
    Id,
    Name,
    PageNumber,
    SourceId,
    CaseName,
    Date,
    Time,
    DateTime,
}
