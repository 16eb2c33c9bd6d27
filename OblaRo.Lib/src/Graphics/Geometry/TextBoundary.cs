using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Spatial;

namespace OblaRo.Graphics.Geometry;

/// <summary>
/// Defines metrics concerning a text formatting.
/// </summary>
public sealed class TextBoundary : Rectangular<TextBoundary>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="TextBoundary"/> class.
    /// </summary>
    public TextBoundary()
        : this(default(Extent), null, new()) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="TextBoundary"/> class.
    /// </summary>
    /// <param name="x">The X coordinate of this <see cref="TextBoundary"/> instance to create.  This value is treated as the left boundary of the shape.</param>
    /// <param name="y">The Y coordinate of this <see cref="TextBoundary"/> instance to create.  This value is treated as the top boundary of the text shape.</param>
    /// <param name="width">The width of this <see cref="TextBoundary"/> instance to create.</param>
    /// <param name="height">The height of this <see cref="TextBoundary"/> instance to create.</param>
    /// <remarks>The specified coordinates never change.
    /// To synchronize changes, create a new <see cref="TextBoundary"/> instance whenever its coordinates change.</remarks>
    public TextBoundary(float x, float y, float width, float height)
        : this(new(x, y, width, height), null, new()) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="TextBoundary"/> class.
    /// </summary>
    /// <param name="rect">The <see cref="Extent"/> instance that specifies the boundaries of the text shape to create.</param>
    /// <remarks>The specified coordinates never change.
    /// To synchronize changes, create a new <see cref="TextBoundary"/> instance whenever its coordinates change.</remarks>
    public TextBoundary(Extent rect)
        : this(rect, null, new()) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="TextBoundary"/> class.
    /// </summary>
    /// <param name="rect">The <see cref="Extent"/> instance that specifies the boundaries of the text shape to create.</param>
    /// <param name="text">The text that is used to calculate the height, width and location of the shape.</param>
    /// <param name="format">The formatting of the text used to calculate the shape.</param>
    /// <remarks>The specified coordinates never change.
    /// To synchronize changes, create a new <see cref="TextBoundary"/> instance whenever its coordinates change.</remarks>
    public TextBoundary(Extent rect, string text, TextFormat format)
        : base(rect)
    {
        // Null text is stored as an empty string, so Text is never null after construction.
        Text = text ?? string.Empty;
        Format = format;
    }

    /// <summary>
    /// Gets a new <see cref="TextBoundary"/> instance with the specified text to return.
    /// </summary>
    /// <param name="text">The text that will be used to calculate the height, width and location of the shape.</param>
    /// <returns>A new <see cref="TextBoundary"/> instance.</returns>
    public TextBoundary WithText(string text)
        => CloneWith(r => r.Text = text);

    /// <summary>
    /// Gets a new <see cref="TextBoundary"/> instance with the specified text to return.
    /// </summary>
    /// <param name="format">The formatting of the text that will be used to calculate the shape.</param>
    /// <returns>A new <see cref="TextBoundary"/> instance.</returns>
    public TextBoundary WithTextFormat(TextFormat format)
        => CloneWith(r => r.Format = format);

    /// <summary>
    /// Returns a new <see cref="TextBoundary"/> with the specified boundaries.
    /// </summary>
    /// <param name="bounds">The boundaries of the text shape.</param>
    /// <returns>A new <see cref="TextBoundary"/> instance.</returns>
    public TextBoundary WithPoints(Extent bounds)
        => FitWithinBounds(bounds);

    /// <inheritdoc/>
    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);

        // Only Text is registered here; Format is not in the serialized fields, so it is not
        // carried by them.
        fields
            .ForType<TextBoundary>()
            .Add(nameof(Text), r => r.Text, (r, v) => r.Text = v);
    }

    /// <summary>
    /// Gets the text that is used to calculate the height, width and location of the shape.
    /// </summary>
    public string Text { get; private set; }

    /// <summary>
    /// Gets the formatting of the text used to calculate the shape.
    /// </summary>
    public TextFormat Format { get; private set; }
}
