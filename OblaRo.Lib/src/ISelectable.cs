/*
 * Lets an object report and change whether it is selected.
 */
namespace OblaRo;

public interface ISelectable
{
    bool IsSelected { get; set; }
}
