/*
 * Registers a non-interactive Skia renderer that draws into a new WriteableBitmapRenderTarget and
 * exposes that target typed for WPF use.
 */
using OblaRo.Threading;
using SkiaSharp;

namespace OblaRo.Graphics;

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IRenderer), typeof(IWpfRenderer))]
public class WpfRenderer : SkiaRenderer, IWpfRenderer, IRenderer
{
	public WpfRenderer()
		: base(new WriteableBitmapRenderTarget())
	{ }

	public new IWriteableBitmapRenderTarget Target => (IWriteableBitmapRenderTarget)base.Target;
}
