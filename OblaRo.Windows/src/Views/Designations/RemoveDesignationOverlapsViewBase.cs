/*
 * Non-generic base that gives the overlap removal dialog its IRemoveDesignationOverlapsViewModel
 * type.
 */
namespace OblaRo.Windows.Views.Designations;

using OblaRo.ViewModels.Designations;

public class RemoveDesignationOverlapsViewBase : DialogViewBase<IRemoveDesignationOverlapsViewModel>
{
}
