/*
 * Holds the image stamper's options: three scalar values, a colour palette and a named list of
 * exhibit sticker templates. The constructor fills all of them through SetDefaults, which rebuilds
 * both collections with SetItems, so calling it again replaces any palette or templates set since.
 * CopyTo moves the same state onto another instance, reusing the destination's own get-only
 * collections and only building separate template objects when deepCopy is set. Each scalar
 * property writes its backing field through Notifier.SetProperty.
 */
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Models;
using OblaRo.Spatial;
using OblaRo.Graphics.Text;

namespace OblaRo.Settings;

/// <summary>
/// Passing its own type to Settings lets the overrides below take and copy to an
/// ImageStamperSettings directly.
/// </summary>
public class ImageStamperSettings : Settings<ImageStamperSettings>
{
    private bool _createBackupBeforeStamping;
    private bool _removePdfAnnotations;
    /// <summary>
    /// Backing field for RasterizeDpi; only that property's getter and setter touch it.
    /// </summary>
    private int _mediaResolutionLines;

    /// <summary>
    /// Each entry pairs a name with an ExhibitStickerSettings value and a selection flag, which
    /// CopyTo reads back as Name, Value and IsSelected.
    /// </summary>
    public Options<ExhibitStickerSettings> ExhibitStickerTemplates { get; } = new();
    /// <summary>
    /// Get-only, so callers keep one list instance and only its contents change, through SetItems
    /// here and in CopyTo.
    /// </summary>
    public ObservableList<Drawing.Color> Colors { get; } = new();

    public ImageStamperSettings()
    {
        // Gives a new instance the full default palette and template list without any saved values
        // being loaded.
        SetDefaults();
    }

