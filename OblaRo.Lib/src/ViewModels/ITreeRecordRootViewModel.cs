/*
 * Root of a record tree that is both a record node and a tree root, with a record source, a sorter
 * refresh and a flag for drops into the root.
 */
using OblaRo.Collections;
using OblaRo.Data;

namespace OblaRo.ViewModels;

public interface ITreeRecordRootViewModel :
    ITreeRecordViewModel,
    ITreeRootViewModel
{
    void RefreshSorter();

    bool IsDropAllowedInRoot { get; set; }

    IRecordSource RecordSource { get; }
}
