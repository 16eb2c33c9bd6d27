/*
 * Declares three dialog outcomes, with Cancel as the zero value.
 */
namespace OblaRo;

public enum DialogResult
{
    Cancel,
    No,
    Yes
}
