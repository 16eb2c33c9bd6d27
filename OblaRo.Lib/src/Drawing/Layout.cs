using OblaRo.Data;
using OblaRo.Drawing.Animation;
using OblaRo.Extensions;
using OblaRo.Spatial;
using OblaRo.Utils;
using System;

namespace OblaRo.Drawing
{
    /// <summary>
    /// Represents a non-rendered instance that generalizes its contents while
    /// providing context within which to apply a <see cref="Layout"/>
    /// </summary>
    /// <typeparam name="TSelf">The type that inherits the <see
    /// cref="Layout{TSelf}"/> class
    /// </typeparam>
    public abstract class Layout<TSelf> : Layout, ICanInterpolate<TSelf>
        where TSelf : Layout<TSelf>, new()
    {
        public abstract TSelf Interpolate(float percent, TSelf final);

        /// <summary>Creates a new instance of the derived type that is empty</summary>
        public override Layout CloneEmpty()
        {
            return new TSelf();
        }
    }

    /// <summary>
    /// Represents a non-rendered instance that generalizes its contents while
    /// providing context within which to apply a <see cref="Layout"/>
    /// </summary>
    public abstract class Layout : SerializableBase<Layout>
    {
        public event EventHandler? Changed;

        protected Layout() : base(DataObjectType.Layout)
        {
        }

        /// <summary>
        /// Default layout fills the parent with an identity transform; a missing or zero-size
        /// parent leaves transforms unchanged.
        /// </summary>
        public virtual LayoutTransformChanges UpdateTransforms(ILayoutTransforms? parentTransforms, LayoutTransforms result)
        {
            var parentLayoutSize = parentTransforms?.LayoutSize ?? new Size();
            
            if (parentLayoutSize.IsEquivalentToZero())
            {
                return LayoutTransformChanges.None;
            }

            return result.Update(parentLayoutSize, ScaleTranslateMatrix.Identity);
        }

        /// <summary>Invoked before the <see cref="Changed"/> event occurs</summary>
        protected virtual void OnChanged()
        {
            this.Notifier.RaiseEvent(this.Changed);
        }
    }

    public readonly struct LayoutTransformChanges
    {
        public LayoutTransformChanges(bool didLayoutBoundsChange, bool didTransformToParentChange, bool didTransformToCanvasChange, bool didTransformToResolutionChange)
        {
            this.DidLayoutBoundsChange = didLayoutBoundsChange;
            this.DidTransformToParentChange = didTransformToParentChange;
            this.DidTransformToCanvasChange = didTransformToCanvasChange;
            this.DidTransformToResolutionChange = didTransformToResolutionChange;
            // DidAnyChange is computed once from the four flags; the default value has every flag
            // false.
            this.DidAnyChange = this.DidLayoutBoundsChange | this.DidTransformToParentChange | this.DidTransformToCanvasChange | this.DidTransformToResolutionChange;
        }

        /// <summary>
        /// Gets a value indicating if the transform to the parent changed
        /// </summary>
        public bool DidTransformToParentChange { get; }

        /// <summary>
        /// Gets a value indicating if the transform to the canvas changed
        /// </summary>
        public bool DidTransformToCanvasChange { get; }

        /// <summary>
        /// Gets a value indicating if the transform to the resolution changed
        /// </summary>
        public bool DidTransformToResolutionChange { get; }

        /// <summary>
        /// Gets a value indicating if the layout bounds changed
        /// </summary>
        public bool DidLayoutBoundsChange { get; }

        /// <summary>
        /// Gets a value indicating if any changes at all occurred
        /// </summary>
        public bool DidAnyChange { get; }

        public static LayoutTransformChanges None => default;
    }
}
