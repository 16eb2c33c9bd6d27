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
}
