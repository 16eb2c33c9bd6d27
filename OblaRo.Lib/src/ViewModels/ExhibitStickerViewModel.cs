/*
 * Runs a dialog for designing exhibit stickers and placing them on one or more PDF documents, with
 * one ExhibitStickerPlacement per document that pairs the document, a live sticker drawing and its
 * settings. PreviewPageNumber picks which placement is shown, and RefreshPreview loads that
 * document onto the canvas, sizes the two thumbnails and attaches the sticker to the page drawing.
 * The bindable option properties write each change into the preview placement's settings and into
 * the Custom template while it is selected; when an apply-to-all flag is set, they also write it
 * into the other placements. Templates are loaded from app settings when the view appears and
 * written back when it disappears, and Import and Export carry case settings and templates through
 * a package file. Placements must be filled before the view appears, because OnViewAppeared throws
 * when the list is empty.
 */
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Dto;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Drawing.Effects;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Utils;
using OblaRo.IO.Formats;

namespace OblaRo.ViewModels
{
    /// <summary>
    /// Each resolution of IExhibitStickerViewModel gets its own instance, so placements, fields and
    /// template choices are never shared between two dialogs.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IExhibitStickerViewModel))]
    public class ExhibitStickerViewModel : CaseScopedDialogViewModel, IExhibitStickerViewModel
    {
        /// <summary>
        /// Factory for the text prompt; SaveNewTemplate and RenameCurrentTemplate each call it to
        /// get a dialog of their own.
        /// </summary>
        private readonly Func<ITextPromptDialogViewModel> _promptModel;
        /// <summary>
        /// Starts at 1 because SetScaleFactorInternal divides the new value by this field to get a
        /// relative ratio. The setter keeps it within 0.1 to 4, so after the first change the
        /// divisor is never zero.
        /// </summary>
        private float _scaleFactor = 1;
        private readonly ITextMetricsProvider _textMetricsProvider;
        /// <summary>
        /// Number of placements, and therefore of preview pages; OnViewAppeared sets it to
        /// Placements.Count.
        /// </summary>
        private int _previewPageCount;
        /// <summary>
        /// One-based page number, held in the range 1 to PreviewPageCount by its setter;
        /// RefreshPreview subtracts one to index Placements.
        /// </summary>
        private int _previewPageNumber;

        private bool _isPreviewLoaded;
        private bool _isPreviewInitialized;

        /// <summary>
        /// Written only through SetSelectedTemplateInternal, which decides whether
        /// OnSelectedTemplateChanged copies the template into the preview placement.
        /// </summary>
        private Option<ExhibitStickerSettings> _selectedTemplate;
        private Color _selectedColor;
        private bool _removePdfAnnotations;

        private float _strokeThickness;
        private float _cornerRadius;

        /// <summary>
        /// The row selected in the fields list; the move and remove commands act on it and do
        /// nothing while it is null.
        /// </summary>
        private ExhibitLabelFieldViewModel _selectedField;
        /// <summary>
        /// Template size without scaling, as RefreshPreview takes it from the selected template or
        /// the placement.
        /// </summary>
        private Size _stickerThumbnailSize;
        /// <summary>
        /// Template size multiplied by the scale factor and mapped to screen units; Dropped maps it
        /// back to page units to learn the sticker's extent.
        /// </summary>
        private Size _stickerDragThumbnailSize;

        private ExhibitStickerPlacement _previewPlacement;

        private bool _isSelectedColorApplyToAll;
        private bool _isScaleApplyToAll;
        private bool _isStrokeThicknessApplyToAll;
        private bool _isCornerRadiusApplyToAll;
        private bool _areFieldsApplyToAll;
        private bool _canDeleteAllStickers;
        private bool _createBackup;
        /// <summary>
        /// Last preview sticker bounds handled by Sticker_ShapeChanged, kept so that repeated
        /// events carrying the same bounds are ignored.
        /// </summary>
        private Extent _lastShapeBounds;

        /// <summary>
        /// Returns a clone so the caller can change or store the result without touching a live
        /// placement. The preview placement is used first, then the first placement, and a default
        /// ExhibitStickerSettings when there are no placements.
        /// </summary>
        public ExhibitStickerSettings GetStickerSettings()
        {
            var settingsToSave = (ExhibitStickerSettings)PreviewPlacement?.Settings.Clone();
            if (settingsToSave == null)
            {
                settingsToSave = (ExhibitStickerSettings)Placements.FirstOrDefault()?.Settings.Clone() ?? new ExhibitStickerSettings();
            }

            return settingsToSave;
        }

        /// <summary>
        /// A single instance that is changed in place by SetStickerSettings, SetStickerSize and
        /// UpdateStickerText; RefreshThumbnail raises its change notification by hand.
        /// </summary>
        public ExhibitSticker StickerThumbnail { get; } = new ExhibitSticker();

        /// <summary>
        /// Like StickerThumbnail, but drawn with the placement's scale so that it matches the size
        /// of the sticker being dragged onto the page.
        /// </summary>
        public ExhibitSticker StickerDragThumbnail { get; } = new ExhibitSticker();

        /// <summary>
        /// Named templates sorted by name with CustomTemplate kept last, as SortTemplates arranges
        /// them.
        /// </summary>
        public Options<ExhibitStickerSettings> Templates { get; } = new Options<ExhibitStickerSettings>();

        /// <summary>
        /// Editable rows wrapping the field items of the preview placement; OnFieldsChanged numbers
        /// them from 1 and pushes their items back into placement settings.
        /// </summary>
        public ObservableList<ExhibitLabelFieldViewModel> Fields { get; } = new ObservableList<ExhibitLabelFieldViewModel>();

        /// <summary>
        /// One entry per document; GetPlacement finds an entry by its document and returns its
        /// position, which is used as the label index when filling text.
        /// </summary>
        public List<ExhibitStickerPlacement> Placements { get; } = new List<ExhibitStickerPlacement>();
        
        public ExhibitStickerViewModel(
            ICaseContext caseContext,
            Func<ITextPromptDialogViewModel> promptModel,
            IImageStamperPreviewViewModel ispvm,
            ITextMetricsProvider textMetricsProvider,
            IViewModelContext viewModelContext)
            : base(caseContext, viewModelContext)
        {
            _promptModel = promptModel;
            _textMetricsProvider = textMetricsProvider;
            DisplayName = "Add Exhibit Stickers";
            StamperPreviewModel = ispvm;
            // The one "Custom" option. It holds settings that match no named template, is kept at
            // the end of Templates, and is left out whenever templates are saved or exported.
            CustomTemplate = Option.Create("Custom", new ExhibitStickerSettings());
        }

