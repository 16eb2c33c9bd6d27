/*
 * Adds an optional Stroke and a DrawStrokeOverChildren flag to the base style's opacity and blend
 * mode. Each override calls the base first and then handles the stroke, so equivalence,
 * transformation, serialization and platform invalidation cover both layers. The style listens to
 * its current stroke's Changed event and re-raises it as its own change, and it passes suspension
 * and synchronization scopes on to the stroke.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Spatial;
using OblaRo.Utils;

namespace OblaRo.Drawing
{
    public class StrokedStyle : Style
    {
        public override string ToString()
        {
            return this.ToDiagnostic(Stroke, Opacity);
        }

        public override void CopyTo(Style destination, bool deepCopy = false)
        {
            // The base copy runs while a suspension scope is open on the destination, and the
            // scope closes when the using block ends.
            using (destination.BeginNotifySuspensionScope(false))
                base.CopyTo(destination, deepCopy);
        }

        public override bool IsEquivalent(object other, Tolerance tolerance)
        {
            if (!base.IsEquivalent(other, tolerance))
                return false;

            var a = this;
            if (!(other is StrokedStyle b))
                return false;

            // If exactly one stroke is null, the styles differ. Two null strokes count as equal
            // and skip the comparison below.
            if ((a.Stroke != null && b.Stroke == null) || (a.Stroke == null && b.Stroke != null))
                return false;

            if (a.Stroke != null)
            {
                if (b.Stroke?.IsEquivalent(a.Stroke, tolerance) != true)
                    return false;
            }

            if (a.DrawStrokeOverChildren != b.DrawStrokeOverChildren)
                return false;

            return true;
        }

        public override Style Transform(ITransform matrix)
        {
            // The base returns a deep clone, so this cast assumes the clone is a StrokedStyle. The
            // stroke is then replaced by its own transformed copy, and a null stroke stays null.
            var r = (StrokedStyle)base.Transform(matrix);
            r.Stroke = r.Stroke?.Transform(matrix);
            return r;
        }

        public override void InvalidatePlatformInstances(bool destroy = false)
        {
            base.InvalidatePlatformInstances(destroy);

            Stroke?.InvalidatePlatformInstance(destroy);
        }

        public override Style CloneEmpty()
        {
            return new StrokedStyle();
        }

        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);

            fields.ForType<StrokedStyle>()
                .Add("Stroke", (r) => r.Stroke, (r, v) => r.Stroke = v)
                .Add("DrawStrokeOverChildren", (r) => r.DrawStrokeOverChildren, (r, v) => r.DrawStrokeOverChildren = v);
        }

        protected override IEnumerable<NotifySuspensionScope> PropagateSuspension()
        {
            // If there is no stroke, WhereNotNull removes the lone null entry, so only the base
            // scopes remain.
            return base.PropagateSuspension()
                .Concat(new NotifySuspensionScope?[]
                {
                    Stroke?.BeginNotifySuspensionScope(true)
                }.WhereNotNull());
        }

        protected override IEnumerable<NotifySynchronizationScope> PropagateSynchronization()
        {
            return base.PropagateSynchronization()
                .Concat(new NotifySynchronizationScope?[]
                {
                    Stroke?.BeginNotifySynchronizationScope(true)
                }.WhereNotNull());
        }

        private void HandleStrokeChanged(object? sender, EventArgs e)
        {
            OnChanged();
        }

        private Stroke? _stroke;

        public override Brush? PredominantBrush => Stroke?.Brush;

        public Stroke? Stroke
        {
            get => _stroke;
            set
            {
                // SetProperty returns false when the value is unchanged, and then nothing below
                // runs. The Changed handler moves from the old stroke to the new one, so a
                // detached stroke no longer marks this style as changed.
                if (!Notifier.SetProperty(ref _stroke, value, out var oldValue))
                    return;

                if (oldValue != null)
                    oldValue.Changed -= HandleStrokeChanged;

                if (value != null)
                    value.Changed += HandleStrokeChanged;

                OnChanged();
                OnPropertyChanged();
            }
        }

        public bool DrawStrokeOverChildren { get; set; }
    }
}
