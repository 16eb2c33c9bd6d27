using OblaRo.Drawing;
using OblaRo.IO;
using OblaRo.Spatial;
using OblaRo.Windows.Shaders;
using System.Windows;
using System.Windows.Media.Media3D;

namespace OblaRo.Windows.Services
{
	/// <summary>
	/// Contract for a canvas renderer on Windows.
	/// </summary>
	public interface IWindowsCanvasRenderer : IWindowsCanvasRendererBase
	{
		/// <summary><see cref="Visual"/> container of the rendering.</summary>
		Controls.CanvasContainerVisual Visual { get; }
	}
}
