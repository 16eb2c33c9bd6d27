/*
 * Declares an empty internal class with no members or behavior.
 */
namespace OblaRo.Windows.Win32
{
    class WindowsX
    {
    }
}
