/*
 * Holds the state of a dialog that confirms removing highlighters: a list of highlighter items,
 * caption texts, two choice flags and a selected highlighter. Each settable property goes through
 * Notifier.SetProperty, so a bound view can follow later assignments. The constructor sets the
 * title and cancel caption, then turns on view synchronization for the Highlighters list.
 */
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.ViewModels.Designations;

/// <summary>
/// Registered per dependency, so each resolve gets its own dialog state.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IConfirmRemoveHighlightersViewModel))]
public class ConfirmRemoveHighlightersViewModel : DialogViewModelBase, IConfirmRemoveHighlightersViewModel
{
    private bool _assignHighlighter;
    private bool _deleteDesignations;
    private string _deletedHighlightersCaption;
    private string _associatedScriptsCaption;
    private IItemViewModel<Highlighter> _selectedHighlighter;
    /// <summary>
    /// Starts empty, unlike the other captions, which are null until set.
    /// </summary>
    private string _affectedDesigantionsCaption = string.Empty;

    public ConfirmRemoveHighlightersViewModel(IViewModelContext viewModelContext) : base(viewModelContext)
    {
        DisplayName = "Remove Designation Highlighters";
        CancelCaption = "Go Back";

        // Highlighters is a get-only list, so callers fill this instance rather than replacing it.
        this.SetViewSynchronizationEnabled(Highlighters, true);
    }

    /// <summary>
    /// The initializer runs before the constructor body, so the list already exists when
    /// synchronization is enabled.
    /// </summary>
    public ObservableList<IItemViewModel<Highlighter>> Highlighters { get; } = new();

    public string DeletedHighlightersCaption
    {
        get => _deletedHighlightersCaption;
        set => Notifier.SetProperty(ref _deletedHighlightersCaption, value);
    }

    public string AssociatedScriptsCaption
    {
        get => _associatedScriptsCaption;
        set => Notifier.SetProperty(ref _associatedScriptsCaption, value);
    }

    /// <summary>
    /// Both flags start false, and nothing here keeps them exclusive of each other.
    /// </summary>
    public bool AssignHighlighter
    {
        get => _assignHighlighter;
        set => Notifier.SetProperty(ref _assignHighlighter, value);
    }

    public bool DeleteDesignations
    {
        get => _deleteDesignations;
        set => Notifier.SetProperty(ref _deleteDesignations, value);
    }

    public string AffectedDesignationsCaption
    {
        get => _affectedDesigantionsCaption;
        set => Notifier.SetProperty(ref _affectedDesigantionsCaption, value);
    }

    /// <summary>
    /// Stays null until a caller or the view assigns an item.
    /// </summary>
    public IItemViewModel<Highlighter> SelectedHighlighter
    {
        get => _selectedHighlighter;
        set => Notifier.SetProperty(ref _selectedHighlighter, value);
    }
}
