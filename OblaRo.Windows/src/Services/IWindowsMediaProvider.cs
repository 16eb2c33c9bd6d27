using OblaRo.Drawing;
using OblaRo.Drawing.Effects;
using OblaRo.Spatial;
using OblaRo.Windows.Shaders;
using System.Drawing;
using System.Windows.Media;
using Effect = OblaRo.Drawing.Effects.Effect;

namespace OblaRo.Windows.Services
{
	/// <summary>
	/// Contract for a media provider on Windows.
	/// </summary>
	public interface IWindowsMediaProvider : OblaRo.Services.IMediaProvider
	{
		/// <summary>Gets the platform equivalent brush to the specified brush.</summary>
		System.Windows.Media.Brush GetPlatformBrush(OblaRo.Drawing.Brush brush, CanvasDrawing owner, OblaRo.Services.ICanvasContext canvasContext);

		/// <summary>Gets the platform equivalent stroke to the specified stroke.</summary>
		System.Windows.Media.Pen GetPlatformStroke(Stroke stroke, CanvasDrawing owner, OblaRo.Services.ICanvasContext canvasContext);

		/// <summary>Gets the platform equivalent shape to the specified shape.</summary>
		Geometry GetPlatformShape(OblaRo.Spatial.Shape shape, CanvasDrawing owner, OblaRo.Services.ICanvasContext canvasContext);

		/// <summary>Gets the platform equivalent drawing to the specified drawings.</summary>
		System.Windows.Media.Drawing GetPlatformDrawing(CanvasDrawing drawing, OblaRo.Services.ICanvasContext canvasContext);

		/// <summary>Gets the platform equivalent transform to the specified pixel transform.</summary>
		System.Windows.Media.Transform GetPlatformTransform(ITransformationMatrix transform, OblaRo.Services.ICanvasContext canvasContext);

		/// <summary>Gets the platform equivalent transition effect to the specified <paramref name="transition"/>.</summary>
		TransitionShaderEffect GetPlatformTransition(OblaRo.Drawing.Effects.Transition transition, OblaRo.Services.ICanvasContext canvasContext);

		/// <summary>Gets the platform equivalent effect to the specified <paramref name="effect"/>.</summary>
		System.Windows.Media.Effects.Effect GetPlatformEffect(Effect effect, OblaRo.Services.ICanvasContext canvasContext);
	}
}
