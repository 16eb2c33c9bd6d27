using OblaRo.Data;
using OblaRo.Drawing;

namespace OblaRo.Spatial
{
	/// <summary>
	/// Represents an arbitrary rectangular area of e-slate content.  This can be used to identify areas
	/// of content to capture or describe.
	/// </summary>
	public class TextBoundary : RectangularShape<TextBoundary>
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="TextBoundary"/> class.
		/// </summary>
		public TextBoundary()
			: this(default, null, new())
		{
			// nop
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="TextBoundary"/> class.
		/// </summary>
		/// <param name="x">The x location relative to the top-left of the slate area.</param>
		/// <param name="y">The y location relative to the top-left of the slate area.</param>
		/// <param name="width">The desired width.</param>
		/// <param name="height">The desired height.</param>
		public TextBoundary(float x, float y, float width, float height)
			: this(new Extent(x, y, width, height), null, new())
		{
			// nop
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="TextBoundary"/> class.
		/// </summary>
		/// <param name="rect">The x-location, y-location, width, and height of the rectangle (relative to content area).</param>
		public TextBoundary(Extent rect)
			: this(rect, null, new())
		{
			// nop
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="TextBoundary" /> class.
		/// </summary>
		/// <param name="rect">The dimensions to use to initialize this instance.</param>
		/// <param name="text">The description to use, or <c>null</c> to reset to empty.</param>
		/// <param name="format">The text formatting information, or <c>null</c> to initialize to defaults.</param>
		public TextBoundary(Extent rect, string text, TextFormat format)
			: base(rect)
		{
			// The setter does not replace null, so null is mapped to empty here to keep Text
			// non-null after construction.
			Text = text ?? string.Empty;
			Format = format;
		}

		/// <summary>
		/// Starts empty so Text reads as empty, not null, before any value is assigned.
		/// </summary>
		private string _text = string.Empty;

		/// <summary>
		/// Gets the text format, which includes properties such as font family, size, color, alignment.
		/// </summary>
		/// <value><inheritdoc cref="TextFormat" path="/summary" /></value>
		public TextFormat Format { get; }

		/// <summary>
		/// Gets or sets a description for the boundary.  This might show up in the user interface as
		/// an annotation.
		/// </summary>
		/// <value>
		/// The description of the boundary.
		/// </value>
		public string Text
		{
			get => _text;
			set
			{
				// OnChanged runs only when SetProperty reports that the stored text actually
				// differs, so assigning the same string raises nothing.
				if (!Notifier.SetProperty(ref _text, value, out _, true)) { return; }
				OnChanged();
			}
		}

		/// <inheritdoc />
		/// <remarks>
		/// This compares the <see cref="Text"/> property as well as all of the ancestor equivalence comparisons.
		/// </remarks>
		public override bool IsEquivalent(object? other, Tolerance tolerance)
		{
			// Anything that is not a TextBoundary is never equivalent, whatever the base
			// comparison would say.
			if (other is not TextBoundary o) { return false; }
			if (!base.IsEquivalent(other, tolerance)) { return false; }
			// Text uses exact, ordinal, case-sensitive string equality, and no tolerance applies
			// to it. Format takes no part in the comparison.
			return Text == o.Text;
		}

		/// <summary>
		/// Adjusts the bounds of this text area to fit within the specified <paramref name="bounds"/> if they exist outside of the slate area.
		/// </summary>
		/// <param name="bounds">The bounds to use coordinates are relative to the top-left of the slate.
		/// If this is empty, the bounds will be set to the document defaults.</param>
		/// <returns><see langword="true" /> if the bounds were changed, otherwise, <see langword="false" />.</returns>
		public bool SetBounds(Extent bounds) => FitWithinBounds(bounds, false);

		/// <inheritdoc />
		/// <remarks>
		/// This sets serializable fields for the <see cref="Text"/> property.
		/// </remarks>
		protected override void FillSerializableFields(IDataFields fields)
		{
			// Base fields are registered first. The Text setter goes through the property, so
			// loading a value raises the same change notification as an ordinary set.
			base.FillSerializableFields(fields);
			fields.ForType<TextBoundary>()
				.Add(nameof(Text),
					r => r.Text,
					(r, v) => r.Text = v
				);
		}
	}
}
