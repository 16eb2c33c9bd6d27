/*
 * Builds one remap row for each segment of each distinct Deposition among the given media records,
 * and asks the user to confirm before saving. SetMediaRecords fills the list. On Yes, validation
 * warns about missing files and lists the files that will be copied. Rows whose status is not OK
 * are then published through RemappedFiles for the caller to act on.
 */
using System.Linq;
using OblaRo.Models;
using OblaRo.ViewModels;
using OblaRo.Collections;
using OblaRo.Services;
using OblaRo.Extensions;


namespace OblaRo.ViewModels
{
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IRemapMediaFilesViewModel))]
    public class RemapMediaFilesViewModel : CaseScopedDialogViewModel, IRemapMediaFilesViewModel
    {
        public RemapMediaFilesViewModel(ICaseContext caseContext, IViewModelContext viewModelContext)
            : base(caseContext, viewModelContext)
        {
            DisplayName = "Remap Media Files";

            YesOkCaption = "Save Changes";

            this.SetViewSynchronizationEnabled(RemappedMediaFiles);
        }


        public ObservableList<RemappedMediaFileViewModel> RemappedMediaFiles { get; } =
            new ObservableList<RemappedMediaFileViewModel>();


        public async System.Threading.Tasks.Task SetMediaRecords(IReadOnlyArray<IMediaRecord> records)
        {
            // Each record is mapped to its L1 media and duplicates are removed by equivalence, so
            // several records under one Deposition produce its segments only once.
            var l1s = records
                .Select(r => r.FindL1Media())
                .DistinctByEquivalence()
                .ToReadOnly();

            var vms = new System.Collections.Generic.List<RemappedMediaFileViewModel>();
            using (var repo = await CaseContext.Repository.OpenRead())
            {
                // L1 media that are not Depositions add no rows.
                foreach (var d in l1s.OfType<Deposition>())
                {
                    var segs = new System.Collections.Generic.List<RemappedMediaFileViewModel>();
                    foreach (var s in await d.GetChildren(repo, false))
                    {
                        // All rows of one Deposition share the same segs list, which is still
                        // being filled, so by the end each row holds all of its siblings. A
                        // segment without a limit gets barcode 0.
                        var vm = new RemappedMediaFileViewModel(
                            s,
                            d,
                            segs,
                            s.Limit?.SegmentBarcodeId ?? 0,
                            this,
                            CaseContext,
                            ViewModelContext);

                        segs.Add(vm);
                        vms.Add(vm);
                    }
                }

                RemappedMediaFiles.SetItems(vms.AsReadOnlyArray());
            }
        }


        protected override async System.Threading.Tasks.Task<bool> ValidateYesResult()
        {
            // Base validation runs first; the two prompts below only add further chances to
            // cancel.
            if (!await base.ValidateYesResult())
                return false;

            var files = RemappedMediaFiles.ReadOnly;

            // Confirm the user wants to save if media files are missing
            if (files.Any(f => f.Status == RemappedFileStatus.Missing))
            {
                var m = NavigationService.CreateMessageDialog();
                m.Configure("Some media file paths are invalid or do not exist." +
                    Str.Nl2 + "Do you want to continue saving changes?",
                    "Missing Media Files", "Continue", null, "Cancel");
                m.Icon = MessageBoxIcon.Warning;

                if (await m.ShowDialog() != DialogResult.Yes)
                {
                    return false;
                }
            }

            // Confirm the user wants to copy files
            var readyToCopy = files.Where(f =>
                f.Status == RemappedFileStatus.ReadyToCopy).ToReadOnly();

            if (readyToCopy.Count > 0)
            {
                // The filenames are sorted so the message order does not depend on row order.
                var filenames = readyToCopy.OrderBy(c => c.Filename).
                    Select(c => c.Filename).ToArray();

                var mm1 = "The following media files will be copied into the case folder:"
                    + Str.Nl2 + filenames.Join(Str.Nl, 5) + Str.Nl2 +
                    "Do you want to continue with copying the media files?";

                var mms = $"Copy Media Files";

                var m1 = NavigationService.CreateMessageDialog();

                m1.Icon = MessageBoxIcon.Info;
                m1.ButtonOrder = MessageBoxButtonOrder.CancelNoYes;
                // Continue takes the Yes position, so any other answer stops the save.
                m1.Configure(mm1, mms, "Continue", "Cancel", null);
                if (await m1.ShowDialog() != DialogResult.Yes)
                {
                    return false;
                }
            }

            return true;
        }


        protected override async System.Threading.Tasks.Task OnYesResult()
        {
            // Rows still OK are dropped, so RemappedFiles holds only rows with missing,
            // ready-to-copy or other non-OK status.
            var newFiles = RemappedMediaFiles.ReadOnly.
                Where(f => f.Status != RemappedFileStatus.OK).
                ToReadOnly();

            RemappedFiles = newFiles;
            await base.OnYesResult();
        }


        public bool HasBrowsedForFile { get; set; }

        private IReadOnlyArray<RemappedMediaFileViewModel> _remappedFiles;
        public IReadOnlyArray<RemappedMediaFileViewModel> RemappedFiles
        {
            get
            {
                // This reads as an empty array, never null, until OnYesResult assigns it.
                return _remappedFiles ?? ReadOnlyArray<RemappedMediaFileViewModel>.Empty;
            }
            private set
            {
                // No notification is raised when the new array equals the current one.
                if (!Notifier.SetProperty(ref _remappedFiles, value, out _))
                    return;

                OnPropertyChanged(nameof(RemappedFiles));
            }
        }
    }
}
