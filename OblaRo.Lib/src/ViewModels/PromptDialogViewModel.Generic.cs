/*
 * Gives a prompt dialog a question text, a caption shown after the input field and a typed value.
 * Each setter goes through Notifier.SetProperty so bindings are told of changes, and derived
 * classes supply the concrete TValue.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Media;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.ViewModels
{
    public abstract class PromptDialogViewModel<TValue> : DialogViewModelBase, IPromptDialogViewModelBase<TValue>
    {
        private string _prompt;
        private string _fieldCaptionAfter;
        private TValue _value;

        /// <summary>
        /// The constructor sets default captions, which derived classes or callers can overwrite
        /// after construction.
        /// </summary>
        public PromptDialogViewModel(IViewModelContext viewModelContext)
            :base(viewModelContext)
        {
            DisplayName = "Prompt";
            Prompt = "Please provide a value:";
            FieldCaptionAfter = string.Empty;
            YesOkCaption = "OK";
        }

        public string Prompt
        {
            get { return _prompt; }
            set { Notifier.SetProperty(ref _prompt, value); }
        }

        public string FieldCaptionAfter
        {
            get { return _fieldCaptionAfter; }
            set { Notifier.SetProperty(ref _fieldCaptionAfter, value); }
        }

        public TValue Value
        {
            get { return _value; }
            set { Notifier.SetProperty(ref _value, value); }
        }
    }
}
