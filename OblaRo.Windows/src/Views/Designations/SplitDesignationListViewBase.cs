/*
 * Non-generic base that gives the list splitting dialog its ISplitDesignationListViewModel type.
 */
namespace OblaRo.Windows.Views.Designations;

using OblaRo.ViewModels.Designations;

public class SplitDesignationListViewBase : DialogViewBase<ISplitDesignationListViewModel>
{
}
