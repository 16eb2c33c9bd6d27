/*
 * Holds the viewer toolbar settings: the shared toolbar values from the base, plus visibility
 * flags for the play-clip button and the two rotate-video buttons. The constructor runs
 * SetDefaults, which resets the base first and then overwrites the shared values. CopyTo and
 * IsEquivalent keep the same order: the base first, then the shared values, then the three
 * buttons.
 */
using OblaRo.Spatial;
using System;
using System.Collections.Generic;

namespace OblaRo.Settings
{
    /// <summary>
    /// Settings for viewer toolbar
    /// </summary>
    public class ViewerToolbarSettings : PresentationToolbarSettingsBase<ViewerToolbarSettings>
    {
        /// <summary>
        /// These are the backing fields for the three viewer buttons. They are written only through
        /// the property setters.
        /// </summary>
        private bool _isPlayClipButtonVisible;
        private bool _isRotateVideoLeftButtonVisible;
        private bool _isRotateVideoRightButtonVisible;

        /// <summary>
        /// Create a new instance
        /// </summary>
        public ViewerToolbarSettings() : base()
        {
            // SetDefaults is sealed, so this constructor call always runs the override below.
            SetDefaults();
        }

        /// <inheritdoc/>
        public sealed override void SetDefaults()
        {
            // The base defaults run first so the values below win. This bar starts visible, with
            // its three buttons shown and the inherited toggle-visibility button hidden.
            base.SetDefaults();

            IsVisible = true;
            IsFloating = false;
            Position = Side.Top;
            UIScale = 1f;
            IsPlayClipButtonVisible = true;
            IsRotateVideoLeftButtonVisible = true;
            IsRotateVideoRightButtonVisible = true;
            IsToggleVisiblityButtonVisible = false;
        }

        /// <inheritdoc/>
        public override void CopyTo(ViewerToolbarSettings destination, bool deepCopy = false)
        {
            // deepCopy reaches only the base. The values below are assigned through the
            // destination's setters.
            base.CopyTo(destination, deepCopy);

            destination.IsVisible = IsVisible;
            destination.IsFloating = IsFloating;
            destination.Position = Position;
            destination.UIScale = UIScale;
            destination.IsPlayClipButtonVisible = IsPlayClipButtonVisible;
            destination.IsRotateVideoLeftButtonVisible = IsRotateVideoLeftButtonVisible;
            destination.IsRotateVideoRightButtonVisible = IsRotateVideoRightButtonVisible;
        }

        /// <inheritdoc/>
        public override bool IsEquivalent(object? other, Tolerance tolerance)
        {
            if (!base.IsEquivalent(other, tolerance))
                return false;

            // A null other, or an object of another type, returns false.
            if (other is not ViewerToolbarSettings o)
                return false;

            if (o.IsVisible != IsVisible)
                return false;

            if (o.IsFloating != IsFloating)
                return false;

            if (o.Position != Position)
                return false;
            
            // UIScale must match exactly; the tolerance reaches only the base comparison.
            if (o.UIScale != UIScale)
                return false;

            if (o.IsPlayClipButtonVisible != IsPlayClipButtonVisible)
                return false;

            if (o.IsRotateVideoLeftButtonVisible != IsRotateVideoLeftButtonVisible)
                return false;

            if (o.IsRotateVideoRightButtonVisible != IsRotateVideoRightButtonVisible)
                return false;

            return true;
        }

        #region ================== Public properties

        /// <summary>
        /// Get or set if button is visible
        /// </summary>
        public bool IsPlayClipButtonVisible
        {
            get => _isPlayClipButtonVisible;
            // Each setter here hands its field by reference to Notifier.SetProperty, which stores
            // the value.
            set => Notifier.SetProperty(ref _isPlayClipButtonVisible, value);
        }

        /// <summary>
        /// Get or set if button is visible
        /// </summary>
        public bool IsRotateVideoLeftButtonVisible
        {
            get => _isRotateVideoLeftButtonVisible;
            set => Notifier.SetProperty(ref _isRotateVideoLeftButtonVisible, value);
        }

        /// <summary>
        /// Get or set if button is visible
        /// </summary>
        public bool IsRotateVideoRightButtonVisible
        {
            get => _isRotateVideoRightButtonVisible;
            set => Notifier.SetProperty(ref _isRotateVideoRightButtonVisible, value);
        }

        #endregion
    }
}
