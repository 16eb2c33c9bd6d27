/*
 * These presentation commands blank or unblank either the active pane or the whole presentation,
 * toggle visibility of the active audiovisual media, and copy the presentation content to the
 * clipboard as an image. Each toggle checks the current state, applies the opposite change and
 * records an undo entry whose name says which way it went. After blanking or unblanking, the two
 * blanking commands move focus to the first selected display, unless the hotkey focus is already
 * on a display. The copy command temporarily raises a shared resolution setting, waits for every
 * media drawing to load, and then restores the setting.
 */
using System.Diagnostics.CodeAnalysis;
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

//-----------------------------------------------------------------------------------

public interface IBlankActivePaneCommand : ICommand<IPresentationViewModel> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IBlankActivePaneCommand))]
public class BlankActivePaneCommand : PresentationViewModelCommandBase, IBlankActivePaneCommand
{
   public BlankActivePaneCommand(ICommandContext commandContext) : base(commandContext)
   {
      this.DisplayName = "Blank Active Pane";
      this.Category = CommandCategory.Presentation;
   }

   //// .........................................................................

   protected override bool CanExecuteOverride(IPresentationViewModel parameter, ICaseContext? caseContext)
   {
      // Always enabled; missing content or a missing target is handled in ExecuteOverride by
      // returning Cancelled.
      return true;
   }

   //// .........................................................................

   protected override async Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel,
      ICaseContext? caseContext, IExecutionStatus status)
   {
      var content = viewModel?.Content;
      if (content == null)
         return CommandResult.Cancelled;
      
      // The default target is the first child of the active pane, but only if that child is a
      // MediaDrawing; otherwise it starts as null.
      CanvasDrawing? target = content.ActivePane?.Children?.FirstOrDefault() as MediaDrawing;
      bool isPresentation = viewModel is IPresentationDisplayViewModel;
      // When a script canvas is showing a DesignationAnimation scene and its container holds no
      // MediaDrawing anywhere below it, the whole active canvas is blanked instead; if such media
      // exists, the pane child chosen above is kept.
      if (content.ActiveCanvas is ScriptCanvas { CurrentScene: DesignationAnimation })
      {
         MediaDrawing? media = content.ActiveCanvas.MediaContainer?.FindDescendants<MediaDrawing>().FirstOrDefault();
         if (media == null)
            target = content.ActiveCanvas;
      }
      
      if (target == null)
         return CommandResult.Cancelled;

      // A blanked target is unblanked and any other target is blanked, so repeated execution
      // alternates between the two states.
      if (content.IsBlanked(target))
      {
         CanvasChange change = content.Unblank(target);
         viewModel!.AddUndoAction(change, new UserAction("Unblank Active Pane"));
      }
      else
      {
         // Blank the active media
         CanvasChange change = await content.Blank(target);
         viewModel!.AddUndoAction(change, new UserAction("Blank Active Pane"));
         // The selection is cleared only after blanking and only for presentation display view
         // models; unblanking leaves it as it is.
         if (isPresentation)
            viewModel.PresentationContext.ClearDrawingSelection();
      }

      // In multiple display configurations, automatically switch to the recently
      // selected / blanked display, but not if the hotkey was clicked on a clicked
      // on a display
      bool hasDisplayFocus = this.CommandContext.NavigationService.HotkeyFocusedViewModel is IPresentationDisplayViewModelBase;
      // Focus moves only for presentation display view models, and goes to the first display whose
      // IsSelected is true; if none is selected, nothing changes.
      if (isPresentation && !hasDisplayFocus)
      {
         IPresentationDisplayViewModelBase? display = viewModel.PresentationContext.Displays.FirstOrDefault(d => d.IsSelected);
         if (display != null)
            await this.CommandContext.NavigationService.SetFocus(display, true);
      }
      
      return CommandResult.Completed;
   }
}

//-----------------------------------------------------------------------------------

public interface IBlankPresentationCommand : ICommand { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IBlankPresentationCommand))]
public class BlankPresentationCommand : Command, IBlankPresentationCommand
{
   public BlankPresentationCommand(ICommandContext commandContext) : base(commandContext)
   {
      this.DisplayName = Properties.Resources.Presentation_Toolbar_Blank;
      this.Category = CommandCategory.Presentation;
   }

   //// .........................................................................

   protected override async Task<CommandResult> ExecuteOverride(IExecutionStatus status)
   {
      var nav = this.CommandContext.NavigationService;
      IPresentationContext pc = nav.Presentation;
      // Outside a presentation nothing is changed, yet the command still reports Completed rather
      // than Cancelled.
      if (pc.IsPresenting)
      {
         // The state check and the toggle act on the presentation content as a whole, and the
         // drawing selection is cleared after every blank.
         if (pc.PresentationContent.IsBlanked())
         {
            CanvasChange change = pc.PresentationContent.Unblank();
            pc.AddUndoAction(change, new UserAction("Unblank Presentation"));
         }
         else
         {
            CanvasChange change = await pc.PresentationContent.Blank();
            pc.AddUndoAction(change, new UserAction("Blank Presentation"));
            pc.ClearDrawingSelection();
         }
         
         // In multiple display configurations, automatically switch to the recently
         // selected / blanked display, but not if the hotkey was clicked on a clicked
         // on a display
         bool hasDisplayFocus = nav.HotkeyFocusedViewModel is IPresentationDisplayViewModelBase;
         // This follows the same focus rule as the active-pane command, without the view-model
         // type check, since only the presentation context is used.
         if (!hasDisplayFocus)
         {
            IPresentationDisplayViewModelBase? display = pc.Displays.FirstOrDefault(d => d.IsSelected);
            if (display != null)
               await nav.SetFocus(display, true);
         }
      }
      return CommandResult.Completed;
   }
}

