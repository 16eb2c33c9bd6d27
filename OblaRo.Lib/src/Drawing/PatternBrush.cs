/*
 * A color brush made of pattern elements shown through a viewport, starting fully transparent. A
 * viewport change raises the brush's own change notice, and color, transform, equivalence and
 * copying all carry through to the elements.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Spatial;
using Colors = OblaRo.Graphics.Colors;

namespace OblaRo.Drawing
{
	public class PatternBrush : ColorBrush<PatternBrush>, IHasViewport
	{
		public ObservableList<PatternElement> Parts { get; } = new ObservableList<PatternElement>();
		public Viewport Viewport { get; }

		public PatternBrush()
		{
			BaseColor = Colors.Transparent;
			Viewport = new Viewport();
			Viewport.Changed += HandleViewportChanged;
		}

		public override string ToString()
			=> this.ToDiagnostic(Color, Viewport);

		public override Brush Transform(ITransform matrix)
		{
			var result = (PatternBrush)base.Transform(matrix);
			// The base transform returns a new PatternBrush, whose parts are then replaced with
			// each of them transformed by the same matrix.
			var newParts = result.Parts.ReadOnly.Select(p => (PatternElement)p.Transform(matrix)).ToReadOnly();
			result.Parts.SetItems(newParts);
			return result;
		}

		public override bool IsEquivalent(object other, Tolerance tolerance)
		{
			if (!base.IsEquivalent(other, tolerance))
				return false;
			if (other is not PatternBrush target)
				return false;
			// Blend colors must match exactly, while the parts are compared in order within the
			// tolerance.
			if (target.BlendColor != BlendColor
				|| !target.Parts.ReadOnly.IsSequenceEquivalent(Parts.ReadOnly, tolerance))
				return false;
			return true;
		}

		public override void CopyTo(Brush destination, bool copyPlatformInstanceReference, bool deepCopy)
		{
			base.CopyTo(destination, copyPlatformInstanceReference, deepCopy);
			if (destination is PatternBrush target)
			{
				// Without deepCopy the destination shares the element instances; with it, each
				// element is cloned.
				var newParts = Parts.Select((s) => deepCopy ? (PatternElement)s.Clone(true) : s);
				target.Parts.SetItems(newParts.ToReadOnly());
				Viewport.CopyTo(target.Viewport, false);
			}
		}

		protected override void OnColorChanged()
		{
			// Elements take the new blend color before the base change notice runs.
			foreach (var part in Parts)
				part.BlendColor = BlendColor;
			base.OnColorChanged();
		}

		private void HandleViewportChanged(object sender, EventArgs e)
		{
			OnChanged(false);
		}
	}
}
