/*
 * Three modes for when a double click erases, with Never as the zero value.
 */
namespace OblaRo.ViewModels.Preferences
{
    public enum DoubleClickToEraseMode
    {
        Never,
        WhenSameToolIsSelected,
        Always
    }
}
