/*
 * Tree item that is also a tree root and adds an async Refresh.
 */
using OblaRo.Models;

namespace OblaRo.ViewModels;

public interface ITreeRootViewModel :
    ITreeItemViewModel,
    ITreeRoot
{
    Task Refresh();
}
