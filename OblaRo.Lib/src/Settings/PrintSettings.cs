/*
 * Keeps the options for a print job and tells listeners when an option that affects the print
 * preview changes. Preview-affecting setters use a SetProperty overload that reports whether to go
 * on; on a change they raise PreviewSettingChanged and then a property-changed notification, while
 * the other setters only call the plain SetProperty. SetDefaults loads the built-in templates and
 * derives Fields and SelectedFontSize from values already set, so its assignment order matters.
 * CopyTo hands the destination cloned template and field lists rather than sharing them.
 */
using System;
using MvvmCross;
using MvvmCross.ViewModels;
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Spatial;

namespace OblaRo.Settings
{
    public class PrintSettings : Settings<PrintSettings>
    {
        /// <summary>
        /// The initializers give a new instance its starting values. SetDefaults resets only a few
        /// fields, so most of them, such as Printer, CopyCount, IsCollated and the four font sizes,
        /// keep whatever they hold when it runs.
        /// </summary>
        private PrintTemplate     _template = PrintTemplate.Default;
        private string            _printer = string.Empty;
        private Size              _paperSizeInches = new Size(8.5f, 11f);
        private bool              _autoRotate;
        private int               _copyCount = 1;
        private bool              _isDoubleSided;
        private bool              _isCollated = true;
        private bool              _isFirstPageOnly;
        private bool              _includeSlipSheets;
        private bool              _includeNestedAnnotations;
        private bool              _includeOnlyAnnotations;
        private bool              _includeSubnotebooks = true;
        private float             _fontSizeLarge = 44;
        private float             _fontSizeMedium = 32;
        private float             _fontSizeSmall = 22;
        private float             _fontSizeTiny = 12;
        /// <summary>
        /// Stays 0 until SetDefaults copies FontSizeSmall into it. It holds a size value rather
        /// than a reference to one of the four named sizes, so later changes to FontSizeSmall do
        /// not carry over.
        /// </summary>
        private float             _selectedFontSize;
        private int               _maxIncludedBarcodeSegments = 4;
        /// <summary>
        /// Holds the default Thickness until SetDefaults assigns new Thickness(48).
        /// </summary>
        private Thickness         _margins;
        private bool              _newJobPerDocument;
        private bool              _newJobPerNotebook;

        /// <summary>
        /// Both lists are get-only and created once, so anything bound to a list instance stays
        /// attached. SetDefaults and CopyTo replace their contents through SetItems rather than
        /// swapping the list.
        /// </summary>
        public ObservableList<PrintTemplate> Templates { get; } = new();
        public ObservableList<LabelField> Fields { get; } = new();

        /// <summary>
        /// Raised only by the ten setters that use the four-argument SetProperty overload, and only
        /// when that call reports a change. Setting a property to the value it already holds raises
        /// nothing.
        /// </summary>
        public event EventHandler PreviewSettingChanged;

        // PROPERTIES
        public PrintTemplate Template
        {
            get => _template;
            // Template uses the plain setter, so changing it does not raise PreviewSettingChanged
            // and does not refresh Fields. Only SetDefaults derives Fields from Template.
            set => Notifier.SetProperty(ref _template, value);
        }

        public string Printer
        {
            get => _printer;
            set => Notifier.SetProperty(ref _printer, value);
        }

        public Size PaperSizeInches
        {
            get => _paperSizeInches;
            set
            {
                // On false this returns before raising anything. On true it raises
                // PreviewSettingChanged first and only then OnPropertyChanged, so preview
                // listeners run before property-changed subscribers; the other nine preview
                // setters follow this same sequence.
                if (!Notifier.SetProperty(ref _paperSizeInches, value, out _, true)) { return; }

                Notifier.RaiseEvent(PreviewSettingChanged, false);
                OnPropertyChanged(nameof(PaperSizeInches));
            }
        }

        public bool AutoRotate
        {
            get => _autoRotate;
            set
            {
                if (!Notifier.SetProperty(ref _autoRotate, value, out _, true)) { return; }

                Notifier.RaiseEvent(PreviewSettingChanged, false);
                OnPropertyChanged(nameof(AutoRotate));
            }
        }

