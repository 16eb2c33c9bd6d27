/*
 * Rectangular shape that carries text and its format. Setting either property calls OnChanged only
 * when the value differs, so observers react once per real change. The constructors that take no
 * format supply a new TextFormat.
 */
using OblaRo.Drawing;
using ITextFormat = OblaRo.Graphics.Text.ITextFormat;

namespace OblaRo.Spatial;

public class TextShape : RectangularShape<TextShape>
{
    private string? _text;
    private ITextFormat _format;


    /// <summary>
    /// These overloads start with null text and a new TextFormat, so Format is never null.
    /// </summary>
    public TextShape()
        : this(default, null, new TextFormat())
    {
    }
    public TextShape(float x, float y, float width, float height)
        : this(new Extent(x, y, width, height), null, new TextFormat())
    {
    }
    public TextShape(Extent rect)
        : this(rect, null, new TextFormat())
    {
    }
    public TextShape(Extent rect, string? text, ITextFormat format) 
        : base(rect)
    {
        Text   = text;
        Format = format;
    }


    /// <summary>
    /// Delegates to the base fitting logic with its flag set to false and returns that result.
    /// </summary>
    public bool SetBounds(Extent bounds)
    {
        return FitWithinBounds(bounds, false);
    }


    public string? Text
    {
        get { return _text; }
        set
        {
            // Skipping OnChanged when SetProperty reports no change avoids redundant notifications
            // for equal text.
            if(!Notifier.SetProperty(ref _text, value, out var _, true)) return;

            OnChanged();
        }
    }
    public ITextFormat Format
    {
        get { return _format; }
        set
        {
            if(!Notifier.SetPropertyNotNull(ref _format, value, out var _, true)) return;

            OnChanged();
        }
    }
}
