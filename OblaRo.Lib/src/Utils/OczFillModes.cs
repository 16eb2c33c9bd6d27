/*
 * Three fill modes: None is zero, Rop2 one and Normal two.
 */
namespace OblaRo.Utils;

public enum OczFillModes
{
    None = 0,
    Rop2,
    Normal,
}