    /// <summary>
    /// Sealed because the constructor calls it: a further override would otherwise run before that
    /// subclass's own constructor had set up its fields.
    /// </summary>
    public override sealed void SetDefaults()
    {
        CreateBackupBeforeStamping = true;
        RemovePdfAnnotations = false;
        // The setter applies no range check of its own, so whatever value is assigned is kept as
        // is.
        RasterizeDpi = 216;

        // The array's order is the palette order; rows of five, five, five and four give nineteen
        // colours.
        Colors.SetItems(new Drawing.Color[]
        {
            new Drawing.Color("#F69B63"), new Drawing.Color("#FFBA33"), new Drawing.Color("#CCF849"), new Drawing.Color("#74DC74"), new Drawing.Color("#5ED8A3"),
            new Drawing.Color("#7BB1D7"), new Drawing.Color("#9797D2"), new Drawing.Color("#CD8DCD"), new Drawing.Color("#fed498"), new Drawing.Color("#ffe94f"),
            new Drawing.Color("#f1fe71"), new Drawing.Color("#aef7ae"), new Drawing.Color("#91f6da"), new Drawing.Color("#bed0e0"), new Drawing.Color("#d1d1f4"),
            new Drawing.Color("#f2c8f2"), new Drawing.Color("#B6B6B6"), new Drawing.Color("#D8D8D8"), new Drawing.Color("#FFFFFF")
        }.AsReadOnlyArray());

        // Ten templates are installed, all with scale 1, stroke 9 and corner radius 12; the final
        // false is the flag CopyTo passes as IsSelected, so none starts selected. Custom text is
        // bold 12 and the exhibit number bold 24; the case name is italic 10 except in the two
        // case-first templates, where it keeps the field's default style. Sizes are 100 by 80, 130
        // by 80, or 80 by 50 for both Exhibit, ID templates.
        ExhibitStickerTemplates.SetItems(new[]
        {
            Option.Create("Trial Exhibit, ID, Case", new ExhibitStickerSettings
            {
                FillColor = new Drawing.Color("#B6E4F6"), Size = new Size(100, 80), Scale = new Vector(1f), StrokeThickness = 9f, RoundedCornerRadius = new Size(12),
                Fields =
                {
                    new ExhibitLabelField(ExhibitLabelContent.CustomText, 12)
                        { CustomText = "TRIAL EXHIBIT", TextStyle = { Format = { Weight = TextWeight.Bold, FontSize = 12 } } },
                    new ExhibitLabelField(ExhibitLabelContent.ExhibitNumber, 12) { TextStyle = { Format = { Weight = TextWeight.Bold, FontSize = 24 } } },
                    new ExhibitLabelField(ExhibitLabelContent.CaseName, 12) { TextStyle = { Format = { IsItalic = true, FontSize = 10 } } },
                }
            }, false),
            Option.Create("Plaintiff Exhibit, ID, Case", new ExhibitStickerSettings
            {
                FillColor = new Drawing.Color("#F6E043"), Size = new Size(100, 80), Scale = new Vector(1f), StrokeThickness = 9f, RoundedCornerRadius = new Size(12),
                Fields =
                {
                    new ExhibitLabelField(ExhibitLabelContent.CustomText, 12)
                        { CustomText = "PLAINTIFF" + Str.Nl + "EXHIBIT", TextStyle = { Format = { Weight = TextWeight.Bold, FontSize = 12 } } },
                    new ExhibitLabelField(ExhibitLabelContent.ExhibitNumber, 12) { TextStyle = { Format = { Weight = TextWeight.Bold, FontSize = 24 } } },
                    new ExhibitLabelField(ExhibitLabelContent.CaseName, 12) { TextStyle = { Format = { IsItalic = true, FontSize = 10 } } },
                }
            }, false),
            Option.Create("Defendant Exhibit, ID, Case", new ExhibitStickerSettings
            {
                FillColor = new Drawing.Color("#F6E043"), Size = new Size(100, 80), Scale = new Vector(1f), StrokeThickness = 9f, RoundedCornerRadius = new Size(12),
                Fields =
                {
                    new ExhibitLabelField(ExhibitLabelContent.CustomText, 12)
                        { CustomText = "DEFENDANT" + Str.Nl + "EXHIBIT", TextStyle = { Format = { Weight = TextWeight.Bold, FontSize = 12 } } },
                    new ExhibitLabelField(ExhibitLabelContent.ExhibitNumber, 12) { TextStyle = { Format = { Weight = TextWeight.Bold, FontSize = 24 } } },
                    new ExhibitLabelField(ExhibitLabelContent.CaseName, 12) { TextStyle = { Format = { IsItalic = true, FontSize = 10 } } },
                }
            }, false),
            Option.Create("Exhibit, ID", new ExhibitStickerSettings
            {
                FillColor = new Drawing.Color("#FFFFFF"), Size = new Size(80, 50), Scale = new Vector(1f), StrokeThickness = 9f, RoundedCornerRadius = new Size(12),
                Fields =
                {
                    new ExhibitLabelField(ExhibitLabelContent.CustomText, 12) { CustomText = "EXHIBIT", TextStyle = { Format = { Weight = TextWeight.Bold, FontSize = 12 } } },
                    new ExhibitLabelField(ExhibitLabelContent.ExhibitNumber, 12) { TextStyle = { Format = { Weight = TextWeight.Bold, FontSize = 24 } } }
                }
            }, false),
            Option.Create("Case, Exhibit, ID", new ExhibitStickerSettings
            {
                FillColor = new Drawing.Color("#F6E043"), Size = new Size(100, 80), Scale = new Vector(1f), StrokeThickness = 9f, RoundedCornerRadius = new Size(12),
                Fields =
                {
                    new ExhibitLabelField(ExhibitLabelContent.CaseName, 12),
                    new ExhibitLabelField(ExhibitLabelContent.CustomText, 12) { CustomText = "EXHIBIT", TextStyle = { Format = { Weight = TextWeight.Bold, FontSize = 12 } } },
                    new ExhibitLabelField(ExhibitLabelContent.ExhibitNumber, 12) { TextStyle = { Format = { Weight = TextWeight.Bold, FontSize = 24 } } },
                }
            }, false),
            Option.Create("Wide - Trial Exhibit, ID, Case", new ExhibitStickerSettings
            {
                FillColor = new Drawing.Color("#B6E4F6"), Size = new Size(130, 80), Scale = new Vector(1f), StrokeThickness = 9f, RoundedCornerRadius = new Size(12),
                Fields =
                {
                    new ExhibitLabelField(ExhibitLabelContent.CustomText, 12)
                        { CustomText = "TRIAL EXHIBIT", TextStyle = { Format = { Weight = TextWeight.Bold, FontSize = 12 } } },
                    new ExhibitLabelField(ExhibitLabelContent.ExhibitNumber, 12) { TextStyle = { Format = { Weight = TextWeight.Bold, FontSize = 24 } } },
                    new ExhibitLabelField(ExhibitLabelContent.CaseName, 12) { TextStyle = { Format = { IsItalic = true, FontSize = 10 } } },
                }
            }, false),
            Option.Create("Wide - Plaintiff Exhibit, ID, Case", new ExhibitStickerSettings
            {
                FillColor = new Drawing.Color("#F6E043"), Size = new Size(130, 80), Scale = new Vector(1f), StrokeThickness = 9f, RoundedCornerRadius = new Size(12),
                Fields =
                {
                    new ExhibitLabelField(ExhibitLabelContent.CustomText, 12)
                        { CustomText = "PLAINTIFF" + Str.Nl + "EXHIBIT", TextStyle = { Format = { Weight = TextWeight.Bold, FontSize = 12 } } },
                    new ExhibitLabelField(ExhibitLabelContent.ExhibitNumber, 12) { TextStyle = { Format = { Weight = TextWeight.Bold, FontSize = 24 } } },
                    new ExhibitLabelField(ExhibitLabelContent.CaseName, 12) { TextStyle = { Format = { IsItalic = true, FontSize = 10 } } },
                }
            }, false),
            Option.Create("Wide - Defendant Exhibit, ID, Case", new ExhibitStickerSettings
            {
                FillColor = new Drawing.Color("#F6E043"), Size = new Size(130, 80), Scale = new Vector(1f), StrokeThickness = 9f, RoundedCornerRadius = new Size(12),
                Fields =
                {
                    new ExhibitLabelField(ExhibitLabelContent.CustomText, 12)
                        { CustomText = "DEFENDANT" + Str.Nl + "EXHIBIT", TextStyle = { Format = { Weight = TextWeight.Bold, FontSize = 12 } } },
                    new ExhibitLabelField(ExhibitLabelContent.ExhibitNumber, 12) { TextStyle = { Format = { Weight = TextWeight.Bold, FontSize = 24 } } },
                    new ExhibitLabelField(ExhibitLabelContent.CaseName, 12) { TextStyle = { Format = { IsItalic = true, FontSize = 10 } } },
                }
            }, false),
            Option.Create("Wide - Exhibit, ID", new ExhibitStickerSettings
            {
                FillColor = new Drawing.Color("#FFFFFF"), Size = new Size(80, 50), Scale = new Vector(1f), StrokeThickness = 9f, RoundedCornerRadius = new Size(12),
                Fields =
                {
                    new ExhibitLabelField(ExhibitLabelContent.CustomText, 12) { CustomText = "EXHIBIT", TextStyle = { Format = { Weight = TextWeight.Bold, FontSize = 12 } } },
                    new ExhibitLabelField(ExhibitLabelContent.ExhibitNumber, 12) { TextStyle = { Format = { Weight = TextWeight.Bold, FontSize = 24 } } }
                }
            }, false),
            Option.Create("Wide - Case, Exhibit, ID", new ExhibitStickerSettings
            {
                FillColor = new Drawing.Color("#F6E043"), Size = new Size(130, 80), Scale = new Vector(1f), StrokeThickness = 9f, RoundedCornerRadius = new Size(12),
                Fields =
                {
                    new ExhibitLabelField(ExhibitLabelContent.CaseName, 12),
                    new ExhibitLabelField(ExhibitLabelContent.CustomText, 12) { CustomText = "EXHIBIT", TextStyle = { Format = { Weight = TextWeight.Bold, FontSize = 12 } } },
                    new ExhibitLabelField(ExhibitLabelContent.ExhibitNumber, 12) { TextStyle = { Format = { Weight = TextWeight.Bold, FontSize = 24 } } },
                }
            }, false),
        }.AsReadOnlyArray());
    }

