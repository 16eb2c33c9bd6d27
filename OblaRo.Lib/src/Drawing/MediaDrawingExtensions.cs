using OblaRo.Services;

namespace OblaRo.Drawing;

public static class MediaDrawingExtensions {
	/// <summary>
	/// The media reference is taken before the drawing's and released after it, so the media
	/// outlives the action even when it throws or is cancelled.
	/// </summary>
	public static async Task DoWithReferences(this MediaDrawing d, Action<MediaDrawing> action, CancellationToken token = default) {
		var m = d.Media;
		if (m != null) {
			token.ThrowIfCancellationRequested();
			await m.AddReference(token);
		}

		try {
			d.AddReference(token);
			try {
				token.ThrowIfCancellationRequested();
				action(d);
			} finally {
				d.RemoveReference();
			}
		} finally {
			if (m != null)
				await m.RemoveReference();
		}
	}

	/// <summary>
	/// The same as the Action overload, except that references are held until the returned task
	/// completes.
	/// </summary>
	public static async Task DoWithReferences(this MediaDrawing d, Func<MediaDrawing, Task> asyncAction, CancellationToken token = default) {
		var m = d.Media;
		if (m != null) {
			token.ThrowIfCancellationRequested();
			await m.AddReference(token);
		}

		try {
			d.AddReference(token);
			try {
				token.ThrowIfCancellationRequested();
				await asyncAction(d);
			} finally {
				d.RemoveReference();
			}
		} finally {
			if (m != null)
				await m.RemoveReference();
		}
	}

	/// <summary>
	/// The result is returned only after both references have been released in the finally blocks.
	/// </summary>
	public static async Task<TResult> DoWithReferences<TResult>(this MediaDrawing d, Func<MediaDrawing, TResult> func, CancellationToken token = default) {
		var m = d.Media;
		if (m != null) {
			token.ThrowIfCancellationRequested();
			await m.AddReference(token);
		}

		try {
			d.AddReference(token);
			try {
				token.ThrowIfCancellationRequested();
				return func(d);
			} finally {
				d.RemoveReference();
			}
		} finally {
			if (m != null)
				await m.RemoveReference();
		}
	}

	public static async Task<TResult> DoWithReferences<TResult>(this MediaDrawing d, Func<MediaDrawing, Task<TResult>> asyncFunc, CancellationToken token = default) {
		var m = d.Media;
		if (m != null) {
			token.ThrowIfCancellationRequested();
			await m.AddReference(token);
		}

		try {
			d.AddReference(token);
			try {
				token.ThrowIfCancellationRequested();
				return await asyncFunc(d);
			} finally {
				d.RemoveReference();
			}
		} finally {
			if (m != null)
				await m.RemoveReference();
		}
	}

	/// <summary>
	/// Loads the sources of the media drawings, one after another.
	/// </summary>
	public static async Task LoadSources(this IEnumerable<MediaDrawing> drawings, ICanvasContext canvasContext, CancellationToken token = default) {
		foreach (var d in drawings) {
			token.ThrowIfCancellationRequested();
			await d.LoadSource(canvasContext, token);
		}
	}

	/// <summary>
	/// Loads the sources of the drawing, when it is a media drawing, and of the media drawings
	/// under it.
	/// </summary>
	public static Task LoadSources(this CanvasDrawing drawing, ICanvasContext canvasContext, CancellationToken token = default) {
		IEnumerable<MediaDrawing> drawings = drawing.Children.DescendantMediaDrawings;
		if (drawing is MediaDrawing m)
			drawings = drawings.Prepend(m);
		return drawings.LoadSources(canvasContext, token);
	}

	/// <summary>
	/// True while the canvas tool in use magnifies the media (zoom, crop zoom and callout), so the
	/// media is likely to be shown above the resolution its layout needs.
	/// </summary>
	public static bool IsMediaEnhancementLikely(this ICanvasContext canvasContext)
		=> canvasContext.Settings.ToolSettings.Tool is CanvasTool.Zoom or CanvasTool.CropZoom or CanvasTool.Callout;

	/// <summary>
	/// Asks the media brushes of the drawing, and of the media drawings under it, for the resolution
	/// their layout needs, twice that while a magnifying tool is in use; a brush whose media is below
	/// it has the media enhanced (see MediaBrush.EnsureResolution).
	/// </summary>
	public static Task EnhanceChecked(this CanvasDrawing drawing, ICanvasContext canvasContext, CancellationToken token = default) {
		var factor = canvasContext.IsMediaEnhancementLikely() ? 2f : 1f;
		IEnumerable<CanvasDrawing> drawings = drawing.Children.DescendantMediaDrawings;
		foreach (var d in drawings.Prepend(drawing)) {
			token.ThrowIfCancellationRequested();
			if (d.GetFill() is MediaBrush brush && d.TryGetMediaResolution(out var resolution))
				brush.EnsureResolution(resolution * factor);
		}

		return Task.CompletedTask;
	}
}
