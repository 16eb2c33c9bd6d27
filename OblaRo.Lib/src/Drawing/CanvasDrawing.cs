using OblaRo.Services;
using OblaRo.Spatial;
namespace OblaRo.Drawing;

/// <summary>
/// Options for copying a <see cref="CanvasDrawing"/>.
/// </summary>
public interface ICanvasDrawingCopyOptions : IPlatformObjectCopyOptions
{
	/// <summary>
	/// Whether to copy the children of the target.
	/// </summary>
	bool DoNotCopyChildren { get; set; }

	/// <summary>
	/// Whether to copy the media of the target.
	/// </summary>
	bool DoNotCopyMedia { get; set; }
}

/// <summary>
/// Options for copying a <see cref="CanvasDrawing"/>.
/// </summary>
public class CanvasDrawingCopyOptions : PlatformObjectCopyOptions, ICanvasDrawingCopyOptions
{
	/// <summary>
	/// Every flag starts false, so a default instance copies both children and media.
	/// </summary>
	public CanvasDrawingCopyOptions() { }

	/// <summary>
	/// A single shared instance. Its setters are public, so changing it would affect every caller
	/// that uses None.
	/// </summary>
	public static ICanvasDrawingCopyOptions None { get; } = new CanvasDrawingCopyOptions();

	public bool DoNotCopyChildren { get; set; }

	public bool DoNotCopyMedia { get; set; }
}

/// <summary>
/// A <see cref="CanvasDrawing"/> that has an associated style.
/// </summary>
/// <typeparam name="TStyle">The type of the style.</typeparam>
public class CanvasDrawing<TStyle> : CanvasDrawing, ICanvasDrawing<TStyle>
	where TStyle : Style, new()
{
	#region Constructors
	/// <summary>
	/// Initializes a new instance of <see cref="CanvasDrawing{TStyle}"/>.
	/// </summary>
	public CanvasDrawing() : base(new TStyle()) { }

	/// <summary>
	/// Initializes a new instance of <see cref="CanvasDrawing{TStyle}"/> with the specified <paramref name="shape"/>.
	/// </summary>
	/// <param name="shape">The initial shape.</param>
	public CanvasDrawing(Shape shape) : base(new TStyle(), shape) { }

	/// <summary>
	/// Initializes a new instance of <see cref="CanvasDrawing{TStyle}"/>.
	/// </summary>
	/// <param name="canvasContext">The <see cref="ICanvasContext"/> which the drawing will inherit from.</param>
	protected CanvasDrawing(ICanvasContext canvasContext) : base(new TStyle(), canvasContext) { }

	/// <summary>
	/// Initializes a new instance of <see cref="CanvasDrawing{TStyle}"/> with the provided style.
	/// </summary>
	/// <param name="style">The initial style.</param>
	/// <param name="canvasContext">The <see cref="ICanvasContext"/> which the drawing will inherit from.</param>
	protected CanvasDrawing(TStyle style, ICanvasContext canvasContext) : base(style, canvasContext) { }
	#endregion

	#region Public Properties
	/// <summary>
	/// Gets the style.
	/// </summary>
	public new TStyle Style => (TStyle)base.Style;
	#endregion
}
