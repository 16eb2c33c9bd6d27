using OblaRo.Collections;
using OblaRo.Drawing;

namespace OblaRo.ViewModels;

/// <summary>
/// An interface to an item that encapsulates a color.
/// </summary>
public interface IColorViewModel : IItemViewModel<IBoxed<Color>>, ICanAcceptDrop
{
	/// <summary>
	/// Gets or sets the collection of items from which this model is associated.
	/// </summary>
	IList<IColorViewModel> Collection { get; set; }
}
