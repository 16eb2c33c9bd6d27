/*
 * Code-behind of the designations wizard dialog, where each button click is forwarded to the view
 * model. Most handlers reach the view model through a cast to the concrete wizard class, start its
 * task without awaiting it, and pass that task to HandleFaulted under the UI log aspect.
 */
using System.Windows;
using OblaRo.Extensions;
using OblaRo.ViewModels.Designations;
using OblaRo.Windows.Views;

namespace OblaRo.Views.Designations;

/// <summary>
/// Shows the designations wizard.
/// </summary>
[ServiceRegistration]
public partial class DesignationsWizardView : DesignationsWizardViewBase
{
    public DesignationsWizardView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null when no view model is set or it is another implementation of the interface, so the
    /// handlers' ?. calls then do nothing.
    /// </summary>
    private DesignationsWizardViewModel? Wizard => ViewModel as DesignationsWizardViewModel;

    private void HandleAddNewScriptClick(object sender, RoutedEventArgs e) => Wizard?.AddNewScript().HandleFaulted(LogAspect.UI);

    private void HandleAddImportedScriptClick(object sender, RoutedEventArgs e) => Wizard?.AddImportedScript().HandleFaulted(LogAspect.UI);

    private void HandleSortScenesClick(object sender, RoutedEventArgs e) => Wizard?.SortScenes(true, true, true).HandleFaulted(LogAspect.UI);

    private void HandleRemoveOverlapsClick(object sender, RoutedEventArgs e) => Wizard?.RemoveOverlaps().HandleFaulted(LogAspect.UI);

    private void HandleMergePageToPageClick(object sender, RoutedEventArgs e) => Wizard?.MergePageToPage().HandleFaulted(LogAspect.UI);

    /// <summary>
    /// Called through the interface-typed ViewModel rather than Wizard, so it runs for any view
    /// model implementation.
    /// </summary>
    private void HandleValidateLinesClick(object sender, RoutedEventArgs e) => ViewModel?.ValidateLines();

    private void HandleCopyWarningsErrorsClick(object sender, RoutedEventArgs e) => Wizard?.CopyWarningsErrorsToClipboard().HandleFaulted(LogAspect.UI);
}

/// <summary>
/// Non-generic base for the XAML root element, typed to the view model.
/// </summary>
public abstract class DesignationsWizardViewBase : DialogViewBase<IDesignationsWizardViewModel>
{
}
