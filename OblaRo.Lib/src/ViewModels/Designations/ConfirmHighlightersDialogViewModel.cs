/*
 * Holds the state of a dialog that confirms removing highlighter IDs. That state is a list of
 * highlighters with a selected one, two flags for assigning a highlighter or deleting
 * designations, and three caption texts. Every settable property goes through
 * Notifier.SetProperty, so bound views are told of changes.
 */
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Services;
using System;

namespace OblaRo.ViewModels.Designations
{
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, new Type[] { typeof(IConfirmHighlightersDialogViewModel) })]
    public class ConfirmHighlightersDialogViewModel
        : DialogViewModelBase, IConfirmHighlightersDialogViewModel
    {
        // Starts empty, while the other two captions start null until they are set.
        private string _affectedDesigantionsCaption = string.Empty;
        private bool _assignHighlighter;
        private bool _deleteDesignations;
        private string _deletedHighlightersCaption;
        private string _associatedScriptsCaption;
        private IItemViewModel<Highlighter> _selectedHighlighter;

        public ObservableList<IItemViewModel<Highlighter>> Highlighters { get; }
            = new ObservableList<IItemViewModel<Highlighter>>();

        public ConfirmHighlightersDialogViewModel(IViewModelContext viewModelContext)
            : base(viewModelContext)
        {
            // The title and cancel caption are fixed here; the confirm caption is left to the base
            // class.
            DisplayName = "Remove Highlighter IDs";
            CancelCaption = "Go Back";
            // The highlighter list is registered through SetViewSynchronizationEnabled as soon as
            // the dialog is built.
            SetViewSynchronizationEnabled(Highlighters, true);
        }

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

        public bool AssignHighlighter
        {
            // AssignHighlighter and DeleteDesignations are separate flags; nothing in this class
            // keeps them from both being true.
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

        public IItemViewModel<Highlighter> SelectedHighlighter
        {
            get => _selectedHighlighter;
            set => Notifier.SetProperty(ref _selectedHighlighter, value);
        }
    }
}
