/*
 * Adds no members to DepositionElement, so only its type sets it apart.
 */
namespace OblaRo.Reporting
{
    public class DepositionHeaderElement : DepositionElement
    {
    }
}
