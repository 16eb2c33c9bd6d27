namespace OblaRo.ViewModels.Designations;

/// <summary>
/// The canvas context the designation editor draws with: one context shared by the editor's
/// canvases, sized to the designation video.
/// </summary>
public interface IDesignationEditorContext : ICanvasViewModelContext
{
}
