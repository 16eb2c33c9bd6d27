/*
 * Lets the user jump to a numbered child of the current L1 by typing its number after a digit
 * hotkey. The command listens for hotkeys that nothing else handled, and a non-zero digit starts a
 * key capture seeded with that digit and limited to digits. When the capture ends, the typed
 * number is joined to the L1 id to form a media id, which is then looked up. A match is shown as a
 * scene of the active script canvas when that canvas holds the same script, and otherwise as plain
 * media. Execution waits on a completion source that the capture callback settles.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Input;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation
{
    public interface IShowPageCommand : ICommand<IHotkey> { }

    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IShowPageCommand))]
    public class ShowPageCommand : PresentationCommandBase<IHotkey>, IShowPageCommand
    {
        private readonly IKeyHookService _keyHookService;
        /// <summary>
        /// Accepts one or more ASCII digits and nothing else, so captured text can normally be
        /// parsed as an integer.
        /// </summary>
        private readonly Regex _intRegex = new Regex(@"^[0-9]+$", RegexOptions.Compiled);

        public ShowPageCommand(IKeyHookService keyHookService, ICommandContext commandContext)
            : base(commandContext)
        {
            DisplayName = "Go to Page";
            Category = CommandCategory.Media;
            _keyHookService = keyHookService;
            // Unhandled hotkeys are routed through HandleHotkeyUnhandled into CanExecute and
            // Execute.
            _keyHookService.HotkeyUnhandled += HandleHotkeyUnhandled;
            IsHotkeyReadOnly = true;
        }

        protected override bool CanExecuteOverride(IHotkey key, ICaseContext caseContext)
        {
            if (_keyHookService.IsCapturing)
            {
                return false;
            }

            if (key == null || !key.TryGetDigit(out int digit) || digit == 0)
            {
                return false;
            }

            if (!TryGetPresentationViewModel(out IPresentationViewModel viewModel))
            {
                return false;
            }

            Page page = viewModel.Content.ActiveRecordSet.MediaSourceRecord as Page;
            IScriptRecord script = (viewModel.Content.ActiveCanvas as IScriptCanvas)?.Script;

            // Availability only needs a page as media source or a script on the canvas; whether a
            // jump target really exists is decided later by GetGoToTarget.
            return page != null || script != null;
        }

        protected override async Task<CommandResult> ExecuteOverride(IHotkey key, ICaseContext caseContext, IExecutionStatus status)
        {
            if (!TryGetPresentationViewModel(out IPresentationViewModel viewModel))
            {
                return CommandResult.Cancelled;
            }

            if (viewModel == null || key == null || !key.TryGetDigit(out int digit) || digit == 0)
            {
                return CommandResult.Cancelled;
            }

            IParentMediaRecord target = GetGoToTarget(viewModel, out string label);
            if (target == null)
            {
                return CommandResult.Cancelled;
            }

            // The capture callback runs later, so this source bridges it back into the command. A
            // set result lets the command complete, a cancellation makes the await throw, and an
            // exception set by the callback is rethrown here.
            var tcs = new TaskCompletionSource();
            KeyHookCaptureOptions options = new KeyHookCaptureOptions
            {
                Caption = label ?? string.Empty,
                InitialValue = digit.ToString(),
                Filter = _intRegex,
                HideFeedbackInPresentation = viewModel is not IPresentationDisplayViewModel
            };

            _keyHookService.BeginCapture(
                key => { KeyCaptureComplete(key, target, viewModel, tcs, caseContext); },
                options);

            await tcs.Task;
            return CommandResult.Completed;
        }

        private IParentMediaRecord GetGoToTarget(IPresentationViewModel viewModel, out string label)
        {
            MediaRecordSet active = GetActiveMediaRecord(viewModel);

            bool isPageScene = active.MediaRecord?.FindL2Media() is Page;
            // Media and timeline scenes, and designation scenes whose media is not on a page, jump
            // among siblings through the scene's parent. Media on a page jumps through the media
            // source's parent. Any other case gives no target, so execution cancels.
            if (active.SceneRecord is MediaScene or TimelineScene ||
                (active.SceneRecord is DesignationScene && !isPageScene))
            {
                label = "Go to";
                return active.SceneRecord?.Parent;
            }

            if (active.MediaRecord?.FindL2Media() is Page)
            {
                label = "Go to Page";
                return active.MediaSourceRecord?.Parent;
            }

            label = null;
            return null;
        }

        private void HandleHotkeyUnhandled(object sender, HotkeyEventArgs e)
        {
            // The event is marked handled only when the command can run; Execute then runs without
            // being awaited, and its faults are logged.
            if (CanExecute(e.Hotkey))
            {
                e.IsHandled = true;
                Execute(e.Hotkey).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
            }
        }

        private void KeyCaptureComplete(string key, IParentMediaRecord parent, IPresentationViewModel viewModel, TaskCompletionSource tcs, ICaseContext caseContext)
        {
            // An empty or whitespace result means the capture ended without a number and is
            // treated as a cancellation.
            if (string.IsNullOrWhiteSpace(key))
            {
                tcs.TrySetCanceled();
                return;
            }

            if (!int.TryParse(key, out int childBarcodeId))
            {
                Log.Warning("Key capture regex seems to have failed at its job...",
                    LogAspect.Command_Hotkey);

                CommandContext.Messenger.Notify($"Invalid media ID: \"{key}\"");
                tcs.TrySetCanceled();
                return;
            }

            IL1Media l1 = parent as IL1Media;
            // The target must be an L1, because its id forms the first part of the media id.
            Guard.IsNotNull(l1, nameof(l1));
            // Lookup and display run on a background task; each path sets the completion source,
            // directly or through the catch blocks, so the awaiting command finishes.
            Task.Run(async () =>
            {
                try
                {
                    IMediaRecord child;
                    using (IRepositoryReadContext repo = await caseContext.Repository.OpenRead())
                    {
                        // For example, typing 4 then 2 under an L1 whose id is X builds the media
                        // id "X.42", and the first record found for it is used.
                        string childBarcode = $"{l1.Id}.{childBarcodeId}";
                        IReadOnlyArray<IMediaRecord> children = await repo.FindByMediaId(childBarcode);
                        child = children.FirstOrDefault();
                        if (child == null)
                        {
                            CommandContext.Messenger.Notify($"Media not found: \"{childBarcode}\"");
                            tcs.TrySetCanceled();
                            return;
                        }

                        IScriptRecord script = l1 as MediaScript ?? l1 as TimelineScript as IScriptRecord;
                        if (script != null)
                        {
                            Canvas canvas = viewModel.Content.ActiveCanvas;
                            if (canvas is ScriptCanvas sc)
                            {
                                // When the canvas already shows this script, the child is shown by
                                // its index among the script's children, which are loaded first if
                                // there are none. A child not among them shows nothing, yet the
                                // command still counts as done.
                                if (sc.Script?.IsEquivalent(script) ?? false)
                                {
                                    if (sc.Script.ChildCount == 0)
                                    {
                                        await sc.Script.LoadChildren(repo);
                                    }

                                    int index = sc.Script.Children.ReadOnly.IndexOfEquivalent(child);
                                    if (index >= 0)
                                    {
                                        CanvasChange change = await sc.ShowScene(index);
                                        viewModel.AddUndoAction(change, new UserAction(UserActionType.MediaShown, child.Barcode)); 
                                        CommandContext.Messenger.Notify($"Showing \"{child.Barcode}\"");
                                    }
                                }

                                tcs.TrySetResult();
                                return;
                            }
                        }
                    }

                    // Reached when the L1 is not a script or the active canvas is not a script
                    // canvas, so the found record is shown as plain media.
                    CanvasChange ch = await ShowMedia(child, viewModel);
                    viewModel.AddUndoAction(ch, new UserAction(UserActionType.MediaShown, child.Barcode));
                    CommandContext.Messenger.Notify($"Showing \"{child.Barcode}\"");
                    tcs.TrySetResult();
                }
                catch (OperationCanceledException)
                {
                    tcs.TrySetCanceled();
                }
                catch (Exception e)
                {
                    tcs.TrySetException(e);
                }
            }).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }
    }
}
