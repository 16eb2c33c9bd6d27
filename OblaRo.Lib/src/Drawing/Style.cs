/*
 * A base drawing style that holds opacity and blend mode, serializes both, compares them for
 * equivalence and raises Changed whenever either takes a new value. Subclasses extend it by
 * overriding PredominantBrush, Transform, CloneEmpty and InvalidatePlatformInstances, and they
 * call OnChanged when their nested parts change.
 */
using System;

using OblaRo.Data;
using OblaRo.Extensions;

namespace OblaRo.Drawing
{
    public class Style : SerializableObject<Style>, ICanTransform<Style>
    {
        public event EventHandler? Changed;

        public Style() : base(DataObjectType.Style)
        {
            Notifier.SynchronizeNotificationsPermanently();
        }

        public override bool IsEquivalent(object other, Tolerance tolerance)
        {
            var a = this;
            if (!(other is Style b))
                return false;

            // Opacity is compared within the given tolerance, while the blend mode must match
            // exactly.
            if (!b.Opacity.IsEquivalent(a.Opacity, tolerance))
                return false;

            if (a.BlendMode != b.BlendMode)
                return false;

            return true;
        }

        public virtual void InvalidatePlatformInstances(bool destroy = false)
        {
        }

        public virtual Style Transform(ITransform matrix)
        {
            // Here transforming yields only a deep clone. Subclasses call this and then adjust
            // their geometry-dependent values on the copy.
            return Clone(true);
        }

        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);

            fields.ForType<Style>()
                .Add("Opacity", (r) => r.Opacity, (r, v) => r.Opacity = v)
                .Add("BlendMode", (r) => r.BlendMode, (r, v) => r.BlendMode = v);
        }

        protected virtual void OnChanged()
        {
            Notifier.RaiseEvent(Changed);
        }

        private float _opacity = 1.0f;
        private BlendMode _blendMode = BlendMode.Normal;

        public bool CanEditPredominantColor => PredominantBrush?.CanEditPredominantColor ?? false;

        public Color? PredominantColor
        {
            get => PredominantBrush?.PredominantColor;
            set
            {
                // A null assignment is ignored. When there is no predominant brush, the colour is
                // dropped, but PropertyChanged is still raised.
                if (!value.HasValue)
                    return;

                if (PredominantBrush is Brush b)
                    b.PredominantColor = value.Value;

                OnPropertyChanged();
            }
        }

        public virtual Brush? PredominantBrush => null;

        public float Opacity
        {
            get => _opacity;
            set
            {
                // Changed is raised before PropertyChanged, and neither fires when the new value
                // equals the stored one.
                if (!Notifier.SetProperty(ref _opacity, value, out var oldValue))
                    return;

                OnChanged();
                OnPropertyChanged();
            }
        }

        public BlendMode BlendMode
        {
            get => _blendMode;
            set
            {
                if (!Notifier.SetProperty(ref _blendMode, value, out var oldValue))
                    return;

                OnChanged();
                OnPropertyChanged();
            }
        }
    }
}
