/*
 * What an exhibit label shows; Blank is zero and the default.
 */
namespace OblaRo.Models;

public enum ExhibitLabelContent
{
    Blank,
    CaseName,
    CustomText,
    ExhibitNumber
}
