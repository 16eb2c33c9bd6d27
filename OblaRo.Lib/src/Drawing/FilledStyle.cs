/*
 * FilledStyle is a stroked style that also fills its shape with a brush. Setting Fill moves the
 * Changed subscription from the old brush to the new one, so later edits inside the brush raise
 * this style's Changed through HandleFillChanged. The notification suspension and synchronization
 * scopes the style propagates include the fill's own scopes. Copying, transforming, equivalence,
 * platform invalidation and serialization each extend the stroked style's handling to the fill.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Utils;

namespace OblaRo.Drawing
{
    /// <summary>
    /// A stroked style that also fills the shape with a brush; edits made inside the fill are
    /// forwarded as this style's Changed event.
    /// </summary>
    public class FilledStyle : StrokedStyle
    {
        public event EventHandler<ChangeEventArgs<Brush>>? FillChanged;

        public override string ToString()
        {
            return this.ToDiagnostic(Fill, Stroke, Opacity);
        }

        /// <summary>
        /// Copies this style; with <paramref name="doNotCopyMedia"/> a media fill is copied without
        /// its media, so the destination keeps the media of its own media fill.
        /// </summary>
        public void CopyTo(Style destination, bool doNotCopyMedia, bool deepCopy)
        {
            using (destination.BeginNotifySuspensionScope(false))
            {
                // The destination's media is read before base.CopyTo, because the copy replaces
                // the destination's fill with this style's brush.
                var media = ((destination as FilledStyle)?.Fill as MediaBrush)?.Media;
                base.CopyTo(destination, deepCopy);

                // The copied fill is then replaced by a clone of this brush that carries the
                // destination's earlier media, which is null if the destination had no media fill.
                if (doNotCopyMedia && Fill is MediaBrush brush && destination is FilledStyle filled)
                    filled.Fill = brush.Clone(media, deepCopy);
            }
        }

        public override bool IsEquivalent(object other, Tolerance tolerance)
        {
            if (!base.IsEquivalent(other, tolerance))
                return false;

            if (!(other is FilledStyle b))
                return false;

            // A fill on only one side makes the styles differ; two null fills count as equivalent.
            if ((Fill == null) != (b.Fill == null))
                return false;

            return Fill == null || Fill.IsEquivalent(b.Fill, tolerance);
        }

        public override Style Transform(ITransform matrix)
        {
            // The cast needs base.Transform to return a FilledStyle. A null fill stays null.
            var r = (FilledStyle)base.Transform(matrix);
            r.Fill = r.Fill?.Transform(matrix);
            return r;
        }

        public override void InvalidatePlatformInstances(bool destroy = false)
        {
            base.InvalidatePlatformInstances(destroy);

            Fill?.InvalidatePlatformInstance(destroy);
        }

        public override Style CloneEmpty()
        {
            return new FilledStyle();
        }

        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);

            fields.ForType<FilledStyle>()
                .Add("Fill", (r) => r.Fill, (r, v) => r.Fill = v);
        }

        protected override IEnumerable<NotifySuspensionScope> PropagateSuspension()
        {
            // WhereNotNull drops the null entry, so a style without a fill adds no scope.
            return base.PropagateSuspension()
                .Concat(new NotifySuspensionScope?[]
                {
                    Fill?.BeginNotifySuspensionScope(true)
                }.WhereNotNull());
        }

        protected override IEnumerable<NotifySynchronizationScope> PropagateSynchronization()
        {
            return base.PropagateSynchronization()
                .Concat(new NotifySynchronizationScope?[]
                {
                    Fill?.BeginNotifySynchronizationScope(true)
                }.WhereNotNull());
        }

        private void HandleFillChanged(object? sender, EventArgs e)
        {
            OnChanged();
        }

        private Brush? _fill;

        /// <summary>
        /// The fill is the predominant brush; without a fill it is the stroke's brush.
        /// </summary>
        public override Brush? PredominantBrush => Fill ?? base.PredominantBrush;

        public Brush? Fill
        {
            get => _fill;
            set
            {
                // Setting an equal brush returns here, so no events are raised and the
                // subscriptions stay as they are.
                if (!Notifier.SetProperty(ref _fill, value, out var oldValue))
                    return;

                // Unsubscribing stops edits to a brush that is no longer the fill from raising
                // this style's Changed.
                if (oldValue != null)
                    oldValue.Changed -= HandleFillChanged;

                if (value != null)
                    value.Changed += HandleFillChanged;

                Notifier.RaiseEvent(FillChanged, new ChangeEventArgs<Brush>(value, oldValue));
                OnChanged();
                OnPropertyChanged();
            }
        }
    }
}
