/*
 * Dialog view model that asks to confirm adding designation highlighters, holding the highlighters
 * to show, which start as an empty array.
 */
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.ViewModels.Designations;

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IConfirmAddHighlightersViewModel))]
public class ConfirmAddHighlightersViewModel : DialogViewModelBase, IConfirmAddHighlightersViewModel
{
    public ConfirmAddHighlightersViewModel(IViewModelContext viewModelContext) : base(viewModelContext)
    {
        DisplayName = "Add Designation Highlighters";
    }

    public IReadOnlyArray<Highlighter> Highlighters { get; set; } = OblaRo.Collections.ReadOnlyArray<Highlighter>.Empty;
}