    /// <summary>
    /// Copies the three scalar settings, then replaces the destination's palette and templates with
    /// this instance's current contents; a deep copy gives the destination its own templates.
    /// </summary>
    public override void CopyTo(ImageStamperSettings destination, bool deepCopy = false)
    {
        // Each value goes through the destination's setter, so its Notifier.SetProperty runs as
        // for any other assignment.
        destination.CreateBackupBeforeStamping = CreateBackupBeforeStamping;
        destination.RemovePdfAnnotations = RemovePdfAnnotations;
        destination.RasterizeDpi = RasterizeDpi;

        // Both collections on the destination are get-only, so their contents are overwritten in
        // place. The colours are passed as they stand, and so are the templates unless deepCopy
        // asks for a full copy of each one, its position included.
        destination.Colors.SetItems(Colors.ReadOnly);
        // Without deepCopy the source's Option entries themselves are handed to SetItems; with it,
        // each entry is rebuilt by the lambda.
        destination.ExhibitStickerTemplates.SetItems(!deepCopy ? ExhibitStickerTemplates.ReadOnly :
            ExhibitStickerTemplates.ReadOnly.SelectToReadOnly(Option<ExhibitStickerSettings>? (o) =>
            {
                // A null entry stays null in the copy instead of failing on o.Value.
                if (o is null) return null;
                var template = new ExhibitStickerSettings();
                // The source template's values are copied onto the fresh instance with both flags
                // set, so the new Option does not hold the source's template object.
                o.Value.CopyTo(template, true, true);
                // Name and IsSelected carry over, so a template selected in the source is still
                // selected in the destination.
                return Option.Create(o.Name, template, o.IsSelected);
            }));
    }

    // ReSharper disable InconsistentNaming
    public bool CreateBackupBeforeStamping
    {
        get => _createBackupBeforeStamping;
        // The field is passed by ref, so Notifier.SetProperty performs the store itself.
        set => Notifier.SetProperty(ref _createBackupBeforeStamping, value);
    }

    public bool RemovePdfAnnotations
    {
        get => _removePdfAnnotations;
        set => Notifier.SetProperty(ref _removePdfAnnotations, value);
    }

    /// <summary>
    /// Reads and writes _mediaResolutionLines; SetDefaults starts it at 216.
    /// </summary>
    public int RasterizeDpi
    {
        get => _mediaResolutionLines;
        set => Notifier.SetProperty(ref _mediaResolutionLines, value);
    }
    // ReSharper restore InconsistentNaming
}
