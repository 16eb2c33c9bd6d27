using OblaRo.ViewModels;
using OblaRo.ViewModels.Printing;

namespace OblaRo.Services;

/// <summary>
/// Describes all properties and functions that are common to both OblaRo.UWP's PrintContext and
/// OblaRo.WPF's PrintContext.
/// </summary>
public interface IPrintViewModelContext : ICanvasViewModelContext, IPrintContext {
	/// <summary>
	/// Each call makes a new preview model.
	/// </summary>
	IPrintPreviewViewModel CreatePreviewModel();
}
