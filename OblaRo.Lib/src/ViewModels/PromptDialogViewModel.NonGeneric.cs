using OblaRo.ViewModels;

namespace OblaRo.ViewModels
{
    public abstract class PromptDialogViewModel : DialogViewModelBase, IPromptDialogViewModel
    {
        private string _prompt;
        private string _fieldCaptionAfter;
        /// <summary>
        /// Starts empty rather than null, so a dialog shown without a preset value binds to an
        /// empty field.
        /// </summary>
        private string _value = string.Empty;
        /// <summary>
        /// By default only OK/Yes and Cancel are shown; No stays hidden until a subclass or caller
        /// turns it on.
        /// </summary>
        private bool _isYesOptionVisible = true;
        private bool _isNoOptionVisible;
        private bool _isCancelOptionVisible = true;

        /// <inheritdoc />
        public PromptDialogViewModel(IViewModelContext viewModelContext) : base(viewModelContext)
        {
            DisplayName = "Prompt";
            Prompt = "Please provide a value:";
            FieldCaptionAfter = string.Empty;
            // The Yes choice is captioned "OK" because a single-value prompt is accepted, not
            // answered yes or no.
            YesOkCaption = "OK";
        }

        /// <summary>
        /// Gets/Sets the prompt text for the dialog.
        /// </summary>
        public string Prompt
        {
            get => _prompt;
            set => Notifier.SetProperty(ref _prompt, value, "Prompt");
        }

        /// <summary>
        /// Gets/Sets the caption to place after the input field.
        /// </summary>
        public string FieldCaptionAfter
        {
            get => _fieldCaptionAfter;
            set => Notifier.SetProperty(ref _fieldCaptionAfter, value, "FieldCaptionAfter");
        }

        /// <summary>
        /// Gets/Sets the value for the dialog.
        /// </summary>
        public string Value
        {
            get => _value;
            // PrepareValue runs before the comparison in SetProperty, so a subclass that
            // normalizes input makes an unchanged cleaned value raise no change notice. Being
            // virtual and called from a setter, an override must not rely on subclass fields that
            // are set only after this base constructor runs.
            set => Notifier.SetProperty(ref _value, PrepareValue(value), "Value");
        }

        /// <summary>
        /// Gets/Sets whether the Yes or OK option is visible.
        /// </summary>
        public bool IsYesOptionVisible
        {
            get => _isYesOptionVisible;
            set => Notifier.SetProperty(ref _isYesOptionVisible, value, "IsYesOptionVisible");
        }

        /// <summary>
        /// Gets/Sets whether the No option is visible.
        /// </summary>
        public bool IsNoOptionVisible
        {
            get => _isNoOptionVisible;
            set => Notifier.SetProperty(ref _isNoOptionVisible, value, "IsNoOptionVisible");
        }

        /// <summary>
        /// Gets/Sets whether the Cancel option is visible.
        /// </summary>
        public bool IsCancelOptionVisible
        {
            get => _isCancelOptionVisible;
            set => Notifier.SetProperty(ref _isCancelOptionVisible, value, "IsCancelOptionVisible");
        }

        /// <summary>
        /// Use this method to cleanup/sanitize the value.
        /// </summary>
        /// <param name="v">The input string.</param>
        protected virtual string PrepareValue(string v) => v;
    }
}
