/*
 * Drives a modal message box whose buttons, captions, icon, link and apply-to-all option are
 * bindable properties. A new instance is created per dependency. Callers either copy settings from
 * a config object or pass a message and optional labels, then show it through the base ShowDialog.
 * ShowUntilCompleted instead opens the box in the background while a task runs and closes it when
 * the task ends. Setters raise change notifications through Notifier, and the Icon and Link
 * setters also raise the visibility flags derived from them.
 */
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Extensions;
using OblaRo.Properties;
using System;
using System.Threading.Tasks;

namespace OblaRo.ViewModels
{
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IMessageBoxViewModel))]
    public class MessageBoxViewModel : DialogViewModelBase, IMessageBoxViewModel
    {
        #region fields
        /// <summary>
        /// The defaults are an info icon with only the Yes/OK button showing.
        /// </summary>
        private MessageBoxIcon _icon = MessageBoxIcon.Info;
        private bool _isYesOptionVisible = true;
        private bool _isNoOptionVisible;
        private bool _isCancelOptionVisible;
        private string _message = String.Empty;
        private bool _progressBarVisible;
        private string _link = String.Empty;
        private Action? _linkAction;
        private MessageBoxButtonOrder _buttonOrder;
        private bool _isApplyToAllVisible;
        private bool _applyToAll;
        /// <summary>
        /// Marked non-null here because the constructor always assigns the caption.
        /// </summary>
        private string _applyToAllCaption = null!;
        #endregion

        #region ~ctor
        public MessageBoxViewModel(IViewModelContext viewModelContext)
            : base(viewModelContext)
        {
            // Setting Title writes DisplayName, so the base title starts as an empty string
            // instead of null.
            Title = String.Empty;
            NoCaption = Resources.Caption_No;
            CancelCaption = Resources.Caption_Cancel;
            YesOkCaption = Resources.Caption_OK;
            ApplyToAllCaption = "Apply to All";
        }
        #endregion

        #region IMessageBoxViewModel Members

        public void Configure(IMessageBoxConfig config)
        {
            MessageBox.CopyTo(config, this);
        }

        /// <summary>
        /// Labels that are not null show the No and Cancel buttons. A null label leaves their
        /// caption and visibility unchanged rather than hiding them.
        /// </summary>
        public void Configure(string message, string? title = null, string? trueButtonLabel = null, string? falseButton = null, string? nullButton = null)
        {
            Message = message;

            if (title != null)
            {
                Title = title;
            }

            // A missing label resets the first button to the OK caption, even if an earlier call
            // changed it.
            YesOkCaption = trueButtonLabel == null ? Resources.Caption_OK : trueButtonLabel;
            IsYesOptionVisible = true;

            if (falseButton != null)
            {
                NoCaption = falseButton;
                IsNoOptionVisible = true;
            }

            if (nullButton != null)
            {
                CancelCaption = nullButton;
                IsCancelOptionVisible = true;
            }
        }

        public Task<DialogResult> ShowDialog(IMessageBoxConfig config)
        {
            Configure(config);
            return ShowDialog();
        }

        public Task<DialogResult> ShowDialog(string message, string? title = null, string? trueButtonLabel = null, string? falseButton = null, string? nullButton = null, MessageBoxButtonOrder buttonOrder = MessageBoxButtonOrder.CancelNoYes)
        {
            Configure(message, title, trueButtonLabel, falseButton, nullButton);
            // Only this overload sets ButtonOrder. The config overload relies on MessageBox.CopyTo
            // for every value it applies.
            ButtonOrder = buttonOrder;

            return ShowDialog();
        }

        public async Task ShowUntilCompleted(Action action, bool doNotAutoHideButtons = false)
        {
            // The action runs on the thread pool so the dialog can open while it works.
            var task = Task.Run(action);
            await ShowUntilCompleted(task, doNotAutoHideButtons);
        }

        public async Task ShowUntilCompleted(Task task, bool doNotAutoHideButtons = false)
        {
            // By default every button is hidden, so the user cannot dismiss the box before the
            // work finishes.
            if (!doNotAutoHideButtons)
            {
                IsNoOptionVisible = false;
                IsYesOptionVisible = false;
                IsCancelOptionVisible = false;
            }

            // ShowDialog is started but not awaited, so control moves straight on to awaiting the
            // work. Faults from showing the dialog go to HandleFaulted under the
            // background-operation aspect.
            Task.Run(ShowDialog).HandleFaulted(LogAspect.Tasks_BackgroundOperation);

            try
            {
                await task;
            }
            finally
            {
                // The finally block closes the box even when the task fails, and the task's
                // exception then propagates to the caller after closing.
                await TryClose();
            }
        }

        /// <summary>
        /// A custom LinkAction takes precedence; the Link text is opened in the browser only when
        /// no action is set.
        /// </summary>
        public void HandleLink()
        {
            if (LinkAction != null)
            {
                LinkAction();
            }
            else if (Link != null)
            {
                Commands.OpenInBrowser.Execute(Link);
            }
        }

        public bool IsNoOptionVisible
        {
            get { return _isNoOptionVisible; }
            set { Notifier.SetProperty(ref _isNoOptionVisible, value); }
        }

        public bool IsCancelOptionVisible
        {
            get { return _isCancelOptionVisible; }
            set { Notifier.SetProperty(ref _isCancelOptionVisible, value); }
        }

        public bool IsYesOptionVisible
        {
            get { return _isYesOptionVisible; }
            set { Notifier.SetProperty(ref _isYesOptionVisible, value); }
        }

        public bool IsApplyToAllVisible
        {
            get { return _isApplyToAllVisible; }
            set { Notifier.SetProperty(ref _isApplyToAllVisible, value); }
        }

        public MessageBoxIcon Icon
        {
            get { return _icon; }
            set
            {
                // When SetProperty returns false the setter returns without raising the derived
                // icon flags. Otherwise the three flags and Icon are all raised.
                if (!Notifier.SetProperty(ref _icon, value, out _, true)) return;
                OnPropertyChanged(nameof(IsInfoIconVisible));
                OnPropertyChanged(nameof(IsQuestionIconVisible));
                OnPropertyChanged(nameof(IsWarningIconVisible));
                OnPropertyChanged(nameof(Icon));
            }
        }

        public bool IsInfoIconVisible
        {
            get { return Icon == MessageBoxIcon.Info; }
        }

        public bool IsQuestionIconVisible
        {
            get { return Icon == MessageBoxIcon.Question; }
        }

        public bool IsWarningIconVisible
        {
            get { return Icon == MessageBoxIcon.Warning; }
        }

        public string Message
        {
            get { return _message; }
            set { Notifier.SetProperty(ref _message, value); }
        }

        public bool ProgressBarVisible
        {
            get { return _progressBarVisible; }
            set { Notifier.SetProperty(ref _progressBarVisible, value); }
        }

        /// <summary>
        /// Title reads and writes the base DisplayName, giving an empty string when DisplayName is
        /// null.
        /// </summary>
        public string Title
        {
            get { return DisplayName ?? String.Empty; }
            set
            {
                DisplayName = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        /// <summary>
        /// A Link that is empty or only whitespace hides the link.
        /// </summary>
        public bool IsLinkVisible
        {
            get { return !String.IsNullOrWhiteSpace(Link); }
        }

        public string Link
        {
            get { return _link; }
            set
            {
                // IsLinkVisible is raised on every assignment, whatever SetProperty reports.
                Notifier.SetProperty(ref _link, value);
                OnPropertyChanged(nameof(IsLinkVisible));
            }
        }

        public Action? LinkAction
        {
            get { return _linkAction; }
            set { Notifier.SetProperty(ref _linkAction, value); }
        }

        public bool ApplyToAll
        {
            get { return _applyToAll; }
            set { Notifier.SetProperty(ref _applyToAll, value); }
        }

        public string ApplyToAllCaption
        {
            get { return _applyToAllCaption; }
            set { Notifier.SetProperty(ref _applyToAllCaption, value); }
        }

        public MessageBoxButtonOrder ButtonOrder
        {
            get { return _buttonOrder; }
            set { Notifier.SetProperty(ref _buttonOrder, value); }
        }
        #endregion
    }
}
