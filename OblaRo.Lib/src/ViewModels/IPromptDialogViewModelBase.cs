/*
 * Prompt dialog model with prompt text, a trailing caption and a typed value.
 */
namespace OblaRo.ViewModels {
    public interface IPromptDialogViewModelBase<TValue> : IDialogViewModel {
        string Prompt { get; set; }
        string FieldCaptionAfter { get; set; }
        TValue Value { get; set; }
    }
}
