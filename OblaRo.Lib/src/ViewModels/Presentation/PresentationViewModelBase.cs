/*
 * Holds the shared view-model state for a presentation canvas view. It binds UI flags to the
 * application's presentation settings and keeps change notifications in step. The toolbar and
 * status-bar position flags work as radio groups: each setter writes one position into settings
 * and re-notifies every flag in its group. Settings and callout style option events are subscribed
 * when the view attaches and released when it detaches. The first three callout style options are
 * copied into bindable slots when the view appears. The Changed event of the display the
 * presentation is shown on is rewired whenever ShownOn changes, and it routes into the
 * OnDisplayChanged hook.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;

using OblaRo.Collections;
using OblaRo.Commands.Presentation;
using OblaRo.Devices;
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Graphics;
using OblaRo.Spatial;
using OblaRo.Settings;
using OblaRo.Extensions;
using ICanvas = OblaRo.Graphics.ICanvas;

namespace OblaRo.ViewModels.Presentation;

public abstract class PresentationViewModelBase
   : CanvasViewModel, IPresentationViewModel
{
   /// <summary>
   /// Only the ShownOn setter writes this field, so it always holds the one display whose Changed
   /// event is subscribed, and the setter can unhook it.
   /// </summary>
   private IDisplay _display;
   /// <summary>
   /// These slots copy the first three entries of the callout style options collection.
   /// RefreshCalloutStyleOptions fills them and sets a slot to null when the collection has no
   /// entry for it.
   /// </summary>
   private Option<CalloutAnnotationSettings> _calloutStyleOption1;
   private Option<CalloutAnnotationSettings> _calloutStyleOption2;
   private Option<CalloutAnnotationSettings> _calloutStyleOption3;

   /// <summary>
   /// The parameter is created once per view model and the same instance is returned on every read.
   /// </summary>
   public IStopPresentingCommandParameter StopPresentingNowCommandParameter { get; } =
      new StopPresentingCommandParameter { DoNotBlankFirst = true };

   protected PresentationViewModelBase
   (
      ICanvasList content,
      ICanvas canvas,
      IRenderer renderer,
      IPresentationContext presentationContext
   )
      : base(content, canvas, renderer, presentationContext)
   {
   }

   public PresentationSettings Settings => OblaRoContext.AppSettings.Presentation;

   public virtual IPresentationToolbarSettings ToolbarSettings =>
      Settings.PresentationToolbarSettings;

   public new IPresentationContextualMenuViewModel ContextualMenuModel =>
      (IPresentationContextualMenuViewModel)base.ContextualMenuModel;

   public ICanvasViewModel PresentationModel => this;

   public IPresentationContext PresentationContext => (IPresentationContext)CanvasContext;

   public new IPresentationContext ViewModelContext =>
      (IPresentationContext)base.ViewModelContext;

   public CanvasToolSettings ToolSettings => OblaRoContext.AppSettings.Presentation.ToolSettings;

   /// <summary>
   /// Falls back to CanvasTool.None when ToolSettings is null, so CanAddAnnotation is then decided
   /// for None.
   /// </summary>
   public CanvasTool ActiveTool => ToolSettings?.Tool ?? CanvasTool.None;

   public bool CanAddAnnotation => ActiveTool.IsAnnotationTool();

   public IDisplay ShownOn
   {
      get => _display;
      set
      {
         // Stops when SetProperty returns false, so assigning the same display neither rewires
         // Changed handlers nor runs OnDisplayChanged.
         if (!Notifier.SetProperty(ref _display, value, out var previous, true, nameof(ShownOn)))
            return;

         // Unhooking the previous display first stops a replaced display from still calling
         // HandleDisplayChanged on this view model.
         if (previous is not null)
            previous.Changed -= HandleDisplayChanged;

         if (value is not null)
            value.Changed += HandleDisplayChanged;

         // OnDisplayChanged runs after the new handler is attached, so overrides already see the
         // new display in ShownOn.
         OnDisplayChanged();
         OnPropertyChanged(nameof(ShownOn));
      }
   }

   public Aspect Aspect => Settings.Aspect;

   public bool IsToolbarPositionTop
   {
      get => ToolbarSettings.Position == Side.Top;
      set
      {
         // Assigning false is ignored, and so is assigning true when the toolbar is already at the
         // top. Both flags are re-notified because they read the same Position: moving from Bottom
         // to Top also flips IsToolbarPositionBottom from true to false.
         if (value && !IsToolbarPositionTop)
         {
            ToolbarSettings.Position = Side.Top;
            OnPropertyChanged(nameof(IsToolbarPositionTop));
            OnPropertyChanged(nameof(IsToolbarPositionBottom));
         }
      }
   }

   public bool IsToolbarPositionBottom
   {
      get => ToolbarSettings.Position == Side.Bottom;
      set
      {
         // Works like IsToolbarPositionTop: only a true assignment that actually changes Position
         // writes it.
         if (value && !IsToolbarPositionBottom)
         {
            ToolbarSettings.Position = Side.Bottom;
            OnPropertyChanged(nameof(IsToolbarPositionTop));
            OnPropertyChanged(nameof(IsToolbarPositionBottom));
         }
      }
   }

   public bool IsStatusBarPositionTopLeft
   {
      get => Settings.StatusBarSettings.Position == StatusBarPosition.TopLeft;
      set
      {
         // As with the toolbar flags, false is ignored. A true assignment replaces the single
         // stored position, so all six flags are re-notified, because the flag that was true
         // before is now false.
         if (value && !IsStatusBarPositionTopLeft)
         {
            Settings.StatusBarSettings.Position = StatusBarPosition.TopLeft;
            NotifyStatusBarPositionChanged();
         }
      }
   }

   public bool IsStatusBarPositionTopCenter
   {
      get => Settings.StatusBarSettings.Position == StatusBarPosition.TopCenter;
      set
      {
         if (value && !IsStatusBarPositionTopCenter)
         {
            Settings.StatusBarSettings.Position = StatusBarPosition.TopCenter;
            NotifyStatusBarPositionChanged();
         }
      }
   }

   public bool IsStatusBarPositionTopRight
   {
      get => Settings.StatusBarSettings.Position == StatusBarPosition.TopRight;
      set
      {
         if (value && !IsStatusBarPositionTopRight)
         {
            Settings.StatusBarSettings.Position = StatusBarPosition.TopRight;
            NotifyStatusBarPositionChanged();
         }
      }
   }

   public bool IsStatusBarPositionBottomLeft
   {
      get => Settings.StatusBarSettings.Position == StatusBarPosition.BottomLeft;
      set
      {
         if (value && !IsStatusBarPositionBottomLeft)
         {
            Settings.StatusBarSettings.Position = StatusBarPosition.BottomLeft;
            NotifyStatusBarPositionChanged();
         }
      }
   }

   public bool IsStatusBarPositionBottomCenter
   {
      get => Settings.StatusBarSettings.Position == StatusBarPosition.BottomCenter;
      set
      {
         if (value && !IsStatusBarPositionBottomCenter)
         {
            Settings.StatusBarSettings.Position = StatusBarPosition.BottomCenter;
            NotifyStatusBarPositionChanged();
         }
      }
   }

   public bool IsStatusBarPositionBottomRight
   {
      get => Settings.StatusBarSettings.Position == StatusBarPosition.BottomRight;
      set
      {
         if (value && !IsStatusBarPositionBottomRight)
         {
            Settings.StatusBarSettings.Position = StatusBarPosition.BottomRight;
            NotifyStatusBarPositionChanged();
         }
      }
   }

   public Option<CalloutAnnotationSettings> CalloutStyleOption1
   {
      get => _calloutStyleOption1;
      set
      {
         if (!Notifier.SetProperty(ref _calloutStyleOption1, value, out _, true, nameof(CalloutStyleOption1)))
            return;

         // HasCalloutStyleOption1 is derived from this slot, so it is re-raised whenever the slot
         // changes; the other two slots follow the same pattern.
         OnPropertyChanged(nameof(HasCalloutStyleOption1));
         OnPropertyChanged(nameof(CalloutStyleOption1));
      }
   }

   public Option<CalloutAnnotationSettings> CalloutStyleOption2
   {
      get => _calloutStyleOption2;
      set
      {
         if (!Notifier.SetProperty(ref _calloutStyleOption2, value, out _, true, nameof(CalloutStyleOption2)))
            return;

         OnPropertyChanged(nameof(HasCalloutStyleOption2));
         OnPropertyChanged(nameof(CalloutStyleOption2));
      }
   }

   public Option<CalloutAnnotationSettings> CalloutStyleOption3
   {
      get => _calloutStyleOption3;
      set
      {
         if (!Notifier.SetProperty(ref _calloutStyleOption3, value, out _, true, nameof(CalloutStyleOption3)))
            return;

         OnPropertyChanged(nameof(HasCalloutStyleOption3));
         OnPropertyChanged(nameof(CalloutStyleOption3));
      }
   }

   /// <summary>
   /// True while the slot holds an entry. With fewer than three options in the collection, the
   /// unused slots are null and their Has flags are false.
   /// </summary>
   public bool HasCalloutStyleOption1 => CalloutStyleOption1 != null;

   public bool HasCalloutStyleOption2 => CalloutStyleOption2 != null;

   public bool HasCalloutStyleOption3 => CalloutStyleOption3 != null;

   public override bool IsInputFocusable => true;

   public virtual void ResetToolbarToDefault()
   {
      ToolbarSettings.SetDefaults();
   }

   /// <summary>
   /// Copies the chosen style's settings into the active callout settings. When style.Value is
   /// null, nothing is copied.
   /// </summary>
   public void SetCalloutStyle(Option<CalloutAnnotationSettings> style) =>
      style.Value?.CopyTo(Settings.ToolSettings.CalloutSettings, true);

   public void SetPresentationTool(CanvasTool tool) =>
      Settings.ToolSettings.Tool = tool;

   /// <summary>
   /// The base does nothing; derived presentations override it to react to a mode change.
   /// </summary>
   public virtual void SetPresentationMode(PresentationMode mode)
   {
   }

   public void SetToolbarScale(float scale) =>
      ToolbarSettings.UIScale = scale;

   public void SetToolbarPosition(Side position) =>
      ToolbarSettings.Position = position;

   public async Task SplitVertical()
   {
      // Does nothing while the pane content is locked. Otherwise it runs the vertical split layout
      // command against this view model.
      if (!IsPaneContentLocked)
         await Commands.Presentation.LayoutSplitVertical.Execute(this);
   }

   /// <summary>
   /// Both ranges come from the content timeline's cue range, and view is a new range with the same
   /// begin and end. The method always reports success: a cue range of 10–40 gives 10–40 for both
   /// active and view.
   /// </summary>
   protected override bool TryGetTimelineRanges(out TimeRange active, out TimeRange view)
   {
      var timeline = Content.Timeline;

      active = timeline.CueRange;
      var begin = active.Begin;
      var end = active.End;
      view = new(begin, end);

      return true;
   }

   protected override void OnViewAttached()
   {
      base.OnViewAttached();

      // The contextual menu is enabled only when one exists.
      if (ContextualMenuModel is {} menu)
         menu.IsEnabled = true;

      // Aspect is re-raised so the newly attached view reads the current setting.
      OnPropertyChanged(nameof(Aspect));

      // Each handler added here is removed in OnViewDetached, so repeated attach and detach cycles
      // leave at most one subscription each.
      Settings.PropertyChanged += HandlePresentationSettingsChanged;
      Settings.ToolSettings.CalloutSettings.StyleOptions.ItemsChanged +=
         HandleCalloutStyleOptionsChanged;
   }

   protected override void OnViewDetached()
   {
      // Handlers are removed before base.OnViewDetached runs, the reverse of attach, where they
      // are added after base.
      Settings.PropertyChanged -= HandlePresentationSettingsChanged;
      Settings.ToolSettings.CalloutSettings.StyleOptions.ItemsChanged -=
         HandleCalloutStyleOptionsChanged;

      base.OnViewDetached();
   }

   protected override void OnViewAppeared()
   {
      // Options are read here, before base runs, so the three slots match the collection when the
      // view appears. Later edits arrive through HandleCalloutStyleOptionsChanged.
      RefreshCalloutStyleOptions();
      base.OnViewAppeared();
   }

   protected override void OnViewDisappeared()
   {
      base.OnViewDisappeared();
   }

   protected override void OnContentChanged
   (
      IReadOnlyArray<CanvasDrawing> added,
      IReadOnlyArray<CanvasDrawing> removed
   )
   {
      base.OnContentChanged(added, removed);
      // Aspect is re-raised after a content change so bindings read it again.
      OnPropertyChanged(nameof(Aspect));
   }

   protected virtual void OnDisplayChanged()
   {
   }

   /// <summary>
   /// Only an Aspect change is forwarded as a view-model notification. Overrides can handle other
   /// settings properties and should call base to keep Aspect in sync.
   /// </summary>
   protected virtual void OnPresentationSettingsChanged(PropertyChangedEventArgs e)
   {
      if (e.PropertyName is nameof(Settings.Aspect))
         OnPropertyChanged(nameof(Aspect));
   }

   private void NotifyStatusBarPositionChanged()
   {
      OnPropertyChanged(nameof(IsStatusBarPositionTopLeft));
      OnPropertyChanged(nameof(IsStatusBarPositionTopCenter));
      OnPropertyChanged(nameof(IsStatusBarPositionTopRight));
      OnPropertyChanged(nameof(IsStatusBarPositionBottomLeft));
      OnPropertyChanged(nameof(IsStatusBarPositionBottomCenter));
      OnPropertyChanged(nameof(IsStatusBarPositionBottomRight));
   }

   private void RefreshCalloutStyleOptions()
   {
      var opts = Settings.ToolSettings.CalloutSettings.StyleOptions.ReadOnly;
      // Each slot takes the entry at its index, or null when the collection is shorter. With two
      // options, slots 1 and 2 are filled and slot 3 becomes null, which turns
      // HasCalloutStyleOption3 false.
      CalloutStyleOption1 = opts.Count >= 1 ? opts[0] : null;
      CalloutStyleOption2 = opts.Count >= 2 ? opts[1] : null;
      CalloutStyleOption3 = opts.Count >= 3 ? opts[2] : null;
   }

   private void HandleCalloutStyleOptionsChanged
   (
      object sender,
      CollectionChangeEventArgs<Option<CalloutAnnotationSettings>> e
   )
   {
      RefreshCalloutStyleOptions();
   }

   /// <summary>
   /// Display change events go to the same hook that the ShownOn setter calls.
   /// </summary>
   private void HandleDisplayChanged(object sender, EventArgs e) =>
      OnDisplayChanged();

   private void HandlePresentationSettingsChanged
   (
      object sender,
      PropertyChangedEventArgs e
   ) =>
      OnPresentationSettingsChanged(e);
}
