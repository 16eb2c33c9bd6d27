/*
 * A canvas drawing that shows a string and keeps its Shape, a TextBoundary, in step with Text and
 * the style's text format. Edits to Text or the style rebuild the boundary, and when the shape
 * changes, a boundary's text is copied back into Text.
 */
using System;
using System.Collections.Generic;

using OblaRo.Data;
using OblaRo.Spatial;

namespace OblaRo.Drawing
{
    public class TextDrawing : CanvasDrawing<TextStyle>
    {
        public TextDrawing() : base(new TextBoundary())
        {
            Text = string.Empty;
        }

        public TextDrawing(string text) : this()
        {
            Text = text;
        }

        public override void CopyTo(CanvasDrawing destination, bool doNotIncludeChildren = false, bool doNotCopyMedia = false, bool copyPlatformInstanceReference = false, bool deepCopy = false)
        {
            using (destination.BeginNotifySuspensionScope(false))
            {
                base.CopyTo(destination, doNotIncludeChildren, doNotCopyMedia, copyPlatformInstanceReference, deepCopy);

                if (destination is TextDrawing r)
                    r.Text = Text;
            }
        }

        public override CanvasDrawing CloneEmpty()
        {
            return new TextDrawing();
        }

        protected override Layout CreateDefaultLayout()
        {
            return new ScrollingLayout();
        }

        protected override void OnShapeChanging()
        {
            base.OnShapeChanging();

            if (Shape is TextBoundary s)
                Text = s.Text;
        }

        protected override void OnChanged(bool raiseEventSynchronously = false)
        {
            var s = Shape as TextBoundary;
            var textChanged = s?.Text != Text;
            // A boundary with no format counts as changed, because the comparison then yields null
            // rather than true.
            var formatChanged = s?.Format?.IsEquivalent(Style.Format) != true;

            // A fresh boundary keeps the old bounds, or a default extent when there is no shape.
            // For example, if Text is "Hi" and the boundary still holds "Ho", a new boundary is
            // built and the base handler is not called from here.
            if (s == null || textChanged || formatChanged)
                Shape = new TextBoundary(Shape?.Bounds ?? default(Extent), Text, Style.Format);
            else
                base.OnChanged(raiseEventSynchronously);
        }

        private string _text;

        public string Text
        {
            get => _text;
            set
            {
                if (!Notifier.SetProperty(ref _text, value, out var oldValue))
                    return;

                OnChanged();
                OnPropertyChanged();
            }
        }
    }
}
