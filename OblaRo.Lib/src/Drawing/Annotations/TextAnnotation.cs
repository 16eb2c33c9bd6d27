using OblaRo.Drawing.Animation;
using OblaRo.Extensions;
using OblaRo.Spatial;
using System;

namespace OblaRo.Drawing.Annotations;

/// <summary>
/// Holds its text in the drawing and rebuilds its TextBoundary shape whenever the text or format no
/// longer matches.
/// </summary>
public class TextAnnotation : RectangleAnnotationBase<TextAnnotation, TextStyle, TextBoundary>
{
	public TextAnnotation() { }

	public TextAnnotation(Extent extent) : base(extent)
	{ }


	private string _text = string.Empty;

	public string Text
	{
		get => _text;
		set
		{
			// Setting the same value raises nothing and does not rebuild the shape.
			if (!Notifier.SetProperty(ref _text, value, out _))
				return;

			OnChanged(true);
			OnPropertyChanged(nameof(Text));
		}
	}


	public override void CopyTo(CanvasDrawing destination, bool doNotIncludeChildren, bool doNotCopyMedia, bool copyPlatformInstanceReference, bool deepCopy)
	{
		using (destination.BeginNotifySuspensionScope())
		{
			base.CopyTo(destination, doNotIncludeChildren, doNotCopyMedia, copyPlatformInstanceReference, deepCopy);

			if (destination is TextAnnotation ta)
			{
				// Text is copied inside the suspension scope, so the destination does not announce
				// each step as it happens.
				ta.Text = Text;
			}
		}
	}

	protected override void OnShapeChanging()
	{
		base.OnShapeChanging();

		if (Shape is TextBoundary tb && tb.Text.Length > 0)
		{
			// set drawing text once.  if the user should change the shape text in this manner,
			// it should update the drawing accordingly.  but originally, the opposite circular flow was occurring.
			Text = tb.Text;
		}
	}

	protected override void OnChanged(bool raiseEventSynchronously = false)
	{
		var tb = Shape as TextBoundary;
		// A mismatch in text or format means the shape is out of date and has to be regenerated
		// rather than reported as a change.
		bool textChanged = tb?.Text != Text;
		bool styleChanged = tb?.Format.IsEquivalent(Style.Format) != true;

		var extent = Shape?.Bounds;

		if (tb is null || textChanged || styleChanged)
		{
			// bail out so we don't set things up twice, or inf.
			// if anyone has other code calling this, they can restructure things.
			if (!extent.HasValue || tb?.Bounds.TopLeft == Point.Origin)
				return;

			// set the shape.
			Shape = new TextBoundary(extent.Value, Text, Style.Format);
		}
		else
		{
			base.OnChanged(raiseEventSynchronously);
		}
	}
}