        /// <summary>
        /// Opens a package file and applies two independent parts, case settings and templates; a
        /// failure in one is collected and does not stop the other. Afterwards the template
        /// matching the preview settings is selected, and the preview is refreshed in every case,
        /// including cancel and failure.
        /// </summary>
        public async Task Import()
        {
            // The held case context is released in the finally block, after the preview refresh.
            this.ViewModelContext.Case.TryHold(out var caseContext);
            try
            {
                var preview = PreviewPlacement;
                if (preview == null) {
                    throw new Exception("No preview placement is set.");
                }

                // Creating the exports folder first lets the open dialog start inside it even for
                // a new case.
                var exportsPath = caseContext.CasePaths.ExportsFolder;
                this.ViewModelContext.FileManager.EnsureFolder(exportsPath);

                var ofsrv = await NavigationService.ShowOpenFileDialog(
                    filter: new FileFilter("Settings Package", "ocp"),
                    folderPath: exportsPath,
                    title: "Select Package to Import");

                // Only an explicit true result goes on to import; any other result skips to the
                // finally block.
                if (ofsrv.Result == true)
                {
                    var packageFilePath = ofsrv.Paths[0];
                    // Errors from both parts are gathered here and logged together as one
                    // exception, so the method does not throw them to the caller.
                    var errors = new List<Exception>();
                    var jsonSerializer = new JsonSerializer();
                    var pkgFile = new PackageFile(packageFilePath, OblaRoContext.FileManager);

                    using (var pkg = PackageFileExtract.Extract(pkgFile))
                    {
                        // An extracted package with no settings files is treated as unexpected and
                        // ends the import through the finally block.
                        if (!pkg.TryGetSettingsPaths(out var settingsPaths))
                        {
                            Guard.ThrowUnexpected();
                        }

                        // Both files are found by exact file name. If one is missing the path is
                        // null, the read inside the matching try block throws, and that part is
                        // recorded as an error.
                        string casePathsPath = settingsPaths.FirstOrDefault(p => Path.GetFileName(p) == "case-paths.json");
                        string preferencesPath = settingsPaths.FirstOrDefault(p => Path.GetFileName(p) == "preferences.xml");

                        // import case settings
                        try
                        {
                            var json = File.ReadAllText(casePathsPath);
                            var dataValue = jsonSerializer.Deserialize(json);
                            // The JSON must produce a CaseSettings instance; any other shape is
                            // reported as invalid case settings.
                            if (dataValue.TryCreateInstanceAs(typeof(CaseSettings), out object cs) && cs is CaseSettings castCs)
                            {
                                // The imported sticker settings are copied into the case
                                // properties, persisted through the repository, and then copied
                                // into the preview placement so that the dialog shows them.
                                castCs.ExhibitStickerSettings.CopyTo(CaseContext.CaseProperties.Settings.ExhibitStickerSettings, deepCopy: true);
                                await caseContext.Repository.Write(ctx => ctx.Update(caseContext.CaseProperties));
                                castCs.ExhibitStickerSettings.CopyTo(preview.Settings, deepCopy: true);
                            }
                            else
                            {
                                throw new Exception("Invalid case settings.");
                            }
                        }
                        catch (Exception ex)
                        {
                            errors.Add(ex);
                        }

                        // import templates
                        try
                        {
                            // Templates come from the ExhibitStickerTemplates list of the
                            // preferences XML; if converting that list fails, the template part is
                            // skipped without an error.
                            if (OptionDto.TryCreateEach<AnnotationSettingsDto, ExhibitStickerSettings>(XmlUtil.Load<AppSettingsDto>(preferencesPath).ImageStamperSettings.ExhibitStickerTemplates, out var templates))
                            {
                                var optionsToAdd = new List<Option<ExhibitStickerSettings>>();
                                foreach (var importedSetting in templates)
                                {
                                    // An imported template is skipped when a template with the
                                    // same name and equivalent settings already exists, so
                                    // importing the same package twice adds nothing.
                                    if (!Templates.Any(v => v?.Name == importedSetting.Name && v.Value.IsEquivalent(importedSetting.Value)))
                                    {
                                        optionsToAdd.Add(importedSetting);
                                    }
                                }

                                // The list is re-sorted after adding so that Custom stays last,
                                // then the full imported list is handed to the app settings
                                // template store.
                                Templates.AddRange(optionsToAdd.ToReadOnly());
                                SortTemplates();
                                AppSettings.ImageStamper.ExhibitStickerTemplates.SetOptions(templates);
                            }
                        }
                        catch (Exception ex)
                        {
                            errors.Add(ex);
                        }

                        // Selects the first template equivalent to the imported preview settings;
                        // if none matches, those settings are copied into Custom and Custom is
                        // selected.
                        var selected = Templates.FirstOrDefault(t => t.Value.IsEquivalent(preview.Settings));
                        if (selected == null)
                        {
                            preview.Settings.CopyTo(CustomTemplateSettings, deepCopy: true);
                            selected = CustomTemplate;
                        }

                        SelectedTemplate = selected;
                        // Called directly because the setter runs OnSelectedTemplateChanged only
                        // when the selection actually changes, and the preview must still be
                        // updated when the same template stays selected.
                        OnSelectedTemplateChanged();

                        if (errors.Count > 0) {
                            Log.Handle(errors.AsReadOnlyArray().ToException(), LogAspect.IO_Import);
                        }
                    }
                }
            }
            finally
            {
                await this.RefreshPreview();
                caseContext?.Dispose();
            }
        }

        /// <summary>
        /// Writes the preview sticker settings into the case settings and saves the named templates
        /// to app settings. It then builds a package holding case-paths.json and a copy of the
        /// local settings file named preferences.xml, and saves it to the path chosen by the user.
        /// </summary>
        public async Task Export()
        {
            this.ViewModelContext.Case.TryHold(out var caseContext);
            try
            {
                var preview = PreviewPlacement;
                if (preview == null)
                {
                    throw new Exception("No preview placement is set.");
                }

                // The suggested path only sets the folder in which the save dialog opens.
                var fileName = "OblaRo-Settings-" + DateTime.Now.ToString("yyyy-MM-dd-HHmm") + ".ocp";
                var suggestedFullPath = Path.Combine(caseContext.CasePaths.ExportsFolder, fileName);
                this.ViewModelContext.FileManager.EnsureFolder(Path.GetDirectoryName(suggestedFullPath));

                var saveFileResult = await NavigationService.ShowSaveFileDialog(
                    filter: new FileFilter("Settings Package", "ocp"),
                    folderPath: Path.GetDirectoryName(suggestedFullPath),
                    title: "Export Settings to Package");

                // A false result means the user cancelled, so nothing is written.
                if (saveFileResult.Result == false) {
                    return;
                }

                var directoryPath = Path.GetDirectoryName(saveFileResult.Paths[0]);
                var fileName2 = Path.GetFileName(saveFileResult.Paths[0]);
                // No overwrite prompt is requested here; the returned Path is where the package is
                // saved.
                var pathResult = await this.OblaRoContext.FileManager.ConfirmOutputFilePath(
                    directoryPath, fileName2, showApplyToAll: false, confirmBeforeOverwrite: false);

                var path = pathResult.Path;

                string json;
                IReadOnlyArray<Option<ExhibitStickerSettings>> readOnlyArray;
                string appSettingsPath;

                using (var pkg = new PackageFileExtract(this.OblaRoContext.FileManager)) {
                    var jsonSerializer = new JsonSerializer();

                    // export case settings to the package settings folder
                    preview.Settings.CopyTo(caseContext.CaseProperties.Settings.ExhibitStickerSettings, deepCopy: true);
                    var path2 = Path.Combine(pkg.SettingsPath, "case-paths.json");
                    json = jsonSerializer.Serialize(caseContext.CaseProperties.Settings);
                    File.WriteAllText(path2, json);

                    // export templates to the package settings folder
                    readOnlyArray = Templates.Where(x => x != CustomTemplate).ToReadOnly();
                    AppSettings.ImageStamper.ExhibitStickerTemplates.SetItems(readOnlyArray);

                    // The save has to finish before the copy below, because preferences.xml is
                    // copied from the local settings file on disk and would otherwise miss the
                    // templates just set.
                    await OblaRoContext.AppSettings.Save();

                    appSettingsPath = Path.Combine(pkg.SettingsPath, "preferences.xml");
                    File.Copy(this.OblaRoContext.FileManager.Paths.LocalSettings, appSettingsPath);

                    // Packs the settings folder into the chosen file; the using block then
                    // disposes the extract.
                    pkg.Save(path);
                }
            }
            finally
            {
                caseContext?.Dispose();
            }
        }

        public void HandlePreviousPreviewPageClick()
        {
            if (HasPreviousPreviewPage) {
                PreviewPageNumber--;
            }
        }

        public void HandleNextPreviewPageClick()
        {
            if (HasNextPreviewPage) {
                PreviewPageNumber++;
            }
        }

        /// <summary>
        /// Replaces every existing row with a new view model wrapping a clone of its item and
        /// numbered from 1, then appends an empty field. For example, with three rows the new field
        /// gets LabelNumber 4. OnFieldsChanged then pushes the rebuilt list into the placements.
        /// </summary>
        public void AddField()
        {
            var items = Fields.ToReadOnly();
            Fields.Clear();
            Fields.AddRange(
                items.Select((f, i) =>
                {
                    return new ExhibitLabelFieldViewModel(
                        f.Item.Clone(), this)
                    {
                        LabelNumber = i + 1
                    };
                }).ToReadOnly()
            );

            Fields.Add(new ExhibitLabelFieldViewModel(new ExhibitLabelField(), this) { LabelNumber = items.Count + 1 });
            
            OnFieldsChanged();
        }

