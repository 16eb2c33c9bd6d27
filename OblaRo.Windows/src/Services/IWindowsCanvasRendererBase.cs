using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.IO;
using OblaRo.Spatial;
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using OblaRo.Windows.Drawing;
using OblaRo.Windows.Shaders;
using OblaRo.Windows.Topology;

namespace OblaRo.Windows.Services
{
	/// <summary>
	/// Base contract for a canvas renderer on Windows.
	/// </summary>
	public interface IWindowsCanvasRendererBase : OblaRo.Services.ICanvasRenderer
	{
		/// <summary>Raised when <see cref="Brush"/> changes.</summary>
		event EventHandler BrushChanged;

		/// <summary>
		/// Creates a capture of the composed render in device space as set of platform drawings.
		/// </summary>
		ImageDrawing Capture();

		/// <summary>
		/// Creates a capture of the composed render in device space as set of layer drawings.
		/// </summary>
		/// <param name="clearBackground"><c>true</c> to draw the background clear.</param>
		/// <param name="clipToMediaBounds"><c>true</c> if the drawings should be clipped to the media content.</param>
		/// <param name="splitLayers"><c>true</c> if the drawings should be split by layer, <c>false</c> for a single.</param>
		IReadOnlyArray<ImageDrawing> Capture(bool clearBackground, bool clipToMediaBounds, bool splitLayers);

		/// <summary><see cref="Brush"/> render brush for the <see cref="VisualBrush "/>.</summary>
		System.Windows.Media.Brush Brush { get; }
	}
}