        public int CopyCount
        {
            get => _copyCount;
            // There is no range check, so zero or negative counts are stored as given.
            set => Notifier.SetProperty(ref _copyCount, value);
        }

        public bool IsDoubleSided
        {
            get => _isDoubleSided;
            set => Notifier.SetProperty(ref _isDoubleSided, value);
        }

        public bool IsCollated
        {
            get => _isCollated;
            set => Notifier.SetProperty(ref _isCollated, value);
        }

        public bool IsFirstPageOnly
        {
            get => _isFirstPageOnly;
            set
            {
                if (!Notifier.SetProperty(ref _isFirstPageOnly, value, out _, true)) { return; }

                Notifier.RaiseEvent(PreviewSettingChanged, false);
                OnPropertyChanged(nameof(IsFirstPageOnly));
            }
        }

        public bool IncludeSlipSheets
        {
            get => _includeSlipSheets;
            set
            {
                if (!Notifier.SetProperty(ref _includeSlipSheets, value, out _, true)) { return; }

                Notifier.RaiseEvent(PreviewSettingChanged, false);
                OnPropertyChanged(nameof(IncludeSlipSheets));
            }
        }

        public bool IncludeSubnotebooks
        {
            get => _includeSubnotebooks;
            set
            {
                if (!Notifier.SetProperty(ref _includeSubnotebooks, value, out _, true)) { return; }

                Notifier.RaiseEvent(PreviewSettingChanged, false);
                OnPropertyChanged(nameof(IncludeSubnotebooks));
            }
        }

        public bool IncludeNestedAnnotations
        {
            get => _includeNestedAnnotations;
            set
            {
                if (!Notifier.SetProperty(ref _includeNestedAnnotations, value, out _, true)) { return; }

                Notifier.RaiseEvent(PreviewSettingChanged, false);
                OnPropertyChanged(nameof(IncludeNestedAnnotations));
            }
        }

        public bool IncludeOnlyAnnotations
        {
            get => _includeOnlyAnnotations;
            set
            {
                if (!Notifier.SetProperty(ref _includeOnlyAnnotations, value, out _, true)) { return; }

                Notifier.RaiseEvent(PreviewSettingChanged, false);
                OnPropertyChanged(nameof(IncludeOnlyAnnotations));
            }
        }

        public float FontSizeLarge
        {
            get => _fontSizeLarge;
            set => Notifier.SetProperty(ref _fontSizeLarge, value);
        }

        public float FontSizeMedium
        {
            get => _fontSizeMedium;
            set => Notifier.SetProperty(ref _fontSizeMedium, value);
        }

        public float FontSizeSmall
        {
            get => _fontSizeSmall;
            set => Notifier.SetProperty(ref _fontSizeSmall, value);
        }

        public float FontSizeTiny
        {
            get => _fontSizeTiny;
            set => Notifier.SetProperty(ref _fontSizeTiny, value);
        }

        public float SelectedFontSize
        {
            get => _selectedFontSize;
            set => Notifier.SetProperty(ref _selectedFontSize, value);
        }

        public int MaxIncludedBarcodeSegments
        {
            get => _maxIncludedBarcodeSegments;
            set
            {
                if (!Notifier.SetProperty(ref _maxIncludedBarcodeSegments, value, out _, true)) { return; }

                // The event fires only on a change: setting the limit from 4 to 4 raises nothing,
                // while setting it from 4 to 6 raises the event once and then the property change.
                Notifier.RaiseEvent(PreviewSettingChanged, false);
                OnPropertyChanged(nameof(MaxIncludedBarcodeSegments));
            }
        }

        public bool NewJobPerDocument
        {
            get => _newJobPerDocument;
            set
            {
                if (!Notifier.SetProperty(ref _newJobPerDocument, value, out _, true)) { return; }

                Notifier.RaiseEvent(PreviewSettingChanged, false);
                OnPropertyChanged(nameof(NewJobPerDocument));
            }
        }

