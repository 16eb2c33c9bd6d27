/*
 * Free-text prompt dialog that adds only its registration and constructor, keeping
 * PromptDialogViewModel's behaviour unchanged.
 */
namespace OblaRo.ViewModels;

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(ITextPromptDialogViewModel))]
public class TextPromptDialogViewModel : PromptDialogViewModel, ITextPromptDialogViewModel {
  #region Initialization

  public TextPromptDialogViewModel(IViewModelContext viewModelContext) : base(viewModelContext) {
  }
  #endregion
}
