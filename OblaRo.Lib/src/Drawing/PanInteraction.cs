/*
 * Pans a drawing inside its parent, either by moving its shape or by shifting the visible window
 * of its fit layout, and snaps that window to the top or bottom edge. Pan works in target
 * coordinates, keeps the move within the parent and any grandparent, and reports the move it made.
 * Both snap methods fall back on TryGetAlignedFitRange when the window is neither top nor bottom
 * aligned.
 */
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using OblaRo.Extensions;
using OblaRo.Spatial;
using Fit = OblaRo.Graphics.Layout.Fit;
using HorizontalAlign = OblaRo.Graphics.Layout.HorizontalAlign;
using VerticalAlign = OblaRo.Graphics.Layout.VerticalAlign;

namespace OblaRo.Drawing
{
	public class PanInteraction : DrawingInteraction
	{
		/// <summary>
		/// Returns true only when something moved. Offset comes in as the requested move and goes
		/// out as the move applied, or as zero when an early check refuses.
		/// </summary>
		public virtual bool Pan(ref Vector offset)
		{
			if (!Target.CanUserPan)
			{
				offset = Vector.Zero;
				return false;
			}

			var parentTransforms = Target.Parent?.Transforms;
			var parentBounds = (parentTransforms?.LayoutBounds).GetValueOrDefault();
			if (parentBounds.IsEmpty)
			{
				offset = Vector.Zero;
				return false;
			}

			var targetShape = Target.Shape;
			var scrollable = Target.Layout as FitLayout;
			var targetLayout = Target.Transforms.LayoutBounds;
			var targetBounds = targetShape.Bounds;
			// The shape counts as movable when its bounds differ from its layout bounds by more
			// than half a unit. The fit layout counts only when its window is not the full bounds.
			bool targetChanged = !targetBounds.IsEquivalent(targetLayout, Tolerance.Offset(0.5f));
			bool scrollableChanged = (scrollable?.FitRange.IsFullBounds == false);
			if (!targetChanged && !scrollableChanged)
			{
				offset = Vector.Zero;
				return false;
			}
			// The offset is negated for the work in target space and negated back before returning
			// true, so the caller sees the move in its own sign.
			offset = -offset;
			using (Target.BeginNotifySynchronizationScope(true))
			{
				var targetClip = targetShape.Bounds;
				var targetToParent = Target.Transforms.ToParent.Inverse;
				// The limiting area is the shape's own bounds when the shape moves, otherwise the
				// parent's layout bounds mapped into target space.
				var parent = targetChanged ? targetClip : parentBounds.Transform(targetToParent);

				var grandparentLayout = (Target.Parent?.Parent?.Transforms.LayoutBounds).GetValueOrDefault();
				if (!grandparentLayout.IsEmpty)
				{
					var grandparentToParent = Target.Parent.Transforms.ToParent.Inverse;
					var grandparentToTarget = grandparentLayout.Transform(grandparentToParent);
					var grandparentClip = grandparentToTarget.Transform(targetToParent);
					parent = parent.Truncate(grandparentClip);
				}
				// Translate takes the offset by reference and can change it. The move actually
				// used is then read back as the shift of the clip's top-left corner.
				parent = parent.Translate(ref offset, targetLayout);
				var translated = targetClip.Translate(offset);
				var translation = translated.TopLeft - targetClip.TopLeft;
				offset = translation;
				if (offset.IsEquivalentToZeroVector(Tolerance.Offset(0.01f)))
					return false;
				using (scrollable?.BeginNotifySuspensionScope(false))
				using (targetShape.BeginNotifySuspensionScope(false))
				{
					if (targetChanged)
					{
						targetShape.Translate(ref offset, null);
						Target.RecalculateBounds();
					}
					if (scrollableChanged)
					{
						var fitRange = scrollable.FitRange;
						var bounds = fitRange.Bounds;
						fitRange.Bounds = bounds.Translate(offset);
					}
				}
			}
			offset = -offset;
			return true;
		}
		public bool PanToTop()
			=> PanToTop(Target, Target?.Transforms, Target?.Parent?.Transforms);

		public bool PanToBottom()
			=> PanToBottom(Target, Target?.Transforms, Target?.Parent?.Transforms);

		public static bool PanToTop(CanvasDrawing target, ILayoutTransforms targetTransforms, ILayoutTransforms parentTransforms)
		{
			if (target == null
				|| target.IsCropped()
				|| target.Layout is not FitLayout scrollable
				|| scrollable.FitRange.IsAtTop)
				return false;

			var range = scrollable.FitRange.NormalizedBounds;
			if (!scrollable.VerticalAlign.EqualsAny(VerticalAlign.Top, VerticalAlign.Bottom)
				&& !TryGetAlignedFitRange(targetTransforms, parentTransforms, out range))
				return false;

			range = new Extent(range.X, 0, range.Width, range.Height);
			scrollable.VerticalAlign = VerticalAlign.Top;
			scrollable.FitRange.NormalizedBounds = range;
			return true;
		}

		public static bool PanToBottom(CanvasDrawing target, ILayoutTransforms targetTransforms, ILayoutTransforms parentTransforms)
		{
			if (target == null
				|| target.IsCropped()
				|| target.Layout is not FitLayout scrollable
				|| scrollable.FitRange.IsAtBottom)
				return false;

			var range = scrollable.FitRange.NormalizedBounds;
			if (!scrollable.VerticalAlign.EqualsAny(VerticalAlign.Top, VerticalAlign.Bottom)
				&& !TryGetAlignedFitRange(targetTransforms, parentTransforms, out range))
				return false;

			// Keeps the window's height and pushes it to the bottom edge: a height of 0.25 gives a
			// top of 0.75.
			range = new Extent(range.X, 1 - range.Height, range.Width, range.Height);
			scrollable.VerticalAlign = VerticalAlign.Bottom;
			scrollable.FitRange.NormalizedBounds = range;
			return true;
		}

		/// <summary>
		/// Example: a target laid out at 400 by 800, with the parent's bounds mapped to (0, 200,
		/// 400, 400) in target space, gives a window of (0, 0.25, 1, 0.5). Missing transforms give
		/// the full range and false.
		/// </summary>
		private static bool TryGetAlignedFitRange(ILayoutTransforms targetTransforms, ILayoutTransforms parentTransforms, out Extent fitRange)
		{
			if (targetTransforms == null || parentTransforms == null)
			{
				fitRange = FitLayout.Full;
				return false;
			}

			var targetToParent = targetTransforms.ToParent.Inverse;
			var parentLayout = parentTransforms.LayoutBounds.Transform(targetToParent);
			var normalizeBounds = 1 / targetTransforms.LayoutSize.ToVector();
			fitRange = parentLayout.Scale(normalizeBounds);
			return true;
		}
	}
}
