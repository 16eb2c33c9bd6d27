/*
 * Content control whose default style is looked up by the Icon type, with a Highlight brush
 * property; changing Highlight forces a re-render because the property is registered with
 * AffectsRender.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace OblaRo.Controls;

public class Icon : ContentControl
{
    static Icon()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(Icon), new FrameworkPropertyMetadata(typeof(Icon)));
    }

    public Brush Highlight
    {
        get => GetValue(HighlightProperty) as Brush;
        set => SetValue(HighlightProperty, value);
    }

    public static readonly DependencyProperty HighlightProperty =
        DependencyProperty.Register(nameof(Highlight), typeof(Brush), typeof(Icon),
            new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.AffectsRender));
}
