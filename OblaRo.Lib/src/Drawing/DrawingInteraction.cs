/*
 * Records a drawing's style, layout and shape when an interaction begins, so a cancel can restore
 * them and an end can return them as an undoable change. Subclasses change the target between
 * Begin and End or Cancel.
 */
using OblaRo.Data;
using OblaRo.Spatial;
using System;
using OblaRo.Services;

namespace OblaRo.Drawing
{
    /// <summary>
    /// Represents an interaction that alters one or more aspects of a <see cref="CanvasDrawing"/>
    /// </summary>
    public class DrawingInteraction : Interaction<CanvasDrawing>
    {
        private IDataObject? _targetInitialStyle;
        private IDataObject? _targetInitialShape;
        private IDataObject? _targetInitialLayout;

        public override void Begin(CanvasDrawing target, ICanvasContext canvasContext, Action<bool>? endedCallback)
        {
            // The snapshots are taken before base.Begin, so they hold the drawing's state before
            // any OnBegin override runs; a null part leaves its snapshot null.
            this._targetInitialShape = target.Shape?.ToDataObject();
            this._targetInitialLayout = target.Layout?.ToDataObject();
            this._targetInitialStyle = target.Style?.ToDataObject();

            base.Begin(target, canvasContext, endedCallback);
        }

        protected override void OnCancel()
        {
            var target = this.Target;
            if (target == null)
            {
                return;
            }

            var oldStyle = this._targetInitialStyle;
            var oldLayout = this._targetInitialLayout;
            var oldShape = this._targetInitialShape;

            if (oldStyle != null)
            {
                DrawingChange.ApplyStyle(oldStyle, target);
            }

            if (oldLayout != null)
            {
                DrawingChange.ApplyLayout(oldLayout, target);
            }

            if (oldShape != null)
            {
                DrawingChange.ApplyShape(oldShape, target);
            }
        }

        protected override CanvasChange OnEnd()
        {
            var target = this.Target;
            var oldStyle = this._targetInitialStyle;
            var oldLayout = this._targetInitialLayout;
            var oldShape = this._targetInitialShape;

            // Clearing before the check means a second End without a new Begin returns
            // CanvasChange.None.
            this._targetInitialShape = null;
            this._targetInitialLayout = null;
            this._targetInitialStyle = null;

            // All three snapshots are needed; if any part was null at Begin, no change is returned
            // even if the drawing was altered.
            if (target == null ||
                oldStyle == null ||
                oldShape == null ||
                oldLayout == null)
            {
                return CanvasChange.None;
            }

            return new DrawingLayoutChange(target, oldLayout, oldShape, oldStyle);
        }
    }
}
