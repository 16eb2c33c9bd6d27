using System;

namespace OblaRo.Windows.Controls
{
	/// <summary>
	/// Interface for visual elements that contain an item that is also a visual
	/// rendered based on the item config.
    /// </summary>
	/// <typeparam name="TItem">Object type of the item content.</typeparam>
	public interface IItemVisual<TItem>
		where TItem : class
	{
		/// <summary>The item content.</summary>
		TItem Item { get; }

		/// <summary>Canvas context for the visual.</summary>
		OblaRo.Services.ICanvasContext CanvasContext { get; }
	}
}
