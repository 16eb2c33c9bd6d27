/*
 * Three ways to choose media to add, with Clip at zero.
 */
namespace OblaRo.ViewModels;

public enum AddMediaBy
{
    Clip = 0,
    Designation = 1,
    MediaId = 2,
}
