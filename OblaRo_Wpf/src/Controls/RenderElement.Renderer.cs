using System;
using System.Windows;
using OblaRo.Graphics;

namespace OblaRo.Controls;

/// <summary>
/// Follows the renderer: its bitmap is shown again whenever the renderer or its target's bitmap
/// changes, and the bounds follow the element's layout once it is loaded.
/// </summary>
public partial class RenderElement
{
	private static void OnActiveContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		var element = (RenderElement)d;

		if (element._activeContentInternal?.Target is IWriteableBitmapRenderTarget oldTarget)
			oldTarget.BitmapChanged -= element.HandleBitmapChanged;

		element._activeContentInternal = (IRenderer)e.NewValue;

		if (element._activeContentInternal?.Target is IWriteableBitmapRenderTarget newTarget)
			newTarget.BitmapChanged += element.HandleBitmapChanged;

		_ = element.Refresh();
	}

	private void HandleBitmapChanged(object sender, EventArgs e)
	{
		// The target makes its bitmap on the renderer's thread; the element refreshes on its own.
		_dispatcher.InvokeAsync(() => _ = Refresh());
	}

	private void HostElement_Loaded(object sender, RoutedEventArgs e)
	{
		LayoutUpdated -= HandleLayoutUpdated;
		LayoutUpdated += HandleLayoutUpdated;
		UpdateBounds();
		_ = Refresh();
	}
}
