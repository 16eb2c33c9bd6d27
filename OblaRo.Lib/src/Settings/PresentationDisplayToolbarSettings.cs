/*
 * Holds the visibility and layout flags for the toolbar shown behind a presentation: whether the
 * bar shows, where it sits, its scale, and which transport buttons (seek, fast and slow play in
 * each direction, frame steps, play) and extra controls appear. The constructor runs SetDefaults,
 * which resets the base class first and then overwrites the shared toolbar values with this bar's
 * own defaults. CopyTo and IsEquivalent follow the same order: the base first, then the shared
 * toolbar values, then the ten flags declared here. Each flag lives in a private field that is
 * written through its property setter, which hands the field to Notifier.SetProperty.
 */
using OblaRo.Spatial;
using System;
using System.Collections.Generic;

namespace OblaRo.Settings
{
    /// <summary>
    /// Settings for toolbar behind presentation
    /// </summary>
    public class PresentationDisplayToolbarSettings : PresentationToolbarSettingsBase<PresentationDisplayToolbarSettings>
    {
        /// <summary>
        /// These are the backing fields for the transport buttons and the notebook menu. Outside
        /// the getters, the code reaches them only by reference through Notifier.SetProperty in the
        /// setters.
        /// </summary>
        private bool _isSeekToBeginButtonVisible;
        private bool _isFastReverseButtonVisible;
        private bool _isSlowReverseButtonVisible;
        private bool _isFrameStepBackwardButtonVisible;
        private bool _isPlayButtonVisible;
        private bool _isFrameStepForwardButtonVisible;
        private bool _isSlowForwardButtonVisible;
        private bool _isFastForwardButtonVisible;
        private bool _isSeekToEndButtonVisible;
        private bool _isNotebookMenuVisible;

        /// <summary>
        /// Create a new instance
        /// </summary>
        public PresentationDisplayToolbarSettings() : base()
        {
            // SetDefaults is a sealed override, so this virtual call from the constructor always
            // runs the method below and can never land in an override in a further derived class.
            SetDefaults();
        }

        /// <inheritdoc/>
        public sealed override void SetDefaults()
        {
            // The base defaults must run first because the lines after it overwrite shared toolbar
            // values such as IsVisible and Position. In the reverse order the base values would
            // win.
            base.SetDefaults();

            // By default the bar is hidden, docked at the top at scale 1, with the on-air,
            // presentation, aspect and notebook controls off and all nine transport buttons on.
            IsVisible = false;
            IsFloating = false;
            Position = Side.Top;
            UIScale = 1f;
            IsOnAirButtonVisible = false;
            IsPresentationButtonVisible = false;
            IsAspectButtonVisible = false;
            IsNotebookMenuVisible = false;
            IsSeekToBeginButtonVisible = true;
            IsFastReverseButtonVisible = true;
            IsSlowReverseButtonVisible = true;
            IsFrameStepBackwardButtonVisible = true;
            IsPlayButtonVisible = true;
            IsFrameStepForwardButtonVisible = true;
            IsSlowForwardButtonVisible = true;
            IsFastForwardButtonVisible = true;
            IsSeekToEndButtonVisible = true;
        }

        /// <inheritdoc/>
        public override void CopyTo(PresentationDisplayToolbarSettings destination, bool deepCopy = false)
        {
            // deepCopy reaches only the base. Below, each value is assigned through the
            // destination's property setters, so every write goes through the destination's
            // Notifier.SetProperty.
            base.CopyTo(destination, deepCopy);

            // The shared toolbar values are assigned again after base.CopyTo, so the destination
            // ends up with this instance's values whatever the base copies.
            destination.IsVisible = IsVisible;
            destination.IsFloating = IsFloating;
            destination.Position = Position;
            destination.UIScale = UIScale;
            destination.IsOnAirButtonVisible = IsOnAirButtonVisible;
            destination.IsPresentationButtonVisible = IsPresentationButtonVisible;
            destination.IsAspectButtonVisible = IsAspectButtonVisible;
            destination.IsNotebookMenuVisible = IsNotebookMenuVisible;
            destination.IsSeekToBeginButtonVisible = IsSeekToBeginButtonVisible;
            destination.IsFastReverseButtonVisible = IsFastReverseButtonVisible;
            destination.IsSlowReverseButtonVisible = IsSlowReverseButtonVisible;
            destination.IsFrameStepBackwardButtonVisible = IsFrameStepBackwardButtonVisible;
            destination.IsPlayButtonVisible = IsPlayButtonVisible;
            destination.IsFrameStepForwardButtonVisible = IsFrameStepForwardButtonVisible;
            destination.IsSlowForwardButtonVisible = IsSlowForwardButtonVisible;
            destination.IsFastForwardButtonVisible = IsFastForwardButtonVisible;
            destination.IsSeekToEndButtonVisible = IsSeekToEndButtonVisible;
        }