        public bool NewJobPerNotebook
        {
            get => _newJobPerNotebook;
            set
            {
                if (!Notifier.SetProperty(ref _newJobPerNotebook, value, out _, true)) { return; }

                Notifier.RaiseEvent(PreviewSettingChanged, false);
                OnPropertyChanged(nameof(NewJobPerNotebook));
            }
        }

        public Thickness Margins
        {
            get => _margins;
            // Margins, like the font sizes, copy count, duplex, collation and printer, does not
            // raise PreviewSettingChanged when it changes.
            set => Notifier.SetProperty(ref _margins, value);
        }

        // METHODS
        public override void SetDefaults()
        {
            // Resets only the members assigned below; every other setting keeps its current value.
            Margins = new Thickness(48);
            // The template list is refilled before Template is chosen, and Template must be set
            // before Fields because Fields is built from Template.Fields. Swapping these lines
            // would take the fields from the previous template.
            Templates.SetItems(PrintTemplate.Defaults);
            Template = PrintTemplate.Default;
            // Fields is filled with clones of the default template's fields, made with deepCopy
            // false. Adding or removing entries in Fields does not change Template.Fields, because
            // they are separate lists.
            Fields.SetItems(Template.Fields.SelectClonesToReadOnly(false));
            // This reads the current value of FontSizeSmall, which is 22 on a new instance,
            // because SetDefaults does not reset the font sizes.
            SelectedFontSize = FontSizeSmall;
            // These three go through their preview setters, so any of them that was true raises
            // PreviewSettingChanged as it is reset.
            IncludeOnlyAnnotations = false;
            NewJobPerDocument = false;
            NewJobPerNotebook = false;
        }

        /// <summary>
        /// There is no base CopyTo call. Destination and Template must both be non-null, because
        /// members of each are dereferenced without a check.
        /// </summary>
        public override void CopyTo(PrintSettings destination, bool deepCopy = false)
        {
            // The templates are cloned into a new read-only array before being handed over, so
            // source and destination do not share list entries. deepCopy is passed through to each
            // clone.
            IReadOnlyArray<PrintTemplate> templates = Templates.ReadOnly.SelectClonesToReadOnly(deepCopy);
            destination.Templates.SetItems(templates);

            // Template is cloned separately from the entries placed in destination.Templates, so
            // destination.Template is not one of those list objects.
            destination.Template = Template.Clone(deepCopy);
            destination.Printer = Printer;
            // Because values are assigned through properties, the destination raises
            // PreviewSettingChanged for each preview-affecting value that differs. A single CopyTo
            // can therefore fire the event several times.
            destination.PaperSizeInches = PaperSizeInches;
            destination.AutoRotate = AutoRotate;
            destination.CopyCount = CopyCount;
            destination.IsDoubleSided = IsDoubleSided;
            destination.IsCollated = IsCollated;
            destination.IsFirstPageOnly = IsFirstPageOnly;
            destination.IncludeSlipSheets = IncludeSlipSheets;
            destination.IncludeSubnotebooks = IncludeSubnotebooks;
            destination.FontSizeLarge = FontSizeLarge;
            destination.FontSizeMedium = FontSizeMedium;
            destination.FontSizeSmall = FontSizeSmall;
            destination.FontSizeTiny = FontSizeTiny;
            destination.MaxIncludedBarcodeSegments = MaxIncludedBarcodeSegments;
            // The Fields list is cloned the same way as Templates, so the two objects do not share fields.
            destination.Fields.SetItems(Fields.ReadOnly.SelectClonesToReadOnly(deepCopy));
            destination.Margins = Margins;
            destination.IncludeNestedAnnotations = IncludeNestedAnnotations;
            destination.IncludeOnlyAnnotations = IncludeOnlyAnnotations;
            destination.SelectedFontSize = SelectedFontSize;
            destination.NewJobPerDocument = NewJobPerDocument;
            destination.NewJobPerNotebook = NewJobPerNotebook;
        }
    }
}
