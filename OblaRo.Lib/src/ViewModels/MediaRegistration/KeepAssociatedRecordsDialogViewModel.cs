/*
 * A confirmation dialog view model for records tied to a barcode. Setting AssociatedTypes turns
 * the flag set into a readable AssociationDescription. Each button handler stores the user's
 * choice in ConflictResult and then closes the dialog. Barcode, ApplyToAll and
 * AssociationDescription raise change notifications through Notifier.
 */
using OblaRo.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.ViewModels.MediaRegistration
{
    public interface IKeepAssociatedRecordsDialogViewModel : IDialogViewModel
    {
        bool ApplyToAll { get; }
        string Barcode { get; set; }
        AssociatedRecordTypes AssociatedTypes { get; set; }
        /// <summary>
        /// Null until HandleKeepClick or HandleDiscardClick sets it.
        /// </summary>
        KeepAssociatedRecordsConflictResult? ConflictResult { get; }
    }

    public enum KeepAssociatedRecordsConflictResult
    {
        Keep,
        Discard
    }

    /// <summary>
    /// Each member is a separate bit, so several types combine with bitwise OR; for example
    /// Treatment | Notebook is 9.
    /// </summary>
    [Flags]
    public enum AssociatedRecordTypes
    {
        None = 0,
        Treatment = 1 << 0,
        Clip = 1 << 1,
        Presentation = 1 << 2,
        Notebook = 1 << 3
    }

    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IKeepAssociatedRecordsDialogViewModel))]
    public class KeepAssociatedRecordsDialogViewModel : DialogViewModelBase, IKeepAssociatedRecordsDialogViewModel
    {
        private bool _applyToAll;
        public KeepAssociatedRecordsDialogViewModel(IViewModelContext viewModelContext) : base(viewModelContext)
        {
            DisplayName = "Confirm";
        }

        public async Task HandleKeepClick()
        {
            ConflictResult = KeepAssociatedRecordsConflictResult.Keep;
            // Both buttons close with Yes, so ConflictResult is what tells Keep from Discard.
            await TryClose(DialogResult.Yes);
        }

        public async Task HandleDiscardClick()
        {
            ConflictResult = KeepAssociatedRecordsConflictResult.Discard;
            await TryClose(DialogResult.Yes);
        }

        public KeepAssociatedRecordsConflictResult? ConflictResult
        {
            get;
            protected set;
        }

        private string _barcode;
        private AssociatedRecordTypes _associatedTypes;
        public AssociatedRecordTypes AssociatedTypes
        {
            get
            {
                return _associatedTypes;
            }
            set
            {
                // The description is rebuilt only when SetProperty returns true, so assigning the
                // same flags again does no extra work.
                if (Notifier.SetProperty(ref _associatedTypes, value, nameof(AssociatedTypes)))
                {
                    OnAssociatedTypesChanged();
                }
            }
        }

        private string _associationDescription;
        public string AssociationDescription
        {
            get { return _associationDescription; }
            set { Notifier.SetProperty(ref _associationDescription, value, nameof(AssociationDescription)); }
        }

        /// <summary>
        /// Page-level flags come before media-level flags, and each group is joined with "and". For
        /// example, Treatment | Clip | Notebook gives "has page treatments and clips, and belongs
        /// to a notebook". None gives an empty string.
        /// </summary>
        private void OnAssociatedTypesChanged()
        {
            var sb = string.Empty;
            var listPage = new List<string>();
            var listMedia = new List<string>();

            if (AssociatedTypes.HasFlag(AssociatedRecordTypes.Treatment))
            {
                listPage.Add("page treatments");
            }

            if (AssociatedTypes.HasFlag(AssociatedRecordTypes.Clip))
            {
                listPage.Add("clips");
            }

            if (AssociatedTypes.HasFlag(AssociatedRecordTypes.Presentation))
            {
                listMedia.Add("media script");
            }

            if (AssociatedTypes.HasFlag(AssociatedRecordTypes.Notebook))
            {
                listMedia.Add("notebook");
            }

            // The ", and " joiner is added only when both groups have entries, so a single group
            // never leaves a dangling comma.
            if (listPage.Any())
            {
                sb += "has " + String.Join(" and ", listPage);
                if (listMedia.Any())
                {
                    sb += ", and ";
                }
            }

            // A media-only set such as Presentation gives "belongs to a media script" with no
            // leading "has".
            if (listMedia.Any())
            {
                sb += "belongs to a " + String.Join(" and ", listMedia);
            }

            // The value goes through the property setter so that bound views are notified of the
            // new text.
            AssociationDescription = sb; 
        }

        public string Barcode
        {
            get { return _barcode; }
            set { Notifier.SetProperty(ref _barcode, value, nameof(Barcode)); }
        }

        public bool ApplyToAll
        {
            get { return _applyToAll; }
            set { Notifier.SetProperty(ref _applyToAll, value, nameof(ApplyToAll)); }
        }
    }
}
