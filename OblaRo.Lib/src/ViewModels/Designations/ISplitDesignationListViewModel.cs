/*
 * Dialog contract for splitting a DesignationScript. Callers set Source, then read the name
 * format, split method and begin media id.
 */
using OblaRo.Models;
using OblaRo.Settings;

namespace OblaRo.ViewModels.Designations
{
    public interface ISplitDesignationListViewModel : IDialogViewModel
    {
        DesignationScript Source { get; set; }
        string NameFormat { get; }
        ScriptSplitMethod SplitMethod { get; }
        string BeginMediaId { get; }
    }
}
