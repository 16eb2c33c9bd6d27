using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Models;
using OblaRo.Spatial;
using Colors = OblaRo.Graphics.Colors;

namespace OblaRo.Settings;

/// <summary>
/// Settings of images written from media: their aspect, scale and background, and the labels
/// printed on them.
/// </summary>
public class ImageWriterSettings : Settings<ImageWriterSettings>
{
    private IReadOnlyArray<LabelField> _labels = ReadOnlyArray<LabelField>.Empty;
    private Color _backgroundColor;
    private Color _labelColor;
    private Aspect _aspect;
    private float _scale;

    public ImageWriterSettings()
    {
        SetDefaults();
    }

    public IReadOnlyArray<LabelField> Labels { get => _labels; set => Notifier.SetProperty(ref _labels, value); }

    public Color BackgroundColor { get => _backgroundColor; set => Notifier.SetProperty(ref _backgroundColor, value); }

    public Color LabelColor { get => _labelColor; set => Notifier.SetProperty(ref _labelColor, value); }

    /// <summary>
    /// Gets or sets the aspect of the images; an empty aspect keeps the media's own.
    /// </summary>
    public Aspect Aspect { get => _aspect; set => Notifier.SetProperty(ref _aspect, value); }

    public float Scale { get => _scale; set => Notifier.SetProperty(ref _scale, value); }

    public sealed override void SetDefaults()
    {
        Labels = ReadOnlyArray<LabelField>.Empty;
        BackgroundColor = Colors.White;
        LabelColor = Colors.Black;
        Aspect = default;
        Scale = 1f;
    }

    public override void CopyTo(ImageWriterSettings destination, bool deepCopy = false)
    {
        destination.Labels = deepCopy ? Labels.Select(l => l.Clone(true)).ToReadOnly() : Labels;
        destination.BackgroundColor = BackgroundColor;
        destination.LabelColor = LabelColor;
        destination.Aspect = Aspect;
        destination.Scale = Scale;
    }
}
