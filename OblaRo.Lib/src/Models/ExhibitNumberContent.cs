/*
 * Source of an exhibit number; None is zero.
 */
namespace OblaRo.Models;

public enum ExhibitNumberContent
{
    None,
    MediaId,
    Name,
    BatesNumber,
    IncrementedNumber
}
