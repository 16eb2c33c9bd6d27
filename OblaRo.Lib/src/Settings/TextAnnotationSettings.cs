/*
 * Adds a font to the filled annotation settings and carries it three ways: into another settings
 * object, into an annotation's text format, and into an equivalence check, each after its base
 * step. SetDefaults also builds two option lists. Their entries write and test the font properties
 * directly, so choosing an option changes the setting itself.
 */
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Extensions;
using TextWeight = OblaRo.Graphics.Text.TextWeight;

namespace OblaRo.Settings;

/// <summary>
/// Settings of text annotations: the fill and outline settings with the font.
/// </summary>
public class TextAnnotationSettings : FilledAnnotationSettings
{
    /// <summary>
    /// Starts as an empty string rather than null, so the family is non-null before SetDefaults
    /// assigns Arial.
    /// </summary>
    private string _fontFamily = string.Empty;
    private float _fontSize;
    private bool _isBold;
    private bool _isItalic;
    private bool _isUnderlined;
    private bool _isStrikeThrough;

    public Options<string> FontFamilyOptions { get; } = new();

    public Options<float> FontSizeOptions { get; } = new();

    public string FontFamily
    {
        get => _fontFamily;
        set => Notifier.SetProperty(ref _fontFamily, value);
    }

    public float FontSize
    {
        get => _fontSize;
        set => Notifier.SetProperty(ref _fontSize, value);
    }

    public bool IsBold
    {
        get => _isBold;
        set => Notifier.SetProperty(ref _isBold, value);
    }

    public bool IsItalic
    {
        get => _isItalic;
        set => Notifier.SetProperty(ref _isItalic, value);
    }

    public bool IsUnderlined
    {
        get => _isUnderlined;
        set => Notifier.SetProperty(ref _isUnderlined, value);
    }

    public bool IsStrikeThrough
    {
        get => _isStrikeThrough;
        set => Notifier.SetProperty(ref _isStrikeThrough, value);
    }

    public override void SetDefaults()
    {
        base.SetDefaults();

        FontFamily = "Arial";
        FontSize = 48;
        IsBold = false;
        IsItalic = false;
        IsUnderlined = false;
        IsStrikeThrough = false;

        // The option lists are rebuilt on every SetDefaults call. Each entry's setter assigns the
        // property, and its predicate reports whether the entry matches the current value. A
        // family outside the three, such as Verdana, matches no entry.
        FontFamilyOptions.SetOptions(ReadOnlyArray.Create(
            new Option<string>("Arial", "Arial", v => FontFamily = v, v => FontFamily == v),
            new Option<string>("Times New Roman", "Times New Roman", v => FontFamily = v, v => FontFamily == v),
            new Option<string>("Courier New", "Courier New", v => FontFamily = v, v => FontFamily == v)));

        // Sizes are matched with IsEquivalent instead of ==, so a float that differs from 48 only
        // slightly still counts as Medium.
        FontSizeOptions.SetOptions(ReadOnlyArray.Create(
            new Option<float>("Small", 32f, v => FontSize = v, v => FontSize.IsEquivalent(v)),
            new Option<float>("Medium", 48f, v => FontSize = v, v => FontSize.IsEquivalent(v)),
            new Option<float>("Large", 72f, v => FontSize = v, v => FontSize.IsEquivalent(v))));
    }

    public override void CopyTo(AnnotationSettings destination, bool deepCopy = false)
    {
        base.CopyTo(destination, deepCopy);

        if (destination is not TextAnnotationSettings d)
            return;

        d.FontFamily = FontFamily;
        d.FontSize = FontSize;
        d.IsBold = IsBold;
        d.IsItalic = IsItalic;
        d.IsUnderlined = IsUnderlined;
        d.IsStrikeThrough = IsStrikeThrough;
    }

    /// <summary>
    /// Sets the font of the annotation's text format.
    /// </summary>
    public override void CopyTo(Annotation destination, bool deepCopy = false)
    {
        base.CopyTo(destination, deepCopy);

        // Only a TextStyle with a non-null Format takes the font. Any other style keeps what the
        // base step applied.
        if (destination.Style is not TextStyle { Format: { } format } style)
            return;

        format.FontFamily = FontFamily;
        format.FontSize = FontSize;
        // Bold maps to the Bold weight and anything else to Normal, so an existing weight other
        // than these two is replaced.
        format.Weight = IsBold ? TextWeight.Bold : TextWeight.Normal;
        format.IsItalic = IsItalic;
        format.IsUnderlined = IsUnderlined;
        format.IsStrikeThrough = IsStrikeThrough;
        // Raised once, after all six members are set, so the style reports the change against the
        // finished format.
        style.RaiseFormatPropertyChanged();
    }

    public override bool IsEquivalent(object? other, Tolerance tolerance)
    {
        // Family names are compared with string ==, which is ordinal and case-sensitive, so
        // "arial" and "Arial" differ. Only the size comparison uses the tolerance.
        return base.IsEquivalent(other, tolerance)
            && other is TextAnnotationSettings o
            && FontFamily == o.FontFamily
            && FontSize.IsEquivalent(o.FontSize, tolerance)
            && IsBold == o.IsBold
            && IsItalic == o.IsItalic
            && IsUnderlined == o.IsUnderlined
            && IsStrikeThrough == o.IsStrikeThrough;
    }
}
