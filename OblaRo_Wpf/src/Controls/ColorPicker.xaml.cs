/*
 * Lets the user pick a colour by pressing or dragging over the Spectrum element. The element is
 * rendered to a bitmap, the pixel under the mouse is read, and that pixel as an opaque colour
 * becomes SelectedColor. A drag only picks while the left button is held.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OblaRo.Drawing;
using Color = OblaRo.Drawing.Color;

namespace OblaRo.Controls;

/// <summary>
/// Interaction logic for ColorPicker.xaml
/// </summary>
public partial class ColorPicker : UserControl
{
    #region Dependency Properties

    public static readonly DependencyProperty SelectedColorProperty =
        DependencyProperty.Register(
            nameof(SelectedColor),
            typeof(Color?),
            typeof(ColorPicker),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.AffectsRender));
    #endregion

    #region Event Handlers

    private void HandleSpectrumMouseDown(object sender, MouseButtonEventArgs e)
    {
        SelectMouseOverColor();
    }

    private void HandleSpectrumMouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            SelectMouseOverColor();
        }
    }

    #endregion

    #region Constructor
    public ColorPicker()
    {
        InitializeComponent();
    }
    #endregion

    #region Methods

    private Color? GetSpectrumColor()
    {
        Point position = Mouse.GetPosition(Spectrum);
        int width = (int)Spectrum.ActualWidth;
        int height = (int)Spectrum.ActualHeight;
        // Returns null before the spectrum has a usable laid-out size.
        if (width <= 1 || height <= 1)
        {
            return null;
        }

        int x = (int)position.X;
        int y = (int)position.Y;

        // Clamps the point into the bitmap: with a width of 200, x = -5 becomes 0 and x = 230
        // becomes 199.
        if (x < 0)
            x = 0;
        else if (x >= width)
            x = width - 1;

        if (y < 0)
            y = 0;
        else if (y >= height)
            y = height - 1;

        RenderTargetBitmap renderBitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Default);
        renderBitmap.Render(Spectrum);

        CroppedBitmap cb = new CroppedBitmap(renderBitmap, new Int32Rect(x, y, 1, 1));
        byte[] rawData = new byte[4];
        cb.CopyPixels(rawData, 4, 0);
        // The rendered pixel's bytes come in blue, green, red, alpha order. Alpha is dropped and
        // the colour is built fully opaque.
        byte r = rawData[2];
        byte g = rawData[1];
        byte b = rawData[0];
        // Near-greys snap to an exact grey taken from red, so (128, 129, 127) becomes (128, 128,
        // 128).
        if (Math.Abs(r - g) <= 2 && Math.Abs(g - b) <= 2 && Math.Abs(b - r) <= 2)
            b = g = r;
        return new Color(255, r, g, b);
    }

    private void SelectMouseOverColor()
    {
        Color? selectedColor = GetSpectrumColor();
        // A null reading keeps the previous selection.
        if (selectedColor.HasValue)
        {
            SelectedColor = selectedColor;
        }
    }
    #endregion

    #region Properties

    public Color? SelectedColor
    {
        get => (Color?)GetValue(SelectedColorProperty);
        set => SetValue(SelectedColorProperty, value);
    }
    #endregion
}