        /// <inheritdoc/>
        public override bool IsEquivalent(object? other, Tolerance tolerance)
        {
            // The base comparison runs first, and any difference it finds ends the check before
            // the type test below.
            if (!base.IsEquivalent(other, tolerance))
                return false;

            // A null other, or an object of another type, fails this pattern and yields false.
            if (other is not PresentationDisplayToolbarSettings o)
                return false;

            if (o.IsVisible != IsVisible)
                return false;

            if (o.IsFloating != IsFloating)
                return false;

            if (o.Position != Position)
                return false;
            
            // UIScale is compared exactly. The tolerance goes only to the base, so scales of 1.0
            // and 1.0001 count as different here.
            if (o.UIScale != UIScale)
                return false;

            if (o.IsOnAirButtonVisible != IsOnAirButtonVisible)
                return false;

            if (o.IsPresentationButtonVisible != IsPresentationButtonVisible)
                return false;

            if (o.IsAspectButtonVisible != IsAspectButtonVisible)
                return false;

            if (o.IsNotebookMenuVisible != IsNotebookMenuVisible)
                return false;

            if (o.IsSeekToBeginButtonVisible != IsSeekToBeginButtonVisible)
                return false;

            if (o.IsFastReverseButtonVisible != IsFastReverseButtonVisible)
                return false;

            if (o.IsSlowReverseButtonVisible != IsSlowReverseButtonVisible)
                return false;

            if (o.IsFrameStepBackwardButtonVisible != IsFrameStepBackwardButtonVisible)
                return false;

            if (o.IsPlayButtonVisible != IsPlayButtonVisible)
                return false;

            if (o.IsFrameStepForwardButtonVisible != IsFrameStepForwardButtonVisible)
                return false;

            if (o.IsSlowForwardButtonVisible != IsSlowForwardButtonVisible)
                return false;

            if (o.IsFastForwardButtonVisible != IsFastForwardButtonVisible)
                return false;

            if (o.IsSeekToEndButtonVisible != IsSeekToEndButtonVisible)
                return false;

            // This line is reached only when the base and all seventeen values checked above
            // match.
            return true;
        }

        #region ================== Public properties

        /// <summary>
        /// Get or set if button is visible
        /// </summary>
        public bool IsSeekToBeginButtonVisible
        {
            get => _isSeekToBeginButtonVisible;
            // Every setter in this region follows the same pattern: the field is passed by
            // reference to Notifier.SetProperty, which does the store.
            set => Notifier.SetProperty(ref _isSeekToBeginButtonVisible, value);
        }

        /// <summary>
        /// Get or set if button is visible
        /// </summary>
        public bool IsFastReverseButtonVisible
        {
            get => _isFastReverseButtonVisible;
            set => Notifier.SetProperty(ref _isFastReverseButtonVisible, value);
        }

        /// <summary>
        /// Get or set if button is visible
        /// </summary>
        public bool IsSlowReverseButtonVisible
        {
            get => _isSlowReverseButtonVisible;
            set => Notifier.SetProperty(ref _isSlowReverseButtonVisible, value);
        }

        /// <summary>
        /// Get or set if button is visible
        /// </summary>
        public bool IsFrameStepBackwardButtonVisible
        {
            get => _isFrameStepBackwardButtonVisible;
            set => Notifier.SetProperty(ref _isFrameStepBackwardButtonVisible, value);
        }

        /// <summary>
        /// Get or set if button is visible
        /// </summary>
        public bool IsPlayButtonVisible
        {
            get => _isPlayButtonVisible;
            set => Notifier.SetProperty(ref _isPlayButtonVisible, value);
        }

        /// <summary>
        /// Get or set if button is visible
        /// </summary>
        public bool IsFrameStepForwardButtonVisible
        {
            get => _isFrameStepForwardButtonVisible;
            set => Notifier.SetProperty(ref _isFrameStepForwardButtonVisible, value);
        }

        /// <summary>
        /// Get or set if button is visible
        /// </summary>
        public bool IsSlowForwardButtonVisible
        {
            get => _isSlowForwardButtonVisible;
            set => Notifier.SetProperty(ref _isSlowForwardButtonVisible, value);
        }

        /// <summary>
        /// Get or set if button is visible
        /// </summary>
        public bool IsFastForwardButtonVisible
        {
            get => _isFastForwardButtonVisible;
            set => Notifier.SetProperty(ref _isFastForwardButtonVisible, value);
        }

        /// <summary>
        /// Get or set if button is visible
        /// </summary>
        public bool IsSeekToEndButtonVisible
        {
            get => _isSeekToEndButtonVisible;
            set => Notifier.SetProperty(ref _isSeekToEndButtonVisible, value);
        }

        /// <summary>
        /// Get or set if control is visible
        /// </summary>
        public bool IsNotebookMenuVisible
        {
            get => _isNotebookMenuVisible;
            // The notebook menu flag is declared apart from the transport buttons, but it is
            // defaulted, copied and compared alongside them in the methods above.
            set => Notifier.SetProperty(ref _isNotebookMenuVisible, value);
        }
        #endregion
    }
}
