/*
 * Scrolls an image pane vertically through a range measured in pane heights, and shows the
 * neighbouring sibling media of the same parent in extra panes before and after it. Scroll shifts
 * and clamps the range, then asks TryGetSiblingPane for each needed neighbour. That method reuses
 * a pane or inserts an empty one and starts LoadSiblingMedia in the background, while
 * UnloadSibling drops neighbours no longer needed. The pane and token fields carry this state
 * between calls, and a non-null token means a load was started. OnEnding activates the most
 * visible pane and tidies up the target.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;

namespace OblaRo.Drawing
{
   public class SplitScrollInteraction : Interaction
   {
      /// <summary>
      /// Tokens of sibling loads started by TryGetSiblingPane; UnloadSibling cancels and clears
      /// them.
      /// </summary>
      private IExecutionToken _loadPreviousToken;
      private IExecutionToken _loadNextToken;
      /// <summary>
      /// Neighbour panes for the previous and next sibling, or null when none is shown.
      /// </summary>
      private MediaPane _previousPane;
      private MediaPane _nextPane;

      public bool Scroll(ref float y)
      {
         MediaPane  primaryPane = Target as MediaPane;
         var        image       = primaryPane?.ActiveMedia as ImageDrawing;
         var        media       = image?.RecordSet.MediaSourceRecord;
         var        canvas      = primaryPane?.Canvas;
         ICanvasContext ctxt      = canvas?.CanvasContext;
         // Returns false and does nothing for a zero delta, or when the target is not a media pane
         // showing an image with a source record.
         if (y == 0 || ctxt == null || canvas == null || media == null) return false;

         var    layout = primaryPane.Layout as ScrollingLayout;
         // A pane without a scrolling layout starts from a fresh one, which is assigned to the
         // pane only if the range changes.
         if(layout == null) layout = new ScrollingLayout();

         PresentationSettings settings = canvas.CanvasContext.AppSettings.PresentationSettings;
         float panelHeight = primaryPane.Transforms.LayoutSize.Height;
         // Converts pixels to pane heights, so 1 is one panel; e.g. a gap of 20 and y of 100 on a
         // 400 px panel give 0.05 and 0.25.
         float factoredGap = settings.ScrollingPageGap / panelHeight;
         float factoredY   = y / panelHeight;

         Range factoredRange = layout.NormalizedRange + factoredY;
         bool  hasPrevious   = false;
         bool  hasNext       = false;
         IL1Media parent = media.Parent;
         // Neighbours exist only when the media has a parent with more than one child; its
         // position among the children decides which sides have one.
         if (parent != null && parent.ChildCount > 1)
         {
            int index   = parent.Children.ReadOnly.IndexOfEquivalent(media);
            hasPrevious = index > 0;
            hasNext     = index < parent.ChildCount - 1;
         }

         // Scrolling past an edge with no sibling on that side moves the range back so that it
         // begins at 0.
         if ((factoredRange.Begin > 0 && !hasPrevious) ||
             (factoredRange.End < 1 && !hasNext))
         {
            factoredRange -= factoredRange.Begin;
         }

         // Caps the range at one gap past either edge; e.g. with a gap of 0.05 and length 1,
         // [-1.2, -0.2] becomes [-1.05, -0.05].
         if (factoredRange.End < -factoredGap) factoredRange = new Range(-factoredGap - factoredRange.Length, -factoredGap);
         if (factoredRange.Begin > 1 + factoredGap) factoredRange = new Range(1 + factoredGap, 1 + factoredGap + factoredRange.Length);
         // An unchanged range returns false without touching the layout or the panes.
         if (factoredRange.IsEquivalent(layout.NormalizedRange)) return false;

         layout.NormalizedRange = factoredRange;
         primaryPane.Layout     = layout;
         // A neighbour is needed only when the range has moved clearly past 0 or 1 on a side that
         // has a sibling.
         bool loadPrevious  = hasPrevious && factoredRange.Begin.IsGreaterThanAndNotEquivalent(0);
         bool loadNext      = hasNext && factoredRange.End.IsLessThanAndNotEquivalent(1);

         if (loadPrevious)
         {
            // Places the previous pane one gap and one length before this range; e.g. [0.3, 1.3]
            // with a gap of 0.05 gives [-0.75, 0.25].
            float panelY  = factoredRange.Begin - factoredGap - factoredRange.Length;
            var   range   = new Range(panelY, panelY + factoredRange.Length);
            if (TryGetSiblingPane(-1, ref _previousPane, ref _loadPreviousToken, out ScrollingLayout lastLayout))
            {
               lastLayout.NormalizedRange = range;
            }
            else
            {
               // Clearing the flag makes the step below cancel this neighbour's load and unload
               // its pane.
               loadPrevious = false;
            }
         }

         if (loadNext)
         {
            // The next pane starts one gap after this range's end; e.g. [-0.3, 0.7] with a gap of
            // 0.05 gives [0.75, 1.75].
            float panelY  = factoredRange.End + factoredGap;
            var   range   = new Range(panelY, panelY + factoredRange.Length);
            if (TryGetSiblingPane(1, ref _nextPane, ref _loadNextToken, out ScrollingLayout nextLayout))
            {
               nextLayout.NormalizedRange = range;
            }
            else
            {
               loadNext = false;
            }
         }

         if (!loadPrevious)
         {
            UnloadSibling(ref _previousPane, ref _loadPreviousToken);
         }

         if (!loadNext)
         {
            UnloadSibling(ref _nextPane, ref _loadNextToken);
         }

         // Removes every other active pane, so only the target and its current neighbours remain.
         foreach (var drawing in canvas.PaneContainer.ActivePanes)
         {
            if (!ReferenceEquals(drawing, Target) &&
                !ReferenceEquals(drawing, _previousPane) &&
                !ReferenceEquals(drawing, _nextPane))
            {
               canvas.PaneContainer.Panes.Remove(drawing);
            }
         }
         return true;
      }

      /// <summary>
      /// Picks whichever of the target, previous and next pane has the largest RangeInView; the
      /// strict comparisons keep the target on ties, then the previous pane.
      /// </summary>
      protected override void OnEnding()
      {
         base.OnEnding();

         var canvas = Target.Canvas;

         MediaPane   mostVisiblePane = (MediaPane)Target;
         float       range = (mostVisiblePane.Layout as ScrollingLayout)?.RangeInView ?? 0;

         MediaPane   previousPane          = _previousPane;
         var         previousLayout        = previousPane?.Layout as ScrollingLayout;
         if (previousLayout != null && 
             (previousLayout.RangeInView > range))
         {
            range = previousLayout.RangeInView;
            mostVisiblePane = previousPane;
         }

         MediaPane   nextPane          = _nextPane;
         var         nextLayout        = nextPane?.Layout as ScrollingLayout;
         if (nextLayout != null &&
             (nextLayout.RangeInView > range))
         {
            mostVisiblePane = nextPane;
         }

         canvas?.PaneContainer.TrySetActivePane(mostVisiblePane);

         // A target scrolled fully out of view is removed; a target still in view with no
         // neighbours gets a full layout again.
         var targetLayout  = Target.Layout as ScrollingLayout;
         if (targetLayout != null)
         {
            if (!targetLayout.IsInView) 
            {
               canvas?.Children.Remove(Target);
            }
            else if (_previousPane == null && _nextPane == null)
            {
               Target.Layout = new FullLayout();
            }
         }

         ICanvasContext  ctxt  = Target.CanvasContext;
         // Prefetching the chosen media's neighbours depends on a setting; a failure is logged as
         // a warning and not rethrown.
         if (ctxt != null && ctxt.AppSettings.PresentationSettings.AutoPrefetchMedia)
         {
            IMediaRecord media = mostVisiblePane.ActiveMedia?.RecordSet.MediaSourceRecord;
            if (media != null)
            {
               try
               {
                  ctxt.MediaProvider.Prefetch(media, PrefetchMode.NextPreviousSiblings, ctxt);
               }
               catch (Exception e)
               {
                  Log.Warning("Failed to pre-load media.", Feature.Media_Lifecycle, e.ToString());
               }
            }
         }
      }

      /// <summary>
      /// Returns true with the neighbour's layout when a pane for it exists or a load is already
      /// under way. Returns false when the target has no context or its media has no parent.
      /// Otherwise it creates a token, inserts an empty pane and starts loading without waiting.
      /// </summary>
      private bool TryGetSiblingPane(int siblingOffset, ref MediaPane siblingPane, ref IExecutionToken siblingLoadToken, out ScrollingLayout layout)
      {
         Guard.IsNonZero(siblingOffset);

         layout                             = null;
         MediaPane      primaryPane         = Target as MediaPane;
         var            drawing             = primaryPane?.ActiveMedia;
         IMediaSourceRecord media               = drawing != null ? drawing.RecordSet.MediaSourceRecord : null;
         var            canvas              = primaryPane?.Canvas;
         ICanvasContext ctxt                = canvas?.CanvasContext;
         if (ctxt == null) return false;

         var parent = media?.Parent;
         if (parent == null) return false;
         
         layout = siblingPane?.Layout as ScrollingLayout;
         if (layout == null)
         {
            // Reuses an active pane with a scrolling layout whose media display order is one step
            // from the target's in the given direction.
            siblingPane   = canvas.PaneContainer.ActivePanes.FirstOrDefault(r => r.ActiveMedia?.RecordSet.MediaSourceRecord is IChildMediaRecord med && 
                                                                                 r.Layout is ScrollingLayout && 
                                                                                 med.DisplayOrder == media.DisplayOrder + siblingOffset);
            layout        = siblingPane?.Layout as ScrollingLayout;
         }
         if (siblingLoadToken != null || layout != null) return true;

         siblingLoadToken = ctxt.ShowContentOp.CreateToken(false);

         layout           = new ScrollingLayout();
         siblingPane      = new MediaPane
         {
            Layout        = layout
         };

         // An offset of -1 inserts at the target's own index, pushing the target later, and +1
         // inserts just after it; e.g. a target at 3 gives 3 or 4.
         int  contentIndex = canvas.PaneContainer.Panes.IndexOf(Target) + siblingOffset + (siblingOffset < 0 ? 1 : 0);

         canvas.PaneContainer.Panes.Insert(contentIndex, siblingPane);
         // Not awaited; faults go to HandleFaulted rather than surfacing here.
         LoadSiblingMedia(siblingOffset, siblingPane, siblingLoadToken.CancellationToken).HandleFaulted(Feature.Tasks_BackgroundOperation);
         return true;
      }

      /// <summary>
      /// Fills the empty pane with drawings of the sibling whose child index is the primary's plus
      /// the offset, e.g. 4 and -1 give 3. Returns early if the pane already holds media or if the
      /// context or parent is missing.
      /// </summary>
      private async Task LoadSiblingMedia(int siblingOffset, MediaPane paneToLoad, CancellationToken token)
      {
         Guard.IsNonZero(siblingOffset);
         Guard.IsNotNull(paneToLoad);

         MediaPane      primaryPane = Target as MediaPane;
         IMediaSourceRecord media       = primaryPane?.ActiveMedia?.RecordSet.MediaSourceRecord;
         var            parent      = media?.Parent;
         var            canvas      = primaryPane?.Canvas;
         ICanvasContext ctxt        = canvas?.CanvasContext;
         if (ctxt == null || parent == null) return;
         if (paneToLoad.ActiveMedia != null) return;

         int  col        = await media.GetChildIndex(ctxt.Repository) + siblingOffset;
         var  child      = await parent.GetChildAt(col, ctxt.Repository);
         var  drawings   = await ctxt.MediaProvider.GetMediaDrawings(child.AsReadOnlyArrayOf(), true, ctxt, token);
         try
         {
            // Each drawing copies the primary's media layout on one side: Right for a previous
            // sibling, Left for a next one.
            var side = siblingOffset < 0 ? Side.Right : Side.Left;
            foreach (var drawing in drawings)
            {
               primaryPane.CopyMediaLayoutTo(drawing, side);
            }

            // A load cancelled by UnloadSibling still finishes fetching but adds nothing to the
            // pane.
            if (!token.IsCancellationRequested)
            {
               paneToLoad.Children.AddRange(drawings.ReadOnly);
            }
         }
         finally
         {
            // The drawings collection is cleared whether or not the drawings were added and even
            // if an exception occurred.
            drawings.Clear();
         }
      }

      /// <summary>
      /// Cancels any load in flight and nulls the token so that a later TryGetSiblingPane starts a
      /// fresh one, then removes the pane from the canvas and forgets it.
      /// </summary>
      private void UnloadSibling(ref MediaPane siblingPane, ref IExecutionToken siblingLoadToken)
      {
         siblingLoadToken?.TryCancel();
         siblingLoadToken = null;

         if (siblingPane != null)
         {
            Target.Canvas?.Children.Remove(siblingPane);
            siblingPane = null;
         }
      }
   }
}
