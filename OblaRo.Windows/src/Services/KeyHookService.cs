/*
 * Intercepts keyboard input for every window and routes it either into a text capture session or
 * to hotkeyed commands. Bind registers class-level PreviewKeyDown and PreviewTextInput handlers.
 * Both handlers build a WindowsHotkey, filter it through IsHotKeyEnabled and pass it to OnKeyDown.
 * While a capture started by BeginCapture is active, Backspace, Return, Escape and character keys
 * edit or finish the Captured buffer. Keys the capture does not consume go to a matching
 * executable command and, failing that, to the HotkeyUnhandled event. The buffer is read and
 * written under SyncLock, and EndCapture hands its value to the callback before resetting state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;
using OblaRo.Windows.Controls;
using OblaRo.Windows.Views.MediaTrees;

using KeyStates = System.Windows.Input.KeyStates;
using ICommand = OblaRo.Commands.ICommand;
using OblaRo.ViewModels.MediaTrees;
using OblaRo.Views.MediaTrees;
using OblaRo.Controls;

namespace OblaRo.Windows.Services
{
    [ServiceRegistration(ServiceInstanceScope.Singleton, typeof(IKeyHookService))]
    public class KeyHookService : ObservableObject, IKeyHookService
    {
        #region Fields

        /// <summary>
        /// Resolved only when Commands is first read, so constructing this singleton does not build
        /// the command set.
        /// </summary>
        private readonly Lazy<ICommands>                 _commands;
        private readonly Lazy<INavigationService>        _navigationService;
        /// <summary>
        /// Backing store for Captured, accessed under SyncLock; its capacity of 100 matches the
        /// 100-character cap the Captured setter enforces.
        /// </summary>
        private readonly StringBuilder                   _capture        = new StringBuilder(100);
        /// <summary>
        /// Set by BeginCapture and invoked by EndCapture with the final text, then cleared.
        /// </summary>
        private          KeyHookCaptureComplete          _captureCallback;
        /// <summary>
        /// Optional pattern that the buffer plus each new character must match; null accepts any
        /// character.
        /// </summary>
        private          Regex                           _captureFilter;
        private          string                          _captureLabel   = string.Empty;
        private          string                          _capturePlaceholder = string.Empty;
        private          bool                            _isCapturing;
        private          bool                            _isCapturingForPresentation;
        private          bool                            _hasCaptured;
        
        #endregion
    
        #region Constructors/Destructor

        public KeyHookService(Lazy<ICommands> commands, Lazy<INavigationService> navigationService, IWindowsOblaRoContext oblaRoContext)
        {
            _navigationService= navigationService;
            OblaRoContext      = oblaRoContext;
            _commands         = commands;
        }

        #endregion
        
        #region IKeyHookService Members

        /// <inheritdoc />
        public event EventHandler<HotkeyEventArgs> HotkeyUnhandled;
        
        /// <inheritdoc />
        /// <exception cref="InvalidOperationException">A capture is already active.</exception>
        public void BeginCapture(KeyHookCaptureComplete callback, KeyHookCaptureOptions options = null)
        {
            // Only one capture can be active at a time; a second BeginCapture before EndCapture or
            // CancelCapture throws.
            if (IsCapturing)
                throw new InvalidOperationException();

            Log.Info($"Begin key capture: '{options?.Caption ?? "(none)"}'...");

            CaptureLabel      = options?.Caption ?? string.Empty;
            CapturePlaceholder = options?.Placeholder ?? string.Empty;
            // A null InitialValue clears any text left from before, and a value of 100 or more
            // characters is cut to 100 by the Captured setter.
            Captured          = options?.InitialValue;
            _captureCallback  = callback;
            _captureFilter    = options?.Filter;
            IsCapturing       = true;
            // Presentation feedback is on unless the options explicitly set
            // HideFeedbackInPresentation to true; with no options at all it is on.
            IsCapturingForPresentation = (options?.HideFeedbackInPresentation != true);
        }

        /// <inheritdoc />
        /// <exception cref="InvalidOperationException">A capture was not active.</exception>
        public string EndCapture()
        {
            if (!IsCapturing)
                throw new InvalidOperationException();
            
            // Read before anything is cleared; the Captured getter never returns null, so a
            // cancelled capture yields an empty string.
            string captured = Captured;
            
            // The callback runs while IsCapturing is still true, so a BeginCapture from inside it
            // would throw.
            _captureCallback.Invoke(captured);

            _captureCallback  = null;
            _captureFilter    = null;
            Captured          = null;

            // Empty or whitespace-only text is logged as cancelled, whether it came from Escape or
            // from Return on an empty buffer.
            if (string.IsNullOrWhiteSpace(captured))
                Log.Info($"End key capture: '{CaptureLabel ?? "(none)"}': (cancelled)");
            else
                Log.Info($"End key capture: '{CaptureLabel ?? "(none)"}': '{captured}'");

            // IsCapturing is cleared last, after the callback and the log, so listeners reacting
            // to it already see an empty buffer.
            IsCapturing = false;
            IsCapturingForPresentation = false;
            return captured;
        }

        /// <inheritdoc />
        public void CancelCapture()
        {
            if (!IsCapturing)
                return;
            
            // Clearing first makes EndCapture pass an empty string to the callback, which is how a
            // cancel is reported.
            Captured = null;

            EndCapture();
        }

        /// <inheritdoc />
        public void Bind()
        {
            // Class handlers fire for every Window instance, and the Preview (tunnelling) events
            // let this service see keys before the focused control does; setting Handled stops the
            // key from reaching that control.
            EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewKeyDownEvent, new RoutedEventHandler(HandleKeyDown));
            EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewTextInputEvent, new RoutedEventHandler(HandleTextInput));
        }

        /// <inheritdoc />
        public void Unbind()
        {
            
        }

        #endregion
        
        #region TreeListBoxItem Logic

        /// <summary>
        /// Handles the text input event of key hooks in OblaRo.
        /// </summary>
        /// <param name="sender"> The sender.</param>
        /// <param name="e"> The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void HandleTextInput(object sender, RoutedEventArgs e)
        {
            // Text input carries a composed string rather than a Key, so the hotkey is built from
            // the text; the view model comes from the DataContext of the window's root content.
            var args     = (TextCompositionEventArgs) e;
            var hotkey   = new WindowsHotkey(args.Text);
            var viewMdl  = ((sender as Window)?.Content as FrameworkElement)?.DataContext as IViewModel;

            if (!IsHotKeyEnabled(viewMdl, hotkey))
                return;
            
            // Text input has no key state, so it is always treated as a press.
            e.Handled = OnKeyDown(viewMdl, hotkey, KeyStates.Down);
        }

        /// <summary>
        /// Handles the key hooks in OblaRo.
        /// </summary>
        /// <param name="sender"> The sender.</param>
        /// <param name="e"> The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void HandleKeyDown(object sender, RoutedEventArgs e)
        {
            var args     = (KeyEventArgs) e;
            var hotkey   = new WindowsHotkey(args);
            var viewMdl  = ((sender as Window)?.Content as FrameworkElement)?.DataContext as IViewModel;

            if (!IsHotKeyEnabled(viewMdl, hotkey))
                return;
            
            // The real key state is passed so OnKeyDown can ignore events whose key is not down.
            e.Handled = OnKeyDown(viewMdl, hotkey, args.KeyStates);
        }

        /// <summary>
        /// Instance keys pressed.
        /// </summary>
        /// <param name="sender">      Sender.</param>
        /// <param name="hotkey">      Hotkey.</param>
        /// <param name="states"> Key states.</param>
        /// <returns>Whether the key event has been consumed.</returns>
        private bool OnKeyDown(IViewModel sender, WindowsHotkey hotkey, KeyStates states)
        {
            bool handled = false;
            
            // Events without the Down flag consume nothing and reach no command.
            if (!states.HasFlag(KeyStates.Down))
                return false;
            
            switch(hotkey.Key)
            {
                case Key.Back:
                    if (IsCapturing)
                    {
                        using (TimedLocker.Lock(SyncLock))
                        {
                            // Removes one trailing character per Backspace, e.g. "abc" becomes
                            // "ab"; on an empty buffer nothing changes, but the key is still
                            // consumed.
                            string current = Captured ?? string.Empty;

                            if (current.Length > 0)
                            {
                                Captured = current.Substring(0, current.Length - 1);
                            }

                            // HasCaptured is notified again even when the buffer was already empty
                            // and Captured did not change.
                            OnPropertyChanged(nameof(HasCaptured));
                        }

                        handled = true;
                    }
                    break;

                // Return finishes the capture and hands the current text to the callback.
                case Key.Return:
                    if (IsCapturing)
                    {
                        EndCapture();
                        handled = true;
                    }
                    break;

                // Escape clears the text and then ends the capture, so the callback receives an
                // empty string.
                case Key.Escape:
                    if (IsCapturing)
                    {
                        CancelCapture();
                        handled = true;
                    }
                    break;

                default:
                    // Only keys that map to a character extend the buffer; other keys during a
                    // capture fall through to the command lookup below.
                    if (IsCapturing && hotkey.Key.TryGetChar(out char ch))
                    {
                        using (TimedLocker.Lock(SyncLock))
                        {
                            string updated = Captured + ch;

                            // A filter mismatch clears the whole buffer, not just the new
                            // character: with a filter of ^\d+$, "12" plus 'a' gives "12a", which
                            // fails, so the text becomes empty. With no filter the comparison is
                            // null == false, which is false, so the character is kept.
                            if (_captureFilter?.IsMatch(updated) == false)
                                Captured = null;
                            else
                                Captured = updated;
                        }

                        // The key counts as consumed even when the filter reset the text.
                        handled = true;
                    }
                    break;
            }
            
            // Keys consumed by the capture and hotkeys that are not valid never reach commands or
            // the event.
            if (handled || !hotkey.IsValid)
                return handled;

            // Command hotkeys take precedence; HotkeyUnhandled only sees keys that no executable
            // command claimed.
            handled = OnCommandHotkey(hotkey);

            if (handled)
                return handled;
            
            var args = new HotkeyEventArgs(hotkey, sender);

            HotkeyUnhandled?.Invoke(this, args);

            // Subscribers consume the key by setting IsHandled on the shared args.
            handled = args.IsHandled;
            
            return handled;
        }

        private bool OnCommandHotkey(WindowsHotkey hotkey)
        {
            // A command qualifies only if it has a Hotkey equivalent to this one and can execute
            // now; a command with no Hotkey is skipped.
            IReadOnlyArray<ICommand> commands = Commands.Hotkeyed.Where(c => (c.Hotkey?.IsEquivalent(hotkey) ?? false) && c.CanExecute()).ToReadOnly();

            if (commands.Count == 0)
                return false;
            
            Log.DebugOut($"Received command hotkey: {hotkey.DisplayName}");

            if (commands.Count > 1)
            {
                // Ties are broken by highest Priority, then Category, then type name; e.g. matches
                // with priorities 5 and 10 run only the one with 10.
                IEnumerable<ICommand>  candidates = commands.OrderByDescending(t => t.Priority).ThenBy(t => t.Category).ThenBy(t => t.GetType().Name).ToReadOnly();
                string                 names      = string.Join(", ", candidates.Select(t => t.DisplayName));

                foreach (ICommand candidate in candidates)
                {
                    // CanExecute is asked again for each candidate in sorted order, and the first
                    // that passes becomes the only command run.
                    if (!candidate.CanExecute())
                        continue;
                    
                    commands = candidate.AsReadOnlyArrayOf();
                    
                    Log.Info($"Prioritized command '{candidate.DisplayName}' for hotkey {hotkey.DisplayName}. Candidates: [{names}]");
                    break;
                }

                // If no candidate passed the recheck, the first of the unsorted matches runs
                // instead, not the top of the sorted order.
                if (commands.Count > 1)
                {
                    Log.Warning($"Auto-selecting first of multiple commands for hotkey {hotkey.DisplayName}: [{names}]");
                    commands = commands[0].AsReadOnlyArrayOf();
                }
            }
            
            // At most one command runs here, and the key is reported as handled whenever any
            // command matched.
            foreach (ICommand command in commands)
                command.Execute();
            
            return true;
        }

        /// <summary>
        /// Decides whether a key may act as a hotkey, given the window's view model and the focused
        /// element; returning false leaves the key to the focused control.
        /// </summary>
        private bool IsHotKeyEnabled(IViewModel sender, WindowsHotkey hotkey)
        {
            // Intercept the Numlock key.
            if (hotkey.Key == Key.NumLock || !hotkey.IsValid)
                return false;

            // Only the main view model and the presentation display view model accept hotkeys;
            // keys in other windows are left alone.
            if (!sender.IsOfAnyType<IMainViewModel, IPresentationDisplayViewModel>())
                return false;
            
            var focused = Keyboard.FocusedElement;

            // A disabled focused element is replaced by its nearest enabled visual ancestor; if
            // there is none, no hotkey fires.
            if (!focused.IsEnabled)
            {
                focused = (focused as DependencyObject)?.FindVisualAncestor<FrameworkElement>(e => e.IsEnabled, false);

                if (focused == null)
                    return false;
            }
            
            // The rules below match with IsAssignableFrom, so subclasses of the listed controls
            // are covered too.
            Type elementType    = focused.GetType();
            
            bool isNarrow       = (hotkey.ModifierKeys == ModifierKeys.None);
            bool isNarrowOrShift= (hotkey.ModifierKeys == ModifierKeys.Shift);
            
            bool isArrow        = hotkey.Key.IsArrowKey();
            bool isString       = hotkey.Key.IsLetterKey() || hotkey.Key.IsDigitKey();
            bool isNotFunction  = !hotkey.Key.IsFunctionKey();
            bool isSpace        = hotkey.Key == Key.Space;

            // With full keyboard navigation on, a bare Space on a focused Button or
            // SplitToggleButton is not a hotkey.
            if (OblaRoContext.AppSettings.UserInterface.IsFullKeyboardNavigationEnabled    &&
                isSpace                                                     &&
                isNarrow                                                    &&
                DisallowSpaceHotkeysWithNoModifiers.Any(t=>t.IsAssignableFrom(elementType)))
                return false;

            // The next two rules apply only when the hotkey-focused view model is one of these
            // three panes and type-to-select is enabled.
            bool isFavoritesOrExplorerOrFileExplorerTabActive   = (NavigationService.HotkeyFocusedViewModel.IsOfAnyType<IMediaSidebarViewModel, IMediaBarViewModel, IFileBrowserViewModel>());
            bool favoritesOrExplorerOrFileExplorerCharHotkeys   = OblaRoContext.AppSettings.MediaBar.IsTypeToSelectEnabled;
                
            if (isFavoritesOrExplorerOrFileExplorerTabActive && favoritesOrExplorerOrFileExplorerCharHotkeys)
            {
                // Bare letters and digits are left to tree list boxes and their items, and bare
                // arrows to media trees and tree lists.
                if (isString    &&
                    isNarrow    &&
                    DisallowAlphanumericHotkeysWithNoModifiers.Any(t=>t.IsAssignableFrom(elementType)))
                    return false;

                if (isArrow    &&
                    isNarrow    &&
                    DisallowArrowHotkeysWithNoModifiers.Any(t=>t.IsAssignableFrom(elementType)))
                    return false;
            }
            
                
            // Any key other than a function key, alone or with only Shift, is left to text boxes,
            // check boxes, menu items and rich text boxes; e.g. Shift+A in a TextBox is not a
            // hotkey, while Ctrl+A or F5 still are.
            if (isNotFunction   &&
                (isNarrow       ||
                 isNarrowOrShift)  &&
                DisallowNonFunctionHotkeysWithNoOrShiftModifier.Any(t=>t.IsAssignableFrom(elementType)))
                return false;
            
            return true;
        }

        /// <summary>
        /// Each of these lists names focused-element types for which one rule in IsHotKeyEnabled
        /// declines the key.
        /// </summary>
        protected Type[] DisallowArrowHotkeysWithNoModifiers { get; } = {
            typeof(MediaTree),
            typeof(TreeListBox),
            typeof(TreeListBoxItem)
        };
        
        protected Type[] DisallowNonFunctionHotkeysWithNoOrShiftModifier { get; } = {
            typeof(TextBox),
            typeof(CheckBox),
            typeof(MenuItem),
            typeof(RichTextBox)
        };
        
        protected Type[] DisallowSpaceHotkeysWithNoModifiers { get; } = {
            typeof(Button),
            typeof(SplitToggleButton)
        };
        
        protected Type[] DisallowAlphanumericHotkeysWithNoModifiers { get; } = {
            typeof(TreeListBox),
            typeof(TreeListBoxItem)
        };

        #endregion

        #region Private Properties

        protected IWindowsOblaRoContext OblaRoContext { get; }
        
        /// <summary>
        /// Gets the commands.
        /// </summary>
        protected ICommands Commands
        {
            get { return _commands.Value; }
        }
    
        /// <summary>
        /// Gets the navigation service.
        /// </summary>
        protected INavigationService NavigationService
        {
            get { return _navigationService.Value; }
        }

        /// <summary>
        /// Gets or sets the currently captured key sequence (if capturing).
        /// </summary>
        public string Captured
        {
            get
            {
                using (TimedLocker.Lock(SyncLock))
                    return _capture.ToString();
            }
            set
            {
                using (TimedLocker.Lock(SyncLock))
                {
                    // Setting the same text returns early and raises no notification.
                    if (_capture.ToString() == value)
                        return;

                    _capture.Clear();

                    if (!string.IsNullOrEmpty(value))
                    {
                        // Text of 100 or more characters keeps only its first 100.
                        if (value.Length >= 100)
                            value = value.Substring(0, 100);

                        _capture.Append(value);
                    }

                    // HasCaptured follows the buffer, so null and empty values both make it false.
                    HasCaptured = _capture.Length > 0;
                }
                
                // Raised outside the lock, and only when the text actually changed.
                OnPropertyChanged();
            }
        }

        public string CaptureLabel
        {
            get { return _captureLabel; }
            private set { Notifier.SetProperty(ref _captureLabel, value); }
        }

        /// <summary>
        /// The text shown while nothing is captured yet, from the capture's options.
        /// </summary>
        public string CapturePlaceholder
        {
            get { return _capturePlaceholder; }
            private set { Notifier.SetProperty(ref _capturePlaceholder, value); }
        }

        /// <summary>
        /// Only BeginCapture and EndCapture change this; CancelCapture clears it through
        /// EndCapture.
        /// </summary>
        public bool IsCapturing
        {
            get { return _isCapturing; }
            private
                 set { Notifier.SetProperty(ref _isCapturing, value); }
        }

        /// <summary>
        /// True from BeginCapture to EndCapture unless the options asked to hide presentation
        /// feedback.
        /// </summary>
        public bool IsCapturingForPresentation
        {
            get { return _isCapturingForPresentation; }
            private
                 set { Notifier.SetProperty(ref _isCapturingForPresentation, value); }
        }

        /// <summary>
        /// Set only by the Captured setter.
        /// </summary>
        public bool HasCaptured
        {
            get { return _hasCaptured; }
            private set { Notifier.SetProperty(ref _hasCaptured, value); }
        }

        #endregion
    }
}