        /// <summary>
        /// Does nothing when no row is selected; otherwise removes the row and renumbers and
        /// propagates through OnFieldsChanged.
        /// </summary>
        public void RemoveSelectedField()
        {
            var sv = SelectedField;
            if (sv == null) {
                return;
            }

            Fields.Remove(sv);
            OnFieldsChanged();
        }

        /// <summary>
        /// Moves the selected row one place up. At index 0 nothing moves, but OnFieldsChanged still
        /// runs, so numbering and propagation happen either way.
        /// </summary>
        public void MoveSelectedUp()
        {
            var sv = SelectedField;
            if (sv == null) {
                return;
            }

            var index = Fields.IndexOf(sv);
            if (index > 0)
            {
                // ShiftItems takes a list of indexes; here it is a single index shifted by -1.
                Fields.ShiftItems(index.AsReadOnlyArrayOf(), -1);

                OnPropertyChanged(nameof(CanMoveSelectedUp));
                OnPropertyChanged(nameof(CanMoveSelectedDown));
            }

            OnFieldsChanged();
        }

        /// <summary>
        /// Mirror of MoveSelectedUp: the last row stays in place, and OnFieldsChanged still
        /// renumbers and propagates.
        /// </summary>
        public void MoveSelectedDown()
        {
            var sv = SelectedField;
            if (sv == null) {
                return;
            }

            var index = Fields.IndexOf(sv);
            if (index < Fields.Count - 1)
            {
                Fields.ShiftItems(index.AsReadOnlyArrayOf(), 1);

                OnPropertyChanged(nameof(CanMoveSelectedUp));
                OnPropertyChanged(nameof(CanMoveSelectedDown));
            }

            OnFieldsChanged();
        }

        /// <summary>
        /// The current rows are written into the preview settings first, so the clone taken before
        /// the prompt includes them. On Yes, the clone becomes a new option named with the entered
        /// text, the list is re-sorted, and the new option is selected.
        /// </summary>
        public async Task SaveNewTemplate()
        {
            var preview = PreviewPlacement;
            if (preview == null) {
                throw new Exception("No preview placement is set.");
            }

            var fields = Fields.Select(v => v.Item.Clone()).WhereNotNull().ToReadOnly();
            preview.Settings.Fields.SetItems(fields);

            var current = (ExhibitStickerSettings)preview.Settings.Clone();

            // Prompt for new name
            var vm = _promptModel();
            vm.DisplayName = "Save New Template";
            vm.Prompt = "Enter a name for the new template:";
            vm.IsYesOptionVisible = true;
            vm.IsCancelOptionVisible = true;
            var result = await vm.ShowDialog();
            if (result != DialogResult.Yes) {
                return;
            }

            var newItem = Option.Create(vm.Value, current);
            Templates.Add(newItem);
            SortTemplates();

            // Assigning through the setter runs OnSelectedTemplateChanged, which copies the new
            // template back into the preview placement.
            SelectedTemplate = newItem;
            OnFieldsChanged();
            RefreshPreviewThrottled();
        }

        /// <summary>
        /// Replaces the selected option with a new option under the entered name, holding a clone
        /// of the preview placement's current settings, then re-sorts the list and selects the new
        /// option.
        /// </summary>
        public async Task RenameCurrentTemplate()
        {
            var preview = PreviewPlacement;
            if (preview == null) {
                throw new Exception("No preview placement is set.");
            }

            var current = (ExhibitStickerSettings)preview.Settings.Clone();
            if (current == null) {
                return;
            }

            // Prompt for new name
            var vm = _promptModel();
            vm.DisplayName = "Rename Template";
            vm.Prompt = "Enter a name for the new template:";
            vm.IsYesOptionVisible = true;
            // The prompt starts with the current name filled in.
            vm.Value = SelectedTemplate.Name;
            var result = await vm.ShowDialog();
            if (result != DialogResult.Yes) {
                return;
            }

            var newItem = Option.Create(vm.Value, current);
            Templates.Add(newItem);
            Templates.Remove(SelectedTemplate);
            SortTemplates();

            SelectedTemplate = newItem;
        }

        /// <summary>
        /// Asks for confirmation, then copies the deleted template's settings into Custom before
        /// removing it, so the preview keeps the same appearance with Custom selected.
        /// </summary>
        public async Task DeleteSelectedTemplate()
        {
            var current = SelectedTemplate;
            if (current == null) {
                return;
            }

            // The buttons appear in Cancel, No, Yes order, and only Yes deletes the template.
            var mb = MessageBox.QuestionWithCancel(null, null, null, null, MessageBoxButtonOrder.CancelNoYes);
            mb.Title = "Delete Template";
            mb.Message = "Are you sure you want to delete this template?" + Str.Nl2 + current.Name;
            mb.YesOkCaption = "Yes";
            mb.CancelCaption = "No";

            var result = await NavigationService.ShowMessageDialog(mb);
            if (result != DialogResult.Yes) {
                return;
            }

            current.Value.CopyTo(CustomTemplate.Value, deepCopy: true);
            Templates.Remove(current);
            SortTemplates();

            SelectedTemplate = CustomTemplate;
        }

        /// <summary>
        /// Coalesces bursts of calls from property setters into fewer RefreshPreview runs.
        /// </summary>
        public void RefreshPreviewThrottled()
        {
            Notifier.InvokeThrottled(RefreshPreview, 10);
        }

        /// <summary>
        /// Shows the placement for the current page, reloading its document only when the placement
        /// changes. It resizes the thumbnails from the template size and scale factor and refills
        /// the sticker text. A placed sticker is positioned and attached to the page drawing. The
        /// loaded flags are set only when a media drawing exists.
        /// </summary>
        public async Task RefreshPreview()
        {
            var placements = Placements;
            if (placements.Count == 0) {
                return;
            }

            // Maps the one-based page to an index clamped to the list. For example, page 3 with
            // two placements gives index 1, and page 0 gives index 0.
            var pageNumber = (PreviewPageNumber - 1).Constrain(0, placements.Count - 1);
            var p = placements[pageNumber];

            var template = SelectedTemplate?.Value;
            // When a named template is selected but the placement no longer matches it, the
            // placement's settings, including the current fields, are copied into Custom. Custom
            // is then selected without the callback, so the named template is not copied back over
            // the placement.
            if (template != CustomTemplate.Value)
            {
                // selected template was changed
                if (!p.Settings.IsEquivalent(SelectedTemplate?.Value, true))
                {
                    // update the copied 'custom settings' to match the placement, select 'Custom'
                    var fields = Fields.ToItems().WhereNotNull().ToReadOnly();
                    p.Settings.Fields.SetItems(fields);
                    p.Settings.CopyTo(CustomTemplateSettings, deepCopy: true);
                    SetSelectedTemplateInternal(CustomTemplate, false);
                }
            }

            // The document is reloaded only when the placement changes; the RemovePdfAnnotations
            // setter clears PreviewPlacement to force this branch again.
            if (PreviewPlacement != p)
            {
                PreviewPlacement = p;

                this.StamperPreviewModel.CanvasContext.Settings.ToolSettings.Tool = CanvasTool.Select;
                // "*" hides all existing PDF annotations in the preview. Otherwise only those
                // matching "OblaRoSticker" are hidden, so old stickers do not show under the one
                // being placed.
                this.StamperPreviewModel.CanvasContext.Settings.SuppressPdfAnnotations = RemovePdfAnnotations ? "*" : "OblaRoSticker";

                // Pushes the placement's values into the bindable properties before the media is
                // reloaded.
                UpdateOptions(p);
                SetStickerSettings(p.Sticker, p.Settings, p.Settings.Scale.LargestDimension);
                // Unloading first makes ShowMedia load the document afresh, so the annotation
                // suppression set above takes effect.
                await StamperPreviewModel.CanvasContext.MediaContext.UnloadMedia(p.Document.GetAbsoluteFilePath());
                await StamperPreviewModel.Content.ShowMedia(p.Document);
            }

            // Without a media drawing there is nothing to measure against, so the rest is skipped
            // and the loaded flags keep their old values.
            var d = StamperPreviewModel.Content.DescendantMediaDrawings.FirstOrDefault();
            if (d == null) {
                return;
            }

            // get scale, size, and drag sizes from canvas context
            var scr = d.Transforms.ToScreen(StamperPreviewModel);
            var sz = template?.Size ?? p.Settings.Size;
            var szScaled = sz * _scaleFactor;
            // The drag size is the template size times the scale factor, mapped to screen units.
            // For example, 100x50 at scale 2 gives 200x100 page units before the screen transform.
            var sv = scr.Transform(szScaled);
            StickerDragThumbnailSize = sv;
            StickerThumbnailSize = sz;

            // update displayed sticker, drag sticker to look like work area sticker
            UpdateStickerText(p.Sticker, p.Settings, _scaleFactor, p.Document);

            // update thumbnail to look like template (using sz as size)
            SetStickerSettings(StickerThumbnail, p.Settings, 1);
            SetStickerSize(StickerThumbnail, sz, 1);
            UpdateStickerText(StickerThumbnail, p.Settings, 1, p.Document);

            // update sticker drag thumbnail to look like template (using sz as size, scale is handled by drag controls)
            double scale = p.Settings.Scale.LargestDimension;
            SetStickerSettings(StickerDragThumbnail, p.Settings, (float)scale);
            SetStickerSize(StickerDragThumbnail, sz, (float)scale);
            UpdateStickerText(StickerDragThumbnail, p.Settings, (float)scale, p.Document);

            // Only stickers that have been placed are attached. The handler is removed before it
            // is added, so repeated refreshes leave exactly one subscription on the sticker.
            if (p.Settings.ReferencePoint != AnchorPoint.None)
            {
                p.Sticker.ShapeChanged -= Sticker_ShapeChanged;
                p.Sticker.ShapeChanged += Sticker_ShapeChanged;
                // Moves the sticker from its settings only when its position is negative, as
                // Dropped leaves it for placements other than the preview.
                EnsureStickerPosition(p.Sticker, p.Settings, d.Shape.Bounds);
                d.Children.Add(p.Sticker);
            }

            RefreshThumbnail();

            IsPreviewInitialized = true;
            IsPreviewLoaded = true;
        }

