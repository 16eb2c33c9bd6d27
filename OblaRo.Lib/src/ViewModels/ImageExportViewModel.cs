/*
 * Collects the user's image export choices and works out which case records will be written as
 * images. OnViewAppearing copies the shared export Settings into bindable properties: aspect,
 * scale, background and label colours, labels, filename and inclusion flags. OnYesResult writes
 * those properties back before the base class runs, so the two methods must stay in step when an
 * option is added. GetRecordsToExport walks Records depth-first: CanExportRecord decides whether a
 * record yields a media record, CanExportDescendantRecords decides whether its children are
 * visited, and GetDescendantRecordsToExport loads and filters those children before recursing.
 * Several flags feed the walk directly, and IncludeAnnotationsOnly rewrites
 * Settings.ImageMediaTypes as soon as it changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Colors = OblaRo.Graphics.Colors;

namespace OblaRo.ViewModels
{
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, [typeof(IImageExportViewModel)])]
    public class ImageExportViewModel : ExportViewModelBase, IImageExportViewModel
    {
        private readonly Func<IEditLabelFieldViewModel> _labelEditorFactory;
        /// <summary>
        /// Built once with SetDefaults and read only to restore the default image media types when
        /// IncludeAnnotationsOnly is turned off.
        /// </summary>
        private readonly ExportSettings _defaultSettings;
        private bool _isBackgroundTransparent;
        private IReadOnlyArray<Option<Aspect>> _aspects;
        private IReadOnlyArray<Option<float>> _scales;
        private Option<Aspect>? _selectedAspect;
        private Option<float>? _selectedScale;
        private Color _selectedBackgroundColor;
        private Color _selectedLabelColor;
        private LabelField? _selectedLabel = null;
        private bool _includeNestedAnnotations = false;
        private bool _includeAnnotationsOnly = false;
        private bool _prefixFilenameWithOrder;
        private bool _onlyIncludeFirstPageOfFullDocuments;
        private bool _hasNotebooks;

        public ImageExportViewModel(
            ICaseContext caseContext,
            Func<IEditLabelFieldViewModel> fieldEditorFactory,
            IViewModelContext viewModelContext)
            : base(caseContext, viewModelContext)
        {
            _labelEditorFactory = fieldEditorFactory;
            _aspects = ReadOnlyArray<Option<Aspect>>.Empty;
            _scales = ReadOnlyArray<Option<float>>.Empty;

            _defaultSettings = new ExportSettings();
            _defaultSettings.SetDefaults();

            DisplayName = "Export Images";
            YesOkCaption = "Begin Export";

            this.SetViewSynchronizationEnabled(Labels, true);
            Aspects = ReadOnlyArray.AsReadOnlyArray(
                Option.Create("16:9 (Widescreen)", Aspect.Ratio16x9, false),
                Option.Create("4:3", Aspect.Ratio4x3, false),
                Option.Create("Original media dimensions", Aspect.Empty, false));
            // Option order matters: OnViewAppearing falls back to the second entry, "100%
            // (1080p)", when the stored scale matches none of these values.
            Scales = ReadOnlyArray.AsReadOnlyArray(
                Option.Create("66% (720p)", 0.9090909f, false),
                Option.Create("100% (1080p)", 1.3636364f, false),
                Option.Create("133% (1440p)", 1.8181818f, false));
        }

        public ObservableList<LabelField> Labels { get; } = [];

        /// <summary>
        /// The editor is given the same LabelField reference, so edits land directly in the item
        /// held by Labels. A new editor comes from the factory on each call, and the dialog result
        /// is not inspected. Nothing happens when no label is selected.
        /// </summary>
        public async Task EditSelectedLabel()
        {
            var label = SelectedLabel;
            if (label is not null)
            {
                var editLabelField = _labelEditorFactory();
                editLabelField.Field = label;
                await NavigationService.Show<DialogResult>(editLabelField);
            }
        }

        #region Overrides

        protected override async Task OnYesResult()
        {
            // Aspect and scale are written only when an option is selected; otherwise the stored
            // values stay as they were.
            if (SelectedAspect?.Value is Aspect selectedAspect)
            {
                Settings.ImageWriterSettings.Aspect = selectedAspect;
            }

            if (SelectedScale?.Value is float selectedScale)
            {
                Settings.ImageWriterSettings.Scale = selectedScale;
            }

            // A ticked transparent box wins over whatever colour is picked.
            if (IsBackgroundTransparent)
            {
                Settings.ImageWriterSettings.BackgroundColor = Colors.Transparent;
            }
            else
            {
                Settings.ImageWriterSettings.BackgroundColor = SelectedBackgroundColor;
            }

            Settings.ImageWriterSettings.LabelColor = SelectedLabelColor;
            // The label colour is stored in the settings and also applied to each label's text
            // fill as a new brush per label, so the labels carry the colour themselves.
            foreach (var label in Labels)
            {
                label.TextStyle.Fill = new SolidColorBrush(SelectedLabelColor);
            }

            Settings.ImageWriterSettings.Labels = Labels.ReadOnly;
            Settings.PrefixFilenameWithOrder = PrefixFilenameWithOrder;
            Settings.IncludeNestedAnnotationsInImageExport = IncludeNestedAnnotations;
            Settings.OnlyIncludeFirstPageOfFullDocumentsInImageExport = OnlyIncludeFirstPageOfFullDocuments;

            // The base call comes last so that it sees the fully updated Settings.
            await base.OnYesResult();
        }

        protected override void OnViewAppearing()
        {
            // If the stored aspect matches no option, the first one (16:9) is selected.
            SelectedAspect = Aspects?.FirstOrDefault(a => a.Value == Settings.ImageWriterSettings.Aspect) ??
                Aspects?.FirstOrDefault();

            // Floats are matched with IsEquivalent rather than exact equality; if nothing matches,
            // the second option is used.
            SelectedScale = Scales?.FirstOrDefault(s => s.Value.IsEquivalent(Settings.ImageWriterSettings.Scale)) ??
                Scales?.Skip(1).FirstOrDefault();

            // A transparent background is shown as the box ticked with black preselected, so
            // unticking it yields a concrete colour instead of transparent.
            if (Settings.ImageWriterSettings.BackgroundColor == Colors.Transparent)
            {
                IsBackgroundTransparent = true;
                SelectedBackgroundColor = Colors.Black;
            }
            else
            {
                IsBackgroundTransparent = false;
                SelectedBackgroundColor = Settings.ImageWriterSettings.BackgroundColor;
            }

            var labels = Settings.ImageWriterSettings.Labels;
            Labels.SetItems(labels);
            SelectedLabelColor = Settings.ImageWriterSettings.LabelColor;

            PrefixFilenameWithOrder = Settings.PrefixFilenameWithOrder;
            IncludeNestedAnnotations = Settings.IncludeNestedAnnotationsInImageExport;
            // True only when the media types are exactly the single Treatment entry; a list
            // holding Treatment plus any other type gives false. Assigning it runs the setter,
            // which replaces ImageMediaTypes when the value changes.
            IncludeAnnotationsOnly = Settings.ImageMediaTypes.Contains(MediaType.Treatment) && Settings.ImageMediaTypes.Count == 1;
            // Seeded from top-level container notebooks; the descendant walk can also set it to
            // true later.
            HasNotebooks = Records.Where(r => r is Notebook { IsContainer: true }).Any();
            OnlyIncludeFirstPageOfFullDocuments = Settings.OnlyIncludeFirstPageOfFullDocumentsInImageExport;

            base.OnViewAppearing();

            UpdateOptions(resetFormats: true);
        }

        #endregion Overrides

        #region Methods

        /// <summary>
        /// The read context stays open for the whole walk and is disposed once every record has
        /// been gathered.
        /// </summary>
        public async Task<IReadOnlyArray<IMediaRecord>> GetRecordsToExport()
        {
            using var repo = await CaseContext.Repository.OpenRead();
            return await GetRecordsToExport(Records, repo);
        }

        protected async Task<IReadOnlyArray<IMediaRecord>> GetRecordsToExport(
            IReadOnlyArray<ICaseRecord> records,
            IRepositoryReadContext repo)
        {
            // A record can add itself and, independently, its descendants; each parent precedes
            // its children, which gives depth-first order.
            var toExport = new List<IMediaRecord>();
            foreach (var record in records)
            {
                if (CanExportRecord(record, out var mediaRecord))
                {
                    toExport.Add(mediaRecord);
                }

                if (CanExportDescendantRecords(record, out var parentRecord))
                {
                    toExport.AddRange(await GetDescendantRecordsToExport(parentRecord, repo));
                }
            }

            return toExport.AsReadOnlyArray();
        }

        protected async Task<IReadOnlyArray<IMediaRecord>> GetDescendantRecordsToExport(
            IParentRecord parent,
            IRepositoryReadContext repo)
        {
            // The guard repeats the caller's check so the method also holds when called directly
            // with any parent; the resolved parent is discarded.
            if (!CanExportDescendantRecords(parent, out var _))
            {
                return ReadOnlyArray<IMediaRecord>.Empty;
            }

            // Children must be loaded from the repository before Children is read.
            await parent.LoadChildren(repo);
            IReadOnlyArray<ICaseRecord> children = parent.Children.ToReadOnly<ICaseRecord>();
            switch (parent)
            {
                // The guarded Document case must come before the plain one, or every document
                // would keep all its pages. With the flag on, a document with pages [p1, p2, p3]
                // yields [p1], and one with no pages yields an empty list.
                case Document when OnlyIncludeFirstPageOfFullDocuments:
                    children = parent.Children.Cast<Page>()
                        .FirstOrDefault()
                        .AsReadOnlyArrayOfWhereNotNull();
                    break;

                case Document:
                case Page:
                case DesignationScript or IScriptRecord:
                    break;

                // Setting HasNotebooks here updates the bound property during the walk; only child
                // notebooks with an attachment are kept.
                case Notebook:
                    HasNotebooks = true;
                    children = children.Where(c => ((Notebook)c).Attachment is not null).ToReadOnly();
                    break;

                // Any other kind of parent contributes no children.
                default:
                    children = ReadOnlyArray<IMediaRecord>.Empty;
                    break;
            }

            // The surviving children go through the same per-record checks, so recursion stops
            // where no record qualifies for descent.
            return children.Count switch
            {
                0 => ReadOnlyArray<IMediaRecord>.Empty,
                _ => await GetRecordsToExport(children, repo),
            };
        }

        protected bool CanExportRecord(ICaseRecord record, out IMediaRecord printableRecord)
        {
            // A notebook stands for its attachment, which may be null and then exports nothing.
            printableRecord = record switch
            {
                IMediaRecord p => p,
                Notebook notebook => notebook.Attachment,
                _ => default,
            };

            if (printableRecord is null)
            {
                return false;
            }

            // Documents are never exported whole; their pages are reached through the descendant
            // walk instead.
            if (printableRecord is Document)
            {
                return false;
            }

            // Scenes are classified by their source media type. The segment rule tests the
            // original record, so a scene reached through a notebook attachment keeps Audiovisual,
            // while a scene listed directly counts as AudiovisualSegment.
            var sourceType = (printableRecord as ISceneRecord)?.SourceType ?? printableRecord.MediaType;
            if (record is ISceneRecord && sourceType == MediaType.Audiovisual)
            {
                // Return AudiovisualSegment if we're printing a scene
                sourceType = MediaType.AudiovisualSegment;
            }

            return Settings.ImageMediaTypes.Contains(sourceType);
        }

        protected bool CanExportDescendantRecords(ICaseRecord record, out IParentRecord parentRecord)
        {
            // The attachment chain is resolved recursively, so a notebook is judged by what it
            // finally points to; a target without children is never descended into.
            parentRecord = record?.GetAttachmentOrSelf(recursive: true) as IParentRecord;
            if (parentRecord is null || parentRecord.ChildCount == 0)
            {
                return false;
            }

            // A scene over audiovisual media is exported as a segment by itself, and its children
            // are not visited.
            if (record is ISceneRecord && parentRecord is IAudiovisualRecord)
            {
                return false;
            }

            if (parentRecord is Page && !IncludeNestedAnnotations)
            {
                return false;
            }

            // Notebooks and media or timeline scripts always descend; their children are filtered
            // later.
            if (parentRecord is Notebook)
            {
                return true;
            }

            if (parentRecord is MediaScript or TimelineScript)
            {
                return true;
            }

            if (parentRecord is IParentMediaRecord parent)
            {
                // Walks down the chain of child media types until it reaches default. For example,
                // if type A's child type is B and B's child is C, a parent of type A is visited
                // when either B or C is wanted. This lets records of type B be passed through to
                // reach C.
                var childMediaType = parent.MediaType.GetChildMediaType();
                while (childMediaType != default)
                {
                    if (Settings.ImageMediaTypes.Contains(childMediaType))
                    {
                        return true;
                    }

                    childMediaType = childMediaType.GetChildMediaType();
                }
            }

            return false;
        }

        #endregion Methods

        #region Properties

        public bool IsBackgroundTransparent
        {
            get => _isBackgroundTransparent;
            set => this.Notifier.SetProperty(ref _isBackgroundTransparent, value);
        }

        public IReadOnlyArray<Option<Aspect>> Aspects
        {
            get => _aspects;
            set => this.Notifier.SetProperty(ref _aspects, value);
        }

        public IReadOnlyArray<Option<float>> Scales
        {
            get => _scales;
            set => this.Notifier.SetProperty(ref _scales, value);
        }

        public Option<Aspect>? SelectedAspect
        {
            get => _selectedAspect;
            set => this.Notifier.SetProperty(ref _selectedAspect, value);
        }

        public Option<float>? SelectedScale
        {
            get => _selectedScale;
            set => this.Notifier.SetProperty(ref _selectedScale, value);
        }

        public LabelField? SelectedLabel
        {
            get => _selectedLabel;
            set => this.Notifier.SetProperty(ref _selectedLabel, value);
        }

        public Color SelectedLabelColor
        {
            get => _selectedLabelColor;
            set => this.Notifier.SetProperty(ref _selectedLabelColor, value);
        }

        public Color SelectedBackgroundColor
        {
            get => _selectedBackgroundColor;
            set => this.Notifier.SetProperty(ref _selectedBackgroundColor, value);
        }

        public bool IncludeNestedAnnotations
        {
            get => _includeNestedAnnotations;
            set
            {
                // The setters below return early when the value is unchanged, so repeating the
                // same assignment raises no OnPropertyChanged.
                if (!this.Notifier.SetProperty(ref _includeNestedAnnotations, value, out _, useEqualsComparison: true))
                {
                    return;
                }

                OnPropertyChanged(nameof(IncludeNestedAnnotations));
            }
        }

        public bool IncludeAnnotationsOnly
        {
            get => _includeAnnotationsOnly;
            set
            {
                if (!this.Notifier.SetProperty(ref _includeAnnotationsOnly, value, out _, useEqualsComparison: true))
                {
                    return;
                }

                // Turning this off restores the default list from _defaultSettings, not the list
                // that was in place before it was turned on.
                if (value)
                {
                    Settings.ImageMediaTypes = MediaType.Treatment.AsReadOnlyArrayOf();
                }
                else
                {
                    Settings.ImageMediaTypes = _defaultSettings.ImageMediaTypes;
                }

                OnPropertyChanged(nameof(IncludeAnnotationsOnly));
            }
        }

        public bool OnlyIncludeFirstPageOfFullDocuments
        {
            get => _onlyIncludeFirstPageOfFullDocuments;
            set
            {
                if (!this.Notifier.SetProperty(ref _onlyIncludeFirstPageOfFullDocuments, value, out _, useEqualsComparison: true))
                {
                    return;
                }

                OnPropertyChanged(nameof(OnlyIncludeFirstPageOfFullDocuments));
            }
        }

        public bool PrefixFilenameWithOrder
        {
            get => _prefixFilenameWithOrder;
            set
            {

                if (!this.Notifier.SetProperty(ref _prefixFilenameWithOrder, value, out _, useEqualsComparison: true))
                {
                    return;
                }

                OnPropertyChanged(nameof(PrefixFilenameWithOrder));
            }
        }

        public bool HasNotebooks
        {
            get => _hasNotebooks;
            set => this.Notifier.SetProperty(ref _hasNotebooks, value);
        }

        #endregion Properties
    }
}
