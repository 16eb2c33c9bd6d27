/*
 * Holds delegates that read, write and blend a TValue on a TTarget, so a property can be animated
 * between two values. SetInterpolatedValue blends through InterpolateValue and writes through
 * SetValue, and both are virtual so subclasses can replace either step. When the getter is
 * missing, GetValue returns default, and when the setter is missing, SetValue does nothing.
 */
using System;

namespace OblaRo.Drawing.Animation
{
    public partial class AnimatableProperty<TTarget, TValue> 
    {
        readonly Func<TTarget, TValue> _getter;
        readonly Action<TTarget, TValue> _setter;
        readonly Func<TValue, TValue, float, TValue> _interpolator;

        public AnimatableProperty(Func<TTarget, TValue> getter, Action<TTarget, TValue> setter)
            : this(getter, setter, DefaultInterpolator)
        {
        }
        
        public AnimatableProperty(Func<TTarget, TValue> getter, Action<TTarget, TValue> setter, Func<TValue, TValue, float, TValue> interpolator)
        {
            _getter = getter;
            _setter = setter;
            _interpolator = interpolator;
        }

        /// <summary>
        /// With no delegates, GetValue returns default and SetValue does nothing unless a subclass
        /// overrides them.
        /// </summary>
        protected AnimatableProperty() : this(null, null)
        {
        }

        public virtual void SetValue(TTarget instance, TValue value)
        {
            _setter?.Invoke(instance, value);
        }

        public void SetInterpolatedValue(TTarget instance, TValue initial, TValue final, float percent)
        {
            SetValue(instance, InterpolateValue(initial, final, percent));
        }

        public virtual TValue GetValue(TTarget instance)
        {
            return _getter == null ? default : _getter(instance);
        }

        public virtual TValue GetDefaultValue()
        {
            return default;
        }

        public virtual TValue InterpolateValue(TValue initial, TValue final, float percent)
        {
            // The fallback covers an interpolator passed as null to the three-argument
            // constructor.
            return (_interpolator ?? DefaultInterpolator)(initial, final, percent);
        }
    }
}
