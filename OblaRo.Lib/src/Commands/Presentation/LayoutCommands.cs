/*
 * Two layout commands act on the media container of a presentation view model. One returns the
 * container to a single unsplit pane; the other calls ToggleSplitScreen with the horizontal mode
 * and activates the last pane. Both clear IsPaneContentLocked first, register the resulting
 * CanvasChange as an undo action, and report Cancelled when there is no container.
 */
using OblaRo.Drawing;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

//-----------------------------------------------------------------------------------

public interface ILayoutFullCommand : ICommand<IPresentationViewModel> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ILayoutFullCommand))]
public class LayoutFullCommand : PresentationViewModelCommandBase, ILayoutFullCommand
{
   public LayoutFullCommand(ICommandContext commandContext) : base(commandContext)
   {
      this.DisplayName = "Unsplit";
   }
   
   //// .........................................................................

   protected override bool CanExecuteOverride(IPresentationViewModel? viewModel, ICaseContext? caseContext)
   {
      if (viewModel == null)
         return false;
      // A null container makes the lifted comparison null, which is not greater than 1, so the
      // command is disabled.
      return viewModel.Content.MediaContainer?.Panes.Count > 1;
   }

   //// .........................................................................

   protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel,
      ICaseContext? caseContext, IExecutionStatus status)
   {
      MediaContainer? container = viewModel?.Content.MediaContainer;
      if (container == null)
         return Task.FromResult(CommandResult.Cancelled);

      viewModel!.IsPaneContentLocked = false;

      // Read before SetSplitScreenMode changes the mode: a split screen is undone under this
      // command's name, while an unsplit container that still had several panes is recorded as a
      // PanesScrolled action.
      bool isScreenSplit = container.SplitScreenMode != SplitScreenMode.NotSplit;
      CanvasChange change = container.SetSplitScreenMode(SplitScreenMode.NotSplit);
      UserAction action = isScreenSplit ? new(this) : new(UserActionType.PanesScrolled);
      viewModel.AddUndoAction(change, action);

      return Task.FromResult(CommandResult.Completed);
   }
}

//-----------------------------------------------------------------------------------

public interface ILayoutSplitHorizontalCommand : ICommand<IPresentationViewModel> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ILayoutSplitHorizontalCommand))]
public class LayoutSplitHorizontalCommand : PresentationViewModelCommandBase, ILayoutSplitHorizontalCommand
{
   public LayoutSplitHorizontalCommand(ICommandContext commandContext) : base(commandContext)
   {
      this.DisplayName = "Split Horizontal";
   }

   //// .........................................................................

   protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel,
      ICaseContext? caseContext, IExecutionStatus status)
   {
      try
      {
         MediaContainer? container = viewModel?.Content.MediaContainer;
         if (container == null)
            return Task.FromResult(CommandResult.Cancelled);

         viewModel!.IsPaneContentLocked = false;
         CanvasChange change = container.ToggleSplitScreen(SplitScreenMode.SplitHorizontal);
         // Expects at least one pane, with the last one being a MediaPane; otherwise the throw is
         // caught below and returned as a faulted task.
         container.TrySetActivePane((MediaPane)container.Panes.Last());
         viewModel.AddUndoAction(change, this);

         return Task.FromResult(CommandResult.Completed);
      }
      catch (OperationCanceledException e) when (e.CancellationToken == status.CancellationToken)
      {
         return Task.FromCanceled<CommandResult>(e.CancellationToken);
      }
      catch (Exception e)
      {
         return Task.FromException<CommandResult>(e);
      }
   }
}
