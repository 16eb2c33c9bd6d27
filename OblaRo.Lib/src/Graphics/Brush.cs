/*
 * Abstract base for brush types; unless a subclass overrides them, a brush has no settable or
 * predominant color.
 */
using System;
using System.Dynamic;
using System.Xml.Serialization;
using Color = OblaRo.Drawing.Color;

namespace OblaRo.Graphics
{
    public abstract class Brush<TSelf> : Transformable<TSelf>, IBrush
             where TSelf : Brush<TSelf>, new()
    {
        public virtual Boolean CanSetPredominantColor => false;
        public virtual Color? PredominantColor => null;
    }
}