//-----------------------------------------------------------------------------------

public interface IBlankVideoCommand : ICommand<IPresentationViewModel> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IBlankVideoCommand))]
public class BlankVideoCommand : PresentationViewModelCommandBase, IBlankVideoCommand
{
   public BlankVideoCommand(ICommandContext commandContext) : base(commandContext)
   {
      this.DisplayName = "Blank Video";
      this.Category = CommandCategory.Presentation;
      this.InvalidatesWhen.ActiveMediaChanged = true;
      this.InvalidatesWhen.RecordSelectionChanged = true;
      this.InvalidatesWhen.PlaybackStateChanged = true;
      this.InvalidatesWhen.PresentationModeChanged = true;
      this.Priority = 1;
   }

   //// .........................................................................

   protected override bool CanExecuteOverride(IPresentationViewModel viewModel, ICaseContext? caseContext)
   {
      // Enabled only when the active pane's active media is an AudiovisualDrawing; a null anywhere
      // along the chain yields false.
      return
         viewModel?.ActiveCanvas?.ActivePane?.ActiveMedia is AudiovisualDrawing;
   }

   //// .........................................................................

   protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel,
      ICaseContext? caseContext, IExecutionStatus status)
   {
      return TaskHelper.InvokeAndReturnAsTask(() =>
      {
         MediaDrawing? media = viewModel?.ActiveCanvas?.ActivePane?.ActiveMedia;
         // The media is checked again at execution time; anything other than an audiovisual
         // drawing cancels without changing visibility.
         if (media is not AudiovisualDrawing av)
            return CommandResult.Cancelled;

         bool wasVisible = av.IsVisible;
         av.IsVisible = !wasVisible;
         viewModel!.RefreshContentInfo();

         // The name describes the new state: if the video was visible, wasVisible is true, the
         // video is hidden and the entry reads Hide Video.
         string actionName = !wasVisible ? "Show Video" : "Hide Video";
         // Both closures capture wasVisible: for an initially visible video, the first sets
         // IsVisible back to true and the second sets it to false again.
         viewModel.UndoService.AddAction(
            () => av.IsVisible = wasVisible,
            () => av.IsVisible = !wasVisible,
            new UserAction(actionName));
         
         return CommandResult.Completed;
      });
   }
}

//-----------------------------------------------------------------------------------

public interface ICopyCanvasAsImageCommand : ICommand<IPresentationViewModel> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ICopyCanvasAsImageCommand))]
[SuppressMessage("Performance", "CA1822:Mark members as static")]
public class CopyCanvasAsImageCommand : PresentationViewModelCommandBase, ICopyCanvasAsImageCommand
{
   public CopyCanvasAsImageCommand(ICommandContext commandContext) : base(commandContext)
   {
      this.DisplayName = "Copy Presentation as Image";
      this.DisplayNameMultiLine = "Copy Presentation" + Str.Nl + "as Image";
      this.Category = CommandCategory.Presentation;
      this.IsLongRunning = true;
   }

   //// .........................................................................

   protected override bool CanExecuteOverride(IPresentationViewModel viewModel, ICaseContext? caseContext)
   {
      return true;
   }

   //// .........................................................................

   protected override async Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel,
      ICaseContext? caseContext, IExecutionStatus status)
   {
      ICanvasRenderer? renderer = viewModel?.Content?.Renderer;
      if (viewModel == null || renderer == null)
         return CommandResult.Cancelled;

      var media = viewModel.Content.DescendantMediaDrawings;

      // Force capture to render at presentation resolution to avoid seeing low-res
      // renders after TakeSnapshot.
      int rez = this.CommandContext.AppSettings.Presentation.CaptureVerticalResolution;
      // MinVerticalResolution is a shared app setting raised for the duration of the capture; it
      // is restored when the capture ends, including after an exception or cancellation.
      int originalRez = this.CommandContext.AppSettings.Presentation.MinVerticalResolution;
      // The minimum is raised to the capture resolution. For example, with a capture value of 2160
      // and a minimum of 720, renders are held to at least 2160 until the finally block puts back
      // 720.
      this.CommandContext.AppSettings.Presentation.MinVerticalResolution = rez;
      try
      {
         // Give 1/2 sec for the renderer to start at higher rez
         await Task.Delay(500);
         
         // Wait for all media to load, including non-players such as compositors that
         // are visible while taking a snapshot or looking at the presentation
         await Task.WhenAll(media.Select(m => 
            m.LoadSource(viewModel.PresentationContext, status.CancellationToken)));
         // The copy happens at the capture resolution only after all loads finish; a cancellation
         // or load failure skips the copy and the notification, but the finally block still
         // restores the setting.
         await viewModel.Content.Renderer.CopyToClipboard(rez);
      }
      finally
      {
         this.CommandContext.AppSettings.Presentation.MinVerticalResolution = originalRez;
      }
      // The message tells the presentation's viewer view model apart from any other view model by
      // reference.
      if (viewModel == this.CommandContext.NavigationService.Presentation.Viewer)
         this.CommandContext.Messenger.Notify("Copied viewer content to clipboard."); 
      else
         this.CommandContext.Messenger.Notify("Copied presentation content to clipboard.");
      return CommandResult.Completed;
   }
}
