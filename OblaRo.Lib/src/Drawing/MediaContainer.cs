/*
 * Manages a drawing whose only children are a pane container, listed first, and an overlay
 * container. Its methods cycle the active pane, switch between one full-layout pane and two split
 * panes, and swap the two split panes. The split mode is never stored. It is read back each time
 * from the layouts of the active panes. Mode changes return a CanvasChange that combines each
 * replaced layout with the pane reset.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using System;
using System.Linq;
using OblaRo.Services;
using Fit = OblaRo.Graphics.Layout.Fit;
using HorizontalAlign = OblaRo.Graphics.Layout.HorizontalAlign;
using VerticalAlign = OblaRo.Graphics.Layout.VerticalAlign;

namespace OblaRo.Drawing
{
	public class MediaContainer : DrawingContainer
	{
		public event EventHandler? ActivePaneChanged;

		public MediaContainer(ICanvasContext canvasContext)
			: base(canvasContext)
		{
			// Panes are responsible for drawing their own Mask.
			AutoGenerateMask = false;
			Mask = null;

			ZIndex = -1;
			_ = Children; // Make sure Children is instantiated now so add the panes.

			OverlayContainer = new OverlayContainer(this);
			PaneContainer = new MediaPaneContainer(this);
			Children.SetItems(new CanvasDrawing[] { PaneContainer, OverlayContainer }.AsReadOnlyArray());

			// The pane container's active-pane change is re-raised from this container through
			// PaneContainer_ActivePaneChanged.
			PaneContainer.ActivePaneChanged += PaneContainer_ActivePaneChanged;
		}

		public void RefreshPaneStyle()
		{
			PaneContainer.UpdateStyle();
		}

		public void SetNextPaneActive()
		{
			var activePanes = Panes.ActivePanes;
			if (activePanes.Count == 0)
				return;
			// Wraps forward: with 3 active panes and the active one at index 2, (2 + 1) % 3 = 0
			// selects the first pane. A lookup result of -1 would also select the first pane.
			int index = (activePanes.IndexOfEquivalent(ActivePane) + 1) % activePanes.Count;
			PaneContainer.ActivePane = activePanes[index];
		}

		public void SetPreviousPaneActive()
		{
			var activePanes = Panes.ActivePanes;
			if (activePanes.Count == 0)
				return;
			int index = activePanes.IndexOfEquivalent(ActivePane);
			// A result of 0 or below becomes Count, so the first pane wraps to the last one. With
			// 3 panes, index 0 becomes 3, and (3 - 1) % 3 = 2.
			if (index <= 0)
				index = activePanes.Count; // for correction modulus
			index = (index - 1) % activePanes.Count;
			PaneContainer.ActivePane = activePanes[index];
		}

		/// <summary>
		/// Attempts to reverse the order of layouts in the children.
		/// Returns true if reversed, otherwise false if there are locked panes.
		/// </summary>
		/// <remarks>If there are less than 2 children then new panes are added until there are two.</remarks>
		public bool ReverseSplitPanes()
		{
			if (Panes.HasLockedContent)
				return false;

			// The current SplitScreenMode picks the branch. In NotSplit neither case matches, so
			// nothing changes and true is still returned.
			var activePanes = ActivePanes;

			switch (SplitScreenMode)
			{
				case SplitScreenMode.SplitHorizontal:
					// Keeps at most the first two active panes in reverse order, so [A, B] becomes
					// [B, A]. Panes whose layout has a different type get a fresh split layout.
					var horizontalPanes = new System.Collections.Generic.List<MediaPane>(activePanes.Take(2).Reverse());
					foreach (var pane in horizontalPanes)
						if (pane.Layout is not SplitHorizontalLayout)
							pane.Layout = new SplitHorizontalLayout();

					// With fewer than two active panes, new empty panes are added to fill the
					// pair.
					while (horizontalPanes.Count < 2)
						horizontalPanes.Add(new MediaPane { Layout = new SplitHorizontalLayout() });

					// The change returned by ResetPanes is not kept here, unlike in
					// SetSplitScreenMode.
					Panes.ResetPanes(horizontalPanes.AsReadOnlyArray());
					break;

				case SplitScreenMode.SplitVertical:
					var verticalPanes = new System.Collections.Generic.List<MediaPane>(activePanes.Take(2).Reverse());
					foreach (var pane in verticalPanes)
						if (pane.Layout is not SplitVerticalLayout)
							pane.Layout = new SplitVerticalLayout();

					while (verticalPanes.Count < 2)
						verticalPanes.Add(new MediaPane { Layout = new SplitVerticalLayout() });

					Panes.ResetPanes(verticalPanes.AsReadOnlyArray());
					break;
			}
			return true;
		}

		public CanvasChange SetSplitScreenMode(SplitScreenMode splitScreenMode)
		{
			if (Panes.HasLockedContent)
				return CanvasChange.None;

			// The active panes are read once, before any layout is replaced or the pane list is
			// reset.
			var activePanes = ActivePanes;
			var changes = new System.Collections.Generic.List<CanvasChange>();
			switch (splitScreenMode)
			{
				case SplitScreenMode.SplitHorizontal:
					{
						var splitPanes = new System.Collections.Generic.List<MediaPane>(activePanes.Take(2));
						foreach (var pane in splitPanes)
						{
							if (pane.Layout is not SplitHorizontalLayout)
							{
								// The old layout is captured as a data object before it is
								// replaced, so the recorded change can describe what was there.
								var oldLayout = pane.Layout.ToDataObject();
								pane.Layout = new SplitHorizontalLayout();
								changes.Add(CanvasChange.CreateLayoutChange(pane, oldLayout, null, null));
							}
						}

						// Panes added as padding record no layout change of their own; only the
						// reset change covers them.
						while (splitPanes.Count < 2)
							splitPanes.Add(new MediaPane() { Layout = new SplitHorizontalLayout() });

						var resetChange = Panes.ResetPanes(splitPanes.AsReadOnlyArray());
						changes.Add(resetChange);
						return CanvasChange.Create(changes);
					}
				case SplitScreenMode.SplitVertical:
					{
						var splitPanes = new System.Collections.Generic.List<MediaPane>(activePanes.Take(2));
						foreach (var pane in splitPanes)
						{
							if (pane.Layout is not SplitVerticalLayout)
							{
								var oldLayout = pane.Layout.ToDataObject();
								pane.Layout = new SplitVerticalLayout();
								changes.Add(CanvasChange.CreateLayoutChange(pane, oldLayout, null, null));
							}
						}

						while (splitPanes.Count < 2)
							splitPanes.Add(new MediaPane() { Layout = new SplitVerticalLayout() });

						var resetChange = Panes.ResetPanes(splitPanes.AsReadOnlyArray());
						changes.Add(resetChange);
						return CanvasChange.Create(changes);
					}
				case SplitScreenMode.NotSplit:
					{
						// Picks the one pane to keep. It prefers the active pane if it shows
						// media, then the first active pane with media, then the active pane, then
						// the first active pane, and finally a new full-layout pane. For example,
						// if active pane A is empty and B has media, B is kept.
						var selectedPane = ActivePane;
						if (selectedPane?.ActiveMedia == null)
							selectedPane = activePanes.FirstOrDefault(a => a.ActiveMedia != null) ?? selectedPane;
						selectedPane ??= activePanes.FirstOrDefault() ?? new MediaPane() { Layout = new FullLayout() };
						if (selectedPane.Layout is not FullLayout)
						{
							var oldLayout = selectedPane.Layout.ToDataObject();
							selectedPane.Layout = new FullLayout();
							changes.Add(CanvasChange.CreateLayoutChange(selectedPane, oldLayout, null, null));
						}

						// Every other pane is dropped by resetting the list to the chosen pane
						// alone.
						var resetChange = Panes.ResetPanes(selectedPane.AsReadOnlyArrayOf());
						changes.Add(resetChange);
						return CanvasChange.Create(changes);
					}
				default:
					Guard.Throw(new ArgumentOutOfRangeException("Unknown split screen mode."));
					return CanvasChange.None;
			}
		}

		public SplitScreenMode SplitScreenMode
		{
			get
			{
				// One active pane means NotSplit. Zero panes, mixed layouts, or split layouts with
				// mixed orientations also fall through to NotSplit.
				var activePanes = ActivePanes.SelectToReadOnly(r => r.Layout);
				if (activePanes.Count == 1)
					return SplitScreenMode.NotSplit;

				var activeLayouts = activePanes.ToReadOnlyWhereOfType<SplitLayout>();
				// Every active layout must be a SplitLayout, and there must be at least two of
				// them.
				if (activeLayouts.Count > 1 && activeLayouts.Count == activePanes.Count)
				{
					var orientation = activeLayouts[0].Orientation;
					if (activeLayouts.All(s => s.Orientation == orientation))
					{
						switch (orientation)
						{
							// The mapping crosses over: Vertical orientation is reported as
							// SplitHorizontal, and Horizontal as SplitVertical.
							case StackOrientation.Vertical:
								return SplitScreenMode.SplitHorizontal;
							case StackOrientation.Horizontal:
								return SplitScreenMode.SplitVertical;
							default:
								break;
						}
					}
				}
				return SplitScreenMode.NotSplit;
			}
		}

		public CanvasChange ToggleSplitScreen(SplitScreenMode splitScreenMode)
		{
			if (Panes.HasLockedContent)
				return CanvasChange.None;

			// The current mode is read and the new one applied while holding SyncLock, so both
			// steps see the same pane state.
			using (var timedLock = TimedLocker.Lock(SyncLock))
			{
				// Asking for the mode already shown turns splitting off. For example,
				// SplitVertical while in SplitVertical becomes NotSplit. Asking for NotSplit while
				// not split changes nothing.
				if (SplitScreenMode == splitScreenMode)
				{
					if (splitScreenMode == SplitScreenMode.NotSplit)
						return CanvasChange.None;
					splitScreenMode = SplitScreenMode.NotSplit;
				}
				return SetSplitScreenMode(splitScreenMode);
			}
		}

		public bool TrySetActivePane(MediaPane? selected)
		{
			if (selected == null)
				return false;
			// Only a pane in the current active list is accepted; otherwise the active pane stays
			// as it was.
			if (!Panes.ActivePanes.Contains(selected))
				return false;
			PaneContainer.ActivePane = selected;
			return true;
		}

		protected MediaPaneContainer PaneContainer { get; }

		protected OverlayContainer OverlayContainer { get; }

		public MediaPane? ActivePane => PaneContainer.ActivePane;

		public OblaRo.Collections.IReadOnlyArray<MediaPane> ActivePanes => Panes.ActivePanes;

		/// <summary>
		/// Hides the base Panes so callers get the pane container's MediaPaneList.
		/// </summary>
		public new MediaPaneList Panes => PaneContainer.Children;

		public DrawingChildList Overlays => OverlayContainer.Children;

		public ILayoutTransforms OverlayTransforms => OverlayContainer.Transforms;

		public new ICanvasContext CanvasContext => base.CanvasContext;

		public override CanvasDrawing CloneEmpty()
		{
			// The new instance builds its own pane and overlay containers in the constructor, and
			// it has no panes copied in.
			return new MediaContainer(CanvasContext);
		}

		public override void CopyTo(
			CanvasDrawing destination,
			bool doNotIncludeChildren,
			bool doNotCopyMedia,
			bool copyPlatformInstanceReference,
			bool deepCopy)
		{
			Guard.IsNotNull(destination, nameof(destination));
			// The base copy is given true for doNotIncludeChildren, so the pane and overlay
			// containers themselves are not copied. Panes are cloned separately below.
			base.CopyTo(destination, true, doNotCopyMedia, copyPlatformInstanceReference, deepCopy);

			Guard.IsNotNull(destination, nameof(destination));
			if (!doNotIncludeChildren)
				if (destination is MediaContainer destinationContainer)
					destinationContainer.Panes.SetItems(Panes.ReadOnly.SelectClonesToReadOnly(deepCopy));
		}

		protected override Layout CreateDefaultLayout()
		{
			var layout = new FitLayout();
			layout.Fit = Fit.Scaled;
			layout.HorizontalAlign = HorizontalAlign.Fit;
			layout.VerticalAlign = VerticalAlign.Fit;
			var settingsAspect = CanvasContext.Settings.Aspect;
			// With a set aspect, the full size keeps the canvas height and derives the width. For
			// example, ratio 1.5 and height 1000 give 1500 by 1000.
			if (!settingsAspect.IsEmpty)
			{
				float canvasHeight = CanvasContext.Settings.CanvasHeight;
				float canvasWidth = settingsAspect.Ratio * canvasHeight;

				var frameSize = new Spatial.Size(canvasWidth, canvasHeight);
				layout.FitRange.FullSize = frameSize;
			}

			return layout;
		}

		protected override void OnFirstReferenceAdded(System.Threading.CancellationToken token)
		{
			base.OnFirstReferenceAdded(token);
		}

		protected override void OnLastReferenceRemoved()
		{
			base.OnLastReferenceRemoved();
		}

		private void PaneContainer_ActivePaneChanged(object? sender, EventArgs e)
		{
			// Raises this container's own ActivePaneChanged with sync set to true.
			Notifier.RaiseEvent(ActivePaneChanged, sync: true);
		}
	}
}