        /// <summary>
        /// Same throttling idea as RefreshPreviewThrottled, used by the stroke and corner setters.
        /// </summary>
        private void RefreshThumbnailThrottled()
        {
            Notifier.InvokeThrottled(RefreshThumbnail, 100);
        }

        /// <summary>
        /// The thumbnails are changed in place, so their property changes are raised by hand;
        /// Custom also raises a change so that views bound to its value read it again.
        /// </summary>
        private void RefreshThumbnail()
        {
            OnPropertyChanged(nameof(StickerThumbnail));
            OnPropertyChanged(nameof(StickerDragThumbnail));
            CustomTemplate?.RaiseValuePropertyChanged();
        }

        /// <summary>
        /// Runs three checks in order. An unplaced sticker blocks saving outright; a sticker with
        /// no fields, or blank custom text labels, only asks for confirmation, and anything other
        /// than Yes goes back to the dialog.
        /// </summary>
        protected override async Task<bool> ValidateYesResult()
        {
            // ReferencePoint stays None until a drop gives the placement an anchor, directly for
            // the preview or by copying for the others.
            if (Placements.Any(p => p.Settings.ReferencePoint == AnchorPoint.None))
            {
                var mb = MessageBox.Warning();
                mb.Title = "Error";
                mb.Message = "The sticker must be placed on the page." + Str.Nl2 +
                             "Drag the sticker preview into position on the page to place it before saving.";
                await NavigationService.ShowMessageDialog(mb);
                return false;
            }

            if (Fields.IsEmpty)
            {
                var mb = MessageBox.WarningWithCancel(null, null, null, null, MessageBoxButtonOrder.YesNoCancel);
                mb.Title = "Add Exhibit Stickers";
                mb.Message =
                    "The sticker has no content. You can add content using the +Add button, or selecting a sticker template from the drop-down list." +
                    Str.Nl2 + "If you continue with no content, the sticker will be blank." + Str.Nl2 + "Would you like to continue?";
                mb.YesOkCaption = "Yes, Continue";
                mb.CancelCaption = "No, Go Back";

                if (await NavigationService.ShowMessageDialog(mb) != DialogResult.Yes) {
                    return false;
                }
            }


            // A label set to CustomText whose text is null, empty or whitespace counts as blank.
            if (Fields.Any(f => f.Item.Content == ExhibitLabelContent.CustomText && string.IsNullOrWhiteSpace(f.Item.CustomText)))
            {
                var mb = MessageBox.WarningWithCancel(null, null, null, null, MessageBoxButtonOrder.YesNoCancel);
                mb.Message = "Some custom text labels are blank and will only show empty space." + Str.Nl2 + "Would you like to continue?";
                mb.Title = "Add Exhibit Stickers";
                mb.YesOkCaption = "Yes, Continue";
                mb.CancelCaption = "No, Go Back";

                if (await NavigationService.ShowMessageDialog(mb) != DialogResult.Yes) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Confirms removal of every sticker from all documents. The wording follows the count: one
        /// placement gives "this document", and three give "these 3 documents".
        /// </summary>
        protected override async Task<bool> ValidateNoResult()
        {
            var mb = MessageBox.WarningWithCancel(null, null, null, null, MessageBoxButtonOrder.YesNoCancel);
            mb.Title = "Delete Exhibit Stickers";
            var szStickers = Placements.Count == 1 ? "this document" : $"these {Placements.Count} documents";
            mb.Message =
                $"Are you sure you want to remove all OblaRo exhibit stickers from {szStickers}?" + Str.Nl2 +
                "This will remove the stickers from the PDF files, and cannot be undone." + Str.Nl2 + "Would you like to continue?";
            mb.YesOkCaption = "Yes, Continue";
            mb.CancelCaption = "No, Go Back";

            if (await NavigationService.ShowMessageDialog(mb) != DialogResult.Yes) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Clears the canvas before the base handling, then stores the backup and annotation
        /// choices in app settings for the next session.
        /// </summary>
        protected override async Task OnNoResult()
        {
            await StamperPreviewModel.Content.ShowBlankCanvas();

            await base.OnNoResult();
            
            AppSettings.ImageStamper.CreateBackupBeforeStamping = CreateBackup;
            AppSettings.ImageStamper.RemovePdfAnnotations = RemovePdfAnnotations;
        }

        /// <summary>
        /// After the base handling, writes each sticker's on-page geometry back into its settings,
        /// then refills its text at the placement's scale.
        /// </summary>
        protected override async Task OnYesResult()
        {
            await StamperPreviewModel.Content.ShowBlankCanvas();

            await base.OnYesResult();
            
            AppSettings.ImageStamper.CreateBackupBeforeStamping = CreateBackup;
            AppSettings.ImageStamper.RemovePdfAnnotations = RemovePdfAnnotations;

            foreach (var p in Placements)
            {
                // update settings to match present sticker, before creating document annotations

                if (HasValidPosition(p.Sticker))
                {
                    // A placed sticker's offset becomes its absolute top-left corner, with TopLeft
                    // as the anchor, instead of an offset relative to the anchor chosen at drop
                    // time.
                    p.Settings.Offset = p.Sticker.Shape.Bounds.TopLeft.ToVector();
                    p.Settings.ReferencePoint = AnchorPoint.TopLeft;
                }

                // Stored size is the unscaled size. For example, bounds of 200x100 at scale 2
                // store a size of 100x50.
                p.Settings.Size = p.Sticker.Shape.Bounds.Size / p.Settings.Scale;
                UpdateStickerText(p.Sticker, p.Settings, p.Settings.Scale.LargestDimension, p.Document);
            }
        }

        /// <summary>
        /// Passes the document's position within Placements as the label index. GetPlacement throws
        /// through Guard when the document belongs to no placement.
        /// </summary>
        protected void UpdateStickerText(ExhibitSticker sticker, ExhibitStickerSettings settings, float scale, Document doc)
        {
            var placement = GetPlacement(doc, out var x);
            var mediaProvider = this.StamperPreviewModel.CanvasContext.MediaProvider;
            sticker.FillLabels(x, doc, CaseName, scale, settings.Fields, mediaProvider);
        }

        /// <summary>
        /// Loads templates, sets up Custom and the selection from the first placement, subscribes
        /// to drag and drop, builds the thumbnail, and sets up paging before starting the first
        /// refresh.
        /// </summary>
        protected override void OnViewAppeared()
        {
            base.OnViewAppeared();

            if (Placements.Count == 0) {
                Guard.ThrowUnexpected();
            }

            // Sorted here with the default string ordering; later sorts in SortTemplates ignore
            // case.
            var templates = this.AppSettings.ImageStamper.ExhibitStickerTemplates.ReadOnly.OrderBy(o => o?.Name);
            this.Templates.SetItems(templates.ToReadOnly());
            this.Templates.Add(CustomTemplate);

            // Update UI to presently selected (the first non-null placement)
            var p = Placements[0];
            // Custom starts as a copy of the first placement's settings, so choosing Custom shows
            // what is already on that document.
            p.Settings.CopyTo(CustomTemplateSettings, deepCopy: true);

            // Falls back to Custom when no named template is equivalent. The callback is skipped
            // so the first placement's settings are not overwritten.
            var selected = Templates.FirstOrDefault(t => p.Settings.IsEquivalent(t.Value)) ?? CustomTemplate;
            SetSelectedTemplateInternal(selected, false);

            UpdateOptions(p);

            // These subscriptions are removed again in OnViewDisappeared.
            StamperPreviewModel.DragDropListener.Dropped += DragDropListener_Dropped;
            StamperPreviewModel.DragDropListener.DragOver += DragDropListener_DragOver;
            // It does something only when PreviewPlacement is already set; otherwise it returns
            // without touching the fields.
            OnAreFieldsApplyToAllChanged();

            var sticker = ExhibitStickerExtensions.CreateSticker(p.Settings, this._textMetricsProvider);
            sticker.CopyTo(StickerThumbnail, deepCopy: true);

            // The page count is set before the page number because the page number setter clamps
            // to the count.
            PreviewPageCount = Placements.Count;
            PreviewPageNumber = 1;
            RemovePdfAnnotations = this.AppSettings.ImageStamper.RemovePdfAnnotations;
            CreateBackup = this.AppSettings.ImageStamper.CreateBackupBeforeStamping;
            // Started without awaiting; any fault is logged under the background operation aspect.
            RefreshPreview().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }

        /// <summary>
        /// Saves the named templates, leaving out Custom, then detaches the drag and drop handlers
        /// and clears the media provider cache.
        /// </summary>
        protected override void OnViewDisappeared()
        {
            var items = Templates.Where(x => x != CustomTemplate).ToReadOnly();
            this.AppSettings.ImageStamper.ExhibitStickerTemplates.SetItems(items);

            base.OnViewDisappeared();
            StamperPreviewModel.DragDropListener.Dropped -= DragDropListener_Dropped;
            StamperPreviewModel.DragDropListener.DragOver -= DragDropListener_DragOver;
            StamperPreviewModel.CanvasContext.MediaProvider.ClearCache();
        }

        /// <summary>
        /// Copies the newly selected template into the preview placement's settings, replacing its
        /// fields and style. It then pulls those values into the bindable properties, resizes the
        /// preview sticker and the thumbnail, and refreshes the preview.
        /// </summary>
        protected void OnSelectedTemplateChanged()
        {
            var template = SelectedTemplate?.Value;
            if (template == null) {
                return;
            }

            // update thumbnail to match
            SetStickerSize(StickerThumbnail, template.Size, 1);

            // update placement to match, refresh preview
            var preview = PreviewPlacement;
            if (preview != null)
            {
                template.CopyTo(preview.Settings, deepCopy: true);
                UpdateOptions(preview);

                var scale = template.Scale.LargestDimension;
                SetStickerSize(preview.Sticker, template.Size, scale);
                UpdateStickerText(preview.Sticker, preview.Settings, scale, preview.Document);
            }

            RefreshPreview().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }

        /// <summary>
        /// Numbers the rows from 1 in list order, then writes their items into every placement when
        /// fields apply to all, or else into the preview placement only, and refreshes.
        /// </summary>
        public void OnFieldsChanged()
        {
            // renumber fields
            var n = 1;
            foreach (var f in Fields) {
                f.LabelNumber = n++;
            }

            // propogate fields to placements, refresh preview
            var fields = Fields.ToItems();
            if (AreFieldsApplyToAll)
            {
                foreach (var p in Placements) {
                    p.Settings.Fields.SetItems(fields.AsReadOnlyArray());
                }
            }
            else
            {
                var preview = PreviewPlacement;
                if (preview != null) {
                    preview.Settings.Fields.SetItems(fields.AsReadOnlyArray());
                }
            }

            RefreshPreview().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }

        /// <summary>
        /// Pushes a placement's settings into the bindable properties. The scale is passed with the
        /// placement's own sticker as the exception, so that sticker is not resized a second time
        /// by the ratio.
        /// </summary>
        protected void UpdateOptions(ExhibitStickerPlacement placement)
        {
            StrokeThickness = placement.Settings.StrokeThickness;
            CornerRadius = placement.Settings.RoundedCornerRadius.LargestDimension;
            SelectedColor = placement.Settings.FillColor;
            SetScaleFactorInternal((float)placement.Settings.Scale.LargestDimension, placement.Sticker);
            SetFields(placement.Settings.Fields);
        }

        /// <summary>
        /// Sorts named templates by name ignoring case and appends Custom. For example, "beta",
        /// "Custom" and "Alpha" become "Alpha", "beta", "Custom".
        /// </summary>
        private void SortTemplates()
        {
            var options = Templates.Where(x => x != CustomTemplate).OrderBy(i => i?.Name, StringComparer.OrdinalIgnoreCase).Append(CustomTemplate).ToReadOnly();
            Templates.SetItems(options);
        }

        /// <summary>
        /// Every drag over the preview is accepted as a copy with the "Place Sticker" message.
        /// </summary>
        private void DragDropListener_DragOver(object sender, DragDropEventArgs e)
        {
            e.DragDrop.Message = "Place Sticker";
            e.DragDrop.Operation = DragDropOperation.Copy;
            e.IsHandled = true;
        }

        /// <summary>
        /// Handles a dropped sticker. The drop point is turned into the nearest of nine page
        /// anchors plus an offset, and the preview sticker is moved there and its settings updated.
        /// Unplaced placements take the preview's settings, and the other stickers are resized and
        /// marked as unpositioned so each is placed from its settings when shown.
        /// </summary>
        private void DragDropListener_Dropped(object sender, DragDropEventArgs e)
        {
            // Only drops carrying an IExhibitStickerViewModel are handled; other drops are
            // ignored.
            if (e.DragDrop.Dragging.OfType<IExhibitStickerViewModel>().FirstOrDefault() == null) {
                return;
            }

            var preview = PreviewPlacement;
            if (preview == null) {
                return;
            }

            // The drop point is shifted up and left by 4 screen units before it is mapped to page
            // coordinates.
            var screenPoint = e.DragDrop.Point.Translate(-2 * 2, -2 * 2);
            var d = StamperPreviewModel.Content.DescendantMediaDrawings.FirstOrDefault();
            if (d == null) {
                return;
            }

            var pageFrame = d.Shape.Bounds;
            var scr = d.Transforms.ToScreen(StamperPreviewModel);
            // The drop point and the drag thumbnail size are both taken from screen units back to
            // page units through the inverse transform.
            var position = scr.Inverse.Transform(screenPoint);
            var szSticker = scr.Inverse.Transform(this.StickerDragThumbnailSize);

            GetPlacementPosition(position, d.Shape.Bounds, out var offset, out var anchorPoint);
            // Half the sticker size times the UI scale is subtracted from the offset and the
            // position. For example, a 100x40 sticker at UI scale 1 shifts both by (50, 20).
            var u = szSticker.ToVector() * Globals.UIScale / 2;
            offset -= u;
            position -= u;

            preview.Sticker.SetPosition(offset, anchorPoint, pageFrame);

            // update sticker settings to match work area sticker
            preview.Settings.Offset = offset;
            preview.Settings.ReferencePoint = anchorPoint;

            // update other placement stickers
            SetStickerBounds(preview.Sticker, new Extent(position.X, position.Y, szSticker.Width, szSticker.Height));
            // Placements without an anchor get the preview's offset, anchor and full settings.
            // Every other sticker gets the new size with position (-1, -1), which HasValidPosition
            // rejects, so EnsureStickerPosition places it from its settings when it is shown.
            foreach (var p in Placements.Where(i => i != preview))
            {
                if (p.Settings.ReferencePoint == AnchorPoint.None)
                {
                    p.Settings.Offset = offset;
                    p.Settings.ReferencePoint = anchorPoint;
                    preview.Settings.CopyTo(p.Settings, deepCopy: true);
                }

                var ext = new Extent(-1, -1, szSticker.Width, szSticker.Height);
                SetStickerBounds(p.Sticker, ext);
            }

            RefreshPreview().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }

        /// <summary>
        /// Picks the nearest of nine anchor points: corners, edge midpoints and center. The offset
        /// starts at a vector of float.MaxValue so the first candidate always wins, and the strict
        /// less-than keeps the earlier candidate on ties. For example, a page from (0,0) to
        /// (600,800) with a drop at (100,700) is nearest BotLeft at (0,800), giving offset
        /// (100,-100).
        /// </summary>
        private static void GetPlacementPosition(Point position, Extent pageBounds, out Vector offset, out AnchorPoint anchorPoint)
        {
            var placementPoints = new List<Tuple<Point, AnchorPoint>>
            {
                Tuple.Create(new Point(pageBounds.Left, pageBounds.Top), AnchorPoint.TopLeft),
                Tuple.Create(new Point(pageBounds.Center.X, pageBounds.Top), AnchorPoint.TopCenter),
                Tuple.Create(new Point(pageBounds.Right, pageBounds.Top), AnchorPoint.TopRight),
                Tuple.Create(new Point(pageBounds.Left, pageBounds.Center.Y), AnchorPoint.MidLeft),
                Tuple.Create(new Point(pageBounds.Center.X, pageBounds.Center.Y), AnchorPoint.MidCenter),
                Tuple.Create(new Point(pageBounds.Right, pageBounds.Center.Y), AnchorPoint.MidRight),
                Tuple.Create(new Point(pageBounds.Left, pageBounds.Bottom), AnchorPoint.BotLeft),
                Tuple.Create(new Point(pageBounds.Center.X, pageBounds.Bottom), AnchorPoint.BotCenter),
                Tuple.Create(new Point(pageBounds.Right, pageBounds.Bottom), AnchorPoint.BotRight)
            };
            anchorPoint = AnchorPoint.TopLeft;
            offset = new Vector(float.MaxValue);
            foreach (var pair in placementPoints)
            {
                var d = position - pair.Item1;
                if (d.Length < offset.Length)
                {
                    offset = d;
                    anchorPoint = pair.Item2;
                }
            }
        }

        /// <summary>
        /// Wraps the given items directly rather than clones, numbering the rows from 1.
        /// </summary>
        private void SetFields(IReadOnlyList<ExhibitLabelField> fields)
        {
            Fields.SetItems(
                fields.Select((f, i) =>
                {
                    return new ExhibitLabelFieldViewModel(f, this)
                    {
                        LabelNumber = i + 1
                    };
                }).ToReadOnly()
            );
        }

        /// <summary>
        /// Copies the settings onto the sticker with notifications suspended. The corner radius and
        /// stroke thickness are then scaled: radius 4 and stroke 1 at scale 2 become 8 and 2.
        /// Without a style, neither these nor the label positions are updated.
        /// </summary>
        private void SetStickerSettings(ExhibitSticker sticker, ExhibitStickerSettings settings, float scale)
        {
            using (sticker.BeginNotifySuspensionScope(true))
            {
                settings.CopyTo(sticker, deepCopy: true);

                var style = sticker.Style;
                if (style != null)
                {
                    var rect = sticker.Shape as Rectangle;
                    if (rect != null) {
                        rect.CornerRadius = settings.RoundedCornerRadius * scale;
                    }

                    var stroke = style.Stroke;
                    if (stroke != null) {
                        stroke.Thickness = settings.StrokeThickness * scale;
                    }

                    sticker.UpdateLabelPositions(StamperPreviewModel.CanvasContext.MediaProvider);
                }
            }
        }

        /// <summary>
        /// Clamps the value to 0.1 to 4 and resizes the preview sticker by the ratio of the new
        /// value to the old. For example, going from 1 to 2 doubles its width and height. A NaN or
        /// infinite ratio, or an unchanged value, returns early. The value is written into Custom
        /// when it is selected, spread by OnScaleChanged, and ScaleFactor is raised last.
        /// </summary>
        private void SetScaleFactorInternal(float value, ExhibitSticker except = null)
        {
            value = value.Constrain(0.1f, 4);
            var scale = value / _scaleFactor;
            if (scale.IsNanOrInfinity()) {
                return;
            }

            // The out overload raises nothing, because this method does all the follow-up itself and
            // raises ScaleFactor at the end.
            if (!Notifier.SetProperty(ref _scaleFactor, value, out var _, useEqualsComparison: false, nameof(SetScaleFactorInternal))) {
                return;
            }

            if (TryGetSelectedCustomTemplate(out var castValue)) {
                castValue.Scale = new Vector(value);
            }

            var preview = PreviewPlacement;
            // The sticker passed as the exception was already resized by the user or the caller,
            // so it is skipped here.
            if (preview != null && preview.Sticker != except)
            {
                preview.Settings.Scale = new Vector(value);
                SetStickerSize(preview.Sticker, preview.Sticker.Shape.Size, scale);
                SetStickerSettings(preview.Sticker, preview.Settings, value);
            }

            OnScaleChanged(except);
            RefreshPreviewThrottled();
            OnPropertyChanged(nameof(ScaleFactor));
        }

        /// <summary>
        /// Keeps the sticker's top-left corner and sets its size to size times scale. For example,
        /// 100x50 at scale 1.5 becomes 150x75.
        /// </summary>
        private static void SetStickerSize(ExhibitSticker sticker, Size size, float scale)
        {
            if (size.LargestDimension > 792) {
                return; // ignore size larger than 792 (8.5x11 inch page)
            }

            var ext = new Extent(sticker.Shape.Bounds.X, sticker.Shape.Bounds.Y, size.Width * scale, size.Height * scale);
            SetStickerBounds(sticker, ext);
        }

        /// <summary>
        /// Only rectangle shapes are resized; any other shape type is left unchanged.
        /// </summary>
        private static void SetStickerBounds(ExhibitSticker sticker, Extent extent)
        {
            (sticker.Shape as Rectangle)?.SetPoints(extent.ToPoints());
        }

        /// <summary>
        /// A negative X or Y marks a sticker that has not been positioned yet, as Dropped leaves
        /// the other placements.
        /// </summary>
        private static bool HasValidPosition(ExhibitSticker s)
        {
            return s.Shape.Bounds.X >= 0 && s.Shape.Bounds.Y >= 0;
        }

        /// <summary>
        /// Already positioned stickers keep their place; only unpositioned ones are moved from the
        /// settings' offset and reference point.
        /// </summary>
        private static void EnsureStickerPosition(ExhibitSticker s, ExhibitStickerSettings settings, Extent parentBounds)
        {
            if (HasValidPosition(s)) {
                return;
            }

            s.SetPosition(settings.Offset, settings.ReferencePoint, parentBounds);
        }

        #region "Bindable Properties"

        /// <summary>
        /// The SelectedColor setter has already updated the preview, so only the other placements
        /// are changed here, and only while the flag is set. Turning the flag on calls this method,
        /// spreading the current color at once.
        /// </summary>
        public void OnSelectedColorChanged()
        {
            var preview = PreviewPlacement;
            if (preview == null) {
                return;
            }

            if (IsSelectedColorApplyToAll)
            {
                foreach (var p in Placements.Where(i => i != preview))
                {
                    p.Settings.FillColor = SelectedColor;
                    SetStickerSettings(p.Sticker, p.Settings, (float)p.Settings.Scale.LargestDimension);
                }
            }
        }

        /// <summary>
        /// Same pattern as OnSelectedColorChanged, applied to the stroke thickness of the
        /// non-preview placements.
        /// </summary>
        public void OnStrokeThicknessChanged()
        {
            var preview = PreviewPlacement;
            if (preview == null) {
                return;
            }

            if (IsStrokeThicknessApplyToAll)
            {
                foreach (var p in Placements.Where(i => i != preview))
                {
                    p.Settings.StrokeThickness = StrokeThickness;
                    SetStickerSettings(p.Sticker, p.Settings, (float)p.Settings.Scale.LargestDimension);
                }
            }
        }

        /// <summary>
        /// The single CornerRadius value becomes a uniform Size before it is copied into the other
        /// placements.
        /// </summary>
        public void OnCornerRadiusChanged()
        {
            var preview = PreviewPlacement;
            if (preview == null) {
                return;
            }

            var scr = new Size(CornerRadius);
            if (IsCornerRadiusApplyToAll)
            {
                foreach (var p in Placements.Where(i => i != preview))
                {
                    p.Settings.RoundedCornerRadius = scr;
                    SetStickerSettings(p.Sticker, p.Settings, (float)p.Settings.Scale.LargestDimension);
                }
            }
        }

        /// <summary>
        /// Rescales each non-preview sticker by the ratio of the new scale to its own stored scale;
        /// for example, a stored 2 and a new 1 halve its size. The sticker passed as the exception
        /// keeps its size.
        /// </summary>
        public void OnScaleChanged(ExhibitSticker except = null)
        {
            var preview = PreviewPlacement;
            if (preview == null) {
                return;
            }

            var newScale = ScaleFactor;
            if (IsScaleApplyToAll)
            {
                foreach (var p in Placements.Where(i => i != preview))
                {
                    if (p.Sticker != except)
                    {
                        Vector scale = p.Settings.Scale;
                        var sz = newScale / scale.LargestDimension;
                        p.Settings.Scale = new Vector(newScale);
                        SetStickerSize(p.Sticker, p.Sticker.Shape.Size, sz);
                    }
                }
            }
        }

        /// <summary>
        /// Turning apply-to-all on gives every placement the preview's field list; turning it off
        /// gives each placement deep clones, so later edits reach only the preview. In both cases
        /// the rows are rebuilt from the preview's fields.
        /// </summary>
        public void OnAreFieldsApplyToAllChanged()
        {
            var preview = PreviewPlacement;
            if (preview == null) {
                return;
            }

            if (AreFieldsApplyToAll)
            {
                foreach (var p in Placements) {
                    p.Settings.Fields.SetItems(preview.Settings.Fields.ReadOnly);
                }
            }
            else
            {
                foreach (var p in Placements) {
                    p.Settings.Fields.SetItems(preview.Settings.Fields.ReadOnly.SelectClonesToReadOnly(deepCopy: true));
                }
            }

            SetFields(preview.Settings.Fields);
        }

        /// <summary>
        /// Throws through Guard when no placement holds the document; the index is the placement's
        /// position in Placements.
        /// </summary>
        private ExhibitStickerPlacement GetPlacement(Document doc, out int index)
        {
            var p = Placements.FirstOrDefault(i => i.Document == doc);
            Guard.IsNotNull(p, nameof(p));
            index = Placements.IndexOf(p);
            return p;
        }

        /// <summary>
        /// Gets the current ref. to the <see cref="CustomTemplate"/> value, if it's the currently selected template.
        /// </summary>
        private bool TryGetSelectedCustomTemplate(out ExhibitStickerSettings customTemplateSettings)
        {
            // Compares against SelectedTemplate so the live settings object is returned only while
            // Custom is selected; writes through it change Custom itself.
            var options = this.CustomTemplate;
            var selected = this.SelectedTemplate;
            if (options == null || options != selected)
            {
                customTemplateSettings = null;
                return false;
            }

            customTemplateSettings = options.Value;
            return true;
        }

        /// <summary>
        /// Handles a resize of the preview sticker made on the canvas by deriving the scale from
        /// its height, clamped to 0.1 to 4. For example, a stored height of 50 and a shape height
        /// of 100 give 2, and a shape height of 300 gives 4. The corner and stroke are rescaled
        /// directly, then SetScaleFactorInternal runs with this sticker as the exception so it is
        /// not resized again.
        /// </summary>
        private void Sticker_ShapeChanged(object sender, EventArgs e)
        {
            var preview = PreviewPlacement;
            if (preview == null) {
                return;
            }

            // Events that report the bounds already handled are ignored, which stops the resizing
            // below from handling the same change twice.
            if (preview.Sticker.Shape.Bounds.IsEquivalent(_lastShapeBounds)) {
                return;
            }

            _lastShapeBounds = preview.Sticker.Shape.Bounds;
            float szOriginalHeight = preview.Settings.Size.Height;
            float scaleFactorOnHeight = (preview.Sticker.Shape.Height / szOriginalHeight).Constrain(0.1f, 4);

            preview.Settings.Scale = new Vector(scaleFactorOnHeight);
            using (preview.Sticker.BeginNotifySuspensionScope(true))
            {
                var style = preview.Sticker.Style;
                if (style != null)
                {
                    var rect = preview.Sticker.Shape as Rectangle;
                    if (rect != null) {
                        rect.CornerRadius = preview.Settings.RoundedCornerRadius * scaleFactorOnHeight;
                    }

                    var stroke = style.Stroke;
                    if (stroke != null) {
                        stroke.Thickness = preview.Settings.StrokeThickness * scaleFactorOnHeight;
                    }
                }
            }

            SetScaleFactorInternal(scaleFactorOnHeight, preview.Sticker);
        }

        /// <summary>
        /// The callback runs only when the value actually changes, while CanTemplateBeModified and
        /// SelectedTemplate are raised on every call so that bound views re-read them.
        /// </summary>
        private void SetSelectedTemplateInternal(Option<ExhibitStickerSettings> value, bool invokeCallback)
        {
            if (Notifier.SetProperty(ref _selectedTemplate, value, out var _, true, nameof(SetSelectedTemplateInternal)))
            {
                if (invokeCallback) {
                    OnSelectedTemplateChanged();
                }
            }

            OnPropertyChanged(nameof(CanTemplateBeModified));
            OnPropertyChanged(nameof(SelectedTemplate));
        }

        /// <summary>
        /// False while Custom is selected and true for any named template.
        /// </summary>
        public bool CanTemplateBeModified => !TryGetSelectedCustomTemplate(out var x);

        public string CaseName => CaseContext.CaseName;

        public Size StickerThumbnailSize
        {
            get => _stickerThumbnailSize;
            set => Notifier.SetProperty(ref _stickerThumbnailSize, value);
        }

        public Size StickerDragThumbnailSize
        {
            get => _stickerDragThumbnailSize;
            set => Notifier.SetProperty(ref _stickerDragThumbnailSize, value);
        }

        public Option<ExhibitStickerSettings> SelectedTemplate
        {
            get => _selectedTemplate;
            set => SetSelectedTemplateInternal(value, true);
        }

        public Option<ExhibitStickerSettings> CustomTemplate { get; }

        public ExhibitStickerSettings CustomTemplateSettings => CustomTemplate.Value;

        public ExhibitStickerPlacement PreviewPlacement
        {
            get => _previewPlacement;
            set => Notifier.SetProperty(ref _previewPlacement, value);
        }

        /// <summary>
        /// Clamps to 1 to PreviewPageCount. For example, with 3 pages, setting 5 stores 3, and an
        /// unchanged value stops before the refresh.
        /// </summary>
        public int PreviewPageNumber
        {
            get => _previewPageNumber;
            set
            {
                value = value.Constrain(1, PreviewPageCount);
                if (!Notifier.SetProperty(ref _previewPageNumber, value, out var _)) {
                    return;
                }

                RefreshPreviewThrottled();
                OnPropertyChanged(nameof(HasPreviousPreviewPage));
                OnPropertyChanged(nameof(HasNextPreviewPage));
                OnPropertyChanged(nameof(PreviewPageNumber));
            }
        }

        /// <summary>
        /// A new count also changes whether the previous and next buttons apply, so both are raised
        /// along with HasPages.
        /// </summary>
        public int PreviewPageCount
        {
            get => _previewPageCount;
            set
            {
                if (!Notifier.SetProperty(ref _previewPageCount, value, out var _)) {
                    return;
                }

                OnPropertyChanged(nameof(HasPreviousPreviewPage));
                OnPropertyChanged(nameof(HasNextPreviewPage));
                OnPropertyChanged(nameof(HasPages));
                OnPropertyChanged(nameof(PreviewPageCount));
            }
        }

        public bool HasPreviousPreviewPage => PreviewPageNumber > 1;

        public bool HasNextPreviewPage => PreviewPageNumber < PreviewPageCount;

        public bool HasPages => PreviewPageCount > 0;

        public bool IsPreviewLoaded
        {
            get => _isPreviewLoaded;
            set => Notifier.SetProperty(ref _isPreviewLoaded, value);
        }

        public bool IsPreviewInitialized
        {
            get => _isPreviewInitialized;
            set => Notifier.SetProperty(ref _isPreviewInitialized, value);
        }

        public bool CreateBackup
        {
            get => _createBackup;
            set => Notifier.SetProperty(ref _createBackup, value);
        }

        /// <summary>
        /// Every assignment goes through SetScaleFactorInternal, which clamps the value and resizes
        /// the preview sticker.
        /// </summary>
        public float ScaleFactor
        {
            get => _scaleFactor;
            set => SetScaleFactorInternal(value);
        }

        public Color SelectedColor
        {
            get => _selectedColor;
            set
            {
                // The out overload raises nothing, because the setter does all the follow-up itself and
                // raises SelectedColor last.
                if (!Notifier.SetProperty(ref _selectedColor, value, out var _, useEqualsComparison: false, nameof(SelectedColor))) {
                    return;
                }

                // Custom is updated only while it is selected, so named templates are never
                // changed by editing the options.
                if (TryGetSelectedCustomTemplate(out var castValue)) {
                    castValue.FillColor = value;
                }

                var preview = PreviewPlacement;
                if (preview != null)
                {
                    // The preview sticker is drawn at the current scale factor and the thumbnail
                    // at scale 1.
                    preview.Settings.FillColor = value;
                    SetStickerSettings(preview.Sticker, preview.Settings, ScaleFactor);
                    SetStickerSettings(StickerThumbnail, preview.Settings, 1);
                }

                OnSelectedColorChanged();
                RefreshPreviewThrottled();
                OnPropertyChanged(nameof(SelectedColor));
            }
        }

        public float StrokeThickness
        {
            get => _strokeThickness;
            set
            {
                // Same pattern as SelectedColor: Custom when selected, then the preview sticker
                // and thumbnail, then the other placements when the flag is set.
                if (!Notifier.SetProperty(ref _strokeThickness, value, out var _, useEqualsComparison: false, nameof(StrokeThickness))) {
                    return;
                }

                if (TryGetSelectedCustomTemplate(out var castValue)) {
                    castValue.StrokeThickness = value;
                }

                var preview = PreviewPlacement;
                if (preview != null)
                {
                    preview.Settings.StrokeThickness = value;
                    SetStickerSettings(preview.Sticker, preview.Settings, ScaleFactor);
                    SetStickerSettings(StickerThumbnail, preview.Settings, 1);
                }

                OnStrokeThicknessChanged();
                RefreshThumbnailThrottled();
                RefreshPreviewThrottled();
                OnPropertyChanged(nameof(StrokeThickness));
            }
        }

        public float CornerRadius
        {
            get => _cornerRadius;
            set
            {
                if (!Notifier.SetProperty(ref _cornerRadius, value, out var _, useEqualsComparison: false, nameof(CornerRadius))) {
                    return;
                }

                // One value fills both dimensions of the corner radius Size.
                var scr = new Size(value);
                if (TryGetSelectedCustomTemplate(out var castValue)) {
                    castValue.RoundedCornerRadius = scr;
                }

                var preview = PreviewPlacement;
                if (preview != null)
                {
                    preview.Settings.RoundedCornerRadius = scr;
                    SetStickerSettings(preview.Sticker, preview.Settings, ScaleFactor);
                    SetStickerSettings(StickerThumbnail, preview.Settings, 1);
                }

                OnCornerRadiusChanged();
                RefreshThumbnailThrottled();
                RefreshPreviewThrottled();
                OnPropertyChanged(nameof(CornerRadius));
            }
        }

        /// <summary>
        /// Changing it re-splits or re-shares the placements' field lists through
        /// OnAreFieldsApplyToAllChanged.
        /// </summary>
        public bool AreFieldsApplyToAll
        {
            get => _areFieldsApplyToAll;
            set
            {
                if (!Notifier.SetProperty(ref _areFieldsApplyToAll, value, out var _)) {
                    return;
                }

                OnAreFieldsApplyToAllChanged();
                OnPropertyChanged(nameof(AreFieldsApplyToAll));
            }
        }

        /// <summary>
        /// Turning the flag on spreads the current corner radius to the other placements at once.
        /// </summary>
        public bool IsCornerRadiusApplyToAll
        {
            get => _isCornerRadiusApplyToAll;
            set
            {
                if (!Notifier.SetProperty(ref _isCornerRadiusApplyToAll, value, out var _)) {
                    return;
                }

                OnCornerRadiusChanged();
                OnPropertyChanged(nameof(IsCornerRadiusApplyToAll));
            }
        }

        public bool IsStrokeThicknessApplyToAll
        {
            get => _isStrokeThicknessApplyToAll;
            set
            {
                if (!Notifier.SetProperty(ref _isStrokeThicknessApplyToAll, value, out var _)) {
                    return;
                }

                OnStrokeThicknessChanged();
                OnPropertyChanged(nameof(IsStrokeThicknessApplyToAll));
            }
        }

        /// <summary>
        /// OnScaleChanged is called with no exception, so every non-preview sticker is rescaled to
        /// the current factor.
        /// </summary>
        public bool IsScaleApplyToAll
        {
            get => _isScaleApplyToAll;
            set
            {
                if (!Notifier.SetProperty(ref _isScaleApplyToAll, value, out var _)) {
                    return;
                }

                OnScaleChanged();
                OnPropertyChanged(nameof(IsScaleApplyToAll));
            }
        }

        public bool IsSelectedColorApplyToAll
        {
            get => _isSelectedColorApplyToAll;
            set
            {
                if (!Notifier.SetProperty(ref _isSelectedColorApplyToAll, value, out var _)) {
                    return;
                }

                OnSelectedColorChanged();
                OnPropertyChanged(nameof(IsSelectedColorApplyToAll));
            }
        }

        /// <summary>
        /// True only when a row is selected and it is not the first.
        /// </summary>
        public bool CanMoveSelectedUp
        {
            get
            {
                var sv = SelectedField;
                if (sv == null) {
                    return false;
                }

                if (Fields.IndexOf(sv) > 0) {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// True only when a row is selected and it is not the last.
        /// </summary>
        public bool CanMoveSelectedDown
        {
            get
            {
                var sv = SelectedField;
                if (sv == null) {
                    return false;
                }

                var index = Fields.IndexOf(sv);
                var max = Fields.Count - 1;
                if (index < max) {
                    return true;
                }

                return false;
            }
        }

        public bool CanDeleteAllStickers
        {
            get => _canDeleteAllStickers;
            set
            {
                if (!Notifier.SetProperty(ref _canDeleteAllStickers, value, out var _)) {
                    return;
                }

                OnPropertyChanged(nameof(CanDeleteAllStickers));
            }
        }

        /// <summary>
        /// Only the presence of a selection is checked.
        /// </summary>
        public bool CanRemoveSelected => SelectedField != null;

        /// <summary>
        /// A new selection changes which move and remove commands apply, so all three are raised.
        /// </summary>
        public ExhibitLabelFieldViewModel SelectedField
        {
            get => _selectedField;
            set
            {
                if (Notifier.SetProperty(ref _selectedField, value))
                {
                    OnPropertyChanged(nameof(CanMoveSelectedUp));
                    OnPropertyChanged(nameof(CanMoveSelectedDown));
                    OnPropertyChanged(nameof(CanRemoveSelected));
                }
            }
        }

        public IImageStamperPreviewViewModel StamperPreviewModel { get; }

        /// <summary>
        /// Handles suppressions for PDF annotations when previewing.
        /// </summary>
        public bool RemovePdfAnnotations
        {
            get => _removePdfAnnotations;
            set
            {
                if (!Notifier.SetProperty(ref _removePdfAnnotations, value, out var _)) {
                    return;
                }

                // when changing this property, cause the preview item to be reloaded, to update any watermark suppressions
                PreviewPlacement = null;
                RefreshPreview().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
                OnPropertyChanged(nameof(RemovePdfAnnotations));
            }
        }

        #endregion
    }
}
