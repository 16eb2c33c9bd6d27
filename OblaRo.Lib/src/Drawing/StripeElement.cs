/*
 * Describes a stripe pattern by angle, thickness, gap and offset, each stored through the
 * notifier's property setter. Transform builds on the base result. CopyTo adds these four values
 * after the base copy. IsEquivalent compares them within the tolerance once the base check passes.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Spatial;

namespace OblaRo.Drawing
{
	public class StripeElement : PatternElement<StripeElement>
	{
		/// <summary>
		/// A new stripe element starts with a thickness and gap of 5 units each, an angle of 0 and
		/// no offset.
		/// </summary>
		private float _thickness = 5;
		private float _gap = 5;
		private float _angle;
		private Vector _offset = new(0, 0);

		public override BrushElement Transform(ITransform matrix)
		{
			var result = (StripeElement)base.Transform(matrix);
			// Only the offset is transformed; angle, thickness and gap stay as they are.
			result.Offset = Offset.Transform(matrix);
			return result;
		}
		public override void CopyTo(BrushElement other, bool deepCopy = false)
		{
			base.CopyTo(other, deepCopy);
			if (other is StripeElement target)
			{
				target.Angle = Angle;
				target.Thickness = Thickness;
				target.Gap = Gap;
				target.Offset = Offset;
			}
		}
		public override bool IsEquivalent(object other, Tolerance tolerance)
		{
			if (!base.IsEquivalent(other, tolerance))
				return false;
			if (other is not StripeElement target)
				return false;
			// The read-only flags must match, and blend colors count only when both are read-only,
			// so two elements with editable colors can differ in color and still be equivalent.
			return
				Thickness.IsEquivalent(target.Thickness, tolerance)
				&& Gap.IsEquivalent(target.Gap, tolerance)
				&& Offset.IsEquivalent(target.Offset, tolerance)
				&& Angle.IsEquivalent(target.Angle, tolerance)
				&& IsColorReadOnly == target.IsColorReadOnly
				&& (!IsColorReadOnly || BlendColor == target.BlendColor);
		}
		public override BrushElement CloneEmpty() => new StripeElement();
		public float Angle
		{
			get => _angle;
			set => Notifier.SetProperty(ref _angle, value);
		}
		public float Thickness
		{
			get => _thickness;
			set => Notifier.SetProperty(ref _thickness, value);
		}
		public float Gap
		{
			get => _gap;
			set => Notifier.SetProperty(ref _gap, value);
		}
		public Vector Offset
		{
			get => _offset;
			set => Notifier.SetProperty(ref _offset, value);
		}
	}
}
