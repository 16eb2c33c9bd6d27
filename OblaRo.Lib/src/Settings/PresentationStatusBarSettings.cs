/*
 * Holds the settings for the presenter status bar: whether it shows, its position, which playback
 * time it displays and with what precision, which identifiers appear, and the text style used. The
 * constructor runs SetDefaults. CopyTo writes each value through its setter and copies the text
 * style into the destination's own TextStyle. IsEquivalent compares each of these values but uses
 * the tolerance only for the text style. ShowPlaybackTime holds a single mode, from which the
 * read-only ShowPlaybackElapsedTime and ShowPlaybackRemainingTime are derived, and its setter
 * raises notices for both when the mode changes.
 */
using OblaRo.Drawing;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using OblaRo.Graphics.Text;

namespace OblaRo.Settings
{
    /// <summary>
    /// Settings for presentation status bar
    /// </summary>
    public class PresentationStatusBarSettings : SettingsBase<PresentationStatusBarSettings>
    {
        /// <summary>
        /// These are the backing fields for the status bar options. Each is written only through
        /// its property setter.
        /// </summary>
        private bool _hideIdWhenPlaybackTimeShown;
        private bool _showMillisecondsInPlaybackTime;
        private StatusBarPosition _position;
        private StatusBarPlaybackTimeMode _showPlaybackTime;
        private bool _isVisible;
        private bool _showAudiovisualName;
        private bool _showDesignationSceneId;

        /// <summary>
        /// Create a new instance
        /// </summary>
        public PresentationStatusBarSettings()
        {
            // SetDefaults is sealed, so this constructor call runs the override in this class.
            SetDefaults();
        }

        /// <summary>
        /// Text to use for displaying punch and playback times, and presentation id
        /// </summary>
        public TextStyle TextStyle { get; } = new TextStyle();

        #region ================== Public methods

        /// <inheritdoc/>
        public override void CopyTo(PresentationStatusBarSettings destination, bool deepCopy = false)
        {
            // No base CopyTo runs here; only the values declared in this class and the text style
            // are copied.
            destination.IsVisible = IsVisible;
            destination.Position = Position;
            destination.ShowPlaybackTime = ShowPlaybackTime;
            destination.ShowMillisecondsInPlaybackTime = ShowMillisecondsInPlaybackTime;
            destination.HideIdWhenPlaybackTimeShown = HideIdWhenPlaybackTimeShown;
            destination.ShowAudiovisualName = ShowAudiovisualName;
            destination.ShowDesignationSceneId = ShowDesignationSceneId;

            // The text style is always copied with deepCopy set to true, whatever the caller
            // passed. TextStyle is get-only, so the values go into the destination's existing
            // object.
            TextStyle.CopyTo(destination.TextStyle, true);
        }

        /// <inheritdoc/>
        public override bool IsEquivalent(object? other, Tolerance tolerance)
        {
            // A null other, or an object of another type, returns false; no base comparison runs
            // here.
            if (other is not PresentationStatusBarSettings o)
                return false;

            if (o.IsVisible != IsVisible)
                return false;

            if (o.ShowPlaybackTime != ShowPlaybackTime)
                return false;

            if (o.Position != Position)
                return false;

            // Only the text style comparison uses the tolerance; every other value must match
            // exactly.
            if (!o.TextStyle.IsEquivalent(TextStyle, tolerance))
                return false;

            if (o.HideIdWhenPlaybackTimeShown != HideIdWhenPlaybackTimeShown)
                return false;

            if (o.ShowMillisecondsInPlaybackTime != ShowMillisecondsInPlaybackTime)
                return false;

            if (o.ShowAudiovisualName != ShowAudiovisualName)
                return false;

            if (o.ShowDesignationSceneId != ShowDesignationSceneId)
                return false;

            return true;
        }

        /// <inheritdoc/>
        public sealed override void SetDefaults()
        {
            // The defaults are hidden, top left, no playback time and no extra identifiers. Text
            // is size 18 at normal weight, with a fixed fill at 0.75 opacity. TextStyle settings
            // not named here, such as the font family, are left as they were.
            IsVisible = false;
            ShowPlaybackTime = StatusBarPlaybackTimeMode.None;
            TextStyle.Format.FontSize = 18;
            TextStyle.Format.Weight = TextWeight.Normal;
            TextStyle.Fill = new SolidColorBrush("#ffffff");
            TextStyle.Opacity = 0.75f;
            Position = StatusBarPosition.TopLeft;
            HideIdWhenPlaybackTimeShown = false;
            ShowMillisecondsInPlaybackTime = false;
            ShowAudiovisualName = false;
            ShowDesignationSceneId = false;
        }

        /// <inheritdoc/>
        public override PresentationStatusBarSettings CloneEmpty()
        {
            // Returns a fresh instance, which already carries the defaults set by the constructor.
            return new PresentationStatusBarSettings();
        }
        #endregion

        #region ================== Public properties

        /// <summary>
        /// Get or set visible
        /// </summary>
        public bool IsVisible
        {
            get => _isVisible;
            set => Notifier.SetProperty(ref _isVisible, value);
        }

        /// <summary>
        /// Get if playback timecode is shown
        /// </summary>
        public StatusBarPlaybackTimeMode ShowPlaybackTime
        {
            get => _showPlaybackTime;
            set
            {
                // When SetProperty returns false the setter stops. Otherwise it raises notices for
                // the two derived flags and then for the mode itself.
                if (!Notifier.SetProperty(ref _showPlaybackTime, value, out _))
                    return;

                OnPropertyChanged(nameof(ShowPlaybackElapsedTime));
                OnPropertyChanged(nameof(ShowPlaybackRemainingTime));
                OnPropertyChanged(nameof(ShowPlaybackTime));
            }
        }

        /// <summary>
        /// Get if elapsed time is shown
        /// </summary>
        public bool ShowPlaybackElapsedTime
        {
            // Derived from the mode, with no field of its own. Elapsed makes this true, while
            // Remaining or None make it false.
            get => ShowPlaybackTime == StatusBarPlaybackTimeMode.Elapsed; 
        }

        /// <summary>
        /// Get if remaining time is shown
        /// </summary>
        public bool ShowPlaybackRemainingTime
        {
            // True only for the Remaining mode. The two derived flags test one mode against
            // different values, so they are never both true, and with None both are false.
            get => ShowPlaybackTime == StatusBarPlaybackTimeMode.Remaining;
        }

        /// <summary>
        /// Get or set position in view
        /// </summary>
        public StatusBarPosition Position
        {
            get => _position;
            set => Notifier.SetProperty(ref _position, value);
        }

        /// <summary>
        /// Get if presentation id is hidden if playback time is shown
        /// </summary>
        public bool HideIdWhenPlaybackTimeShown
        {
            get => _hideIdWhenPlaybackTimeShown;
            set => Notifier.SetProperty(ref _hideIdWhenPlaybackTimeShown, value);
        }

        /// <summary>
        /// Get or set if milliseconds are shown
        /// </summary>
        public bool ShowMillisecondsInPlaybackTime
        {
            get => _showMillisecondsInPlaybackTime;
            set => Notifier.SetProperty(ref _showMillisecondsInPlaybackTime, value);
        }

        /// <summary>
        /// Get or set if audiovisual name is shown
        /// </summary>
        public bool ShowAudiovisualName
        {
            get => _showAudiovisualName; 
            set => Notifier.SetProperty(ref _showAudiovisualName, value);
        }

        /// <summary>
        /// Get or set if designation over scene id is shown
        /// </summary>
        public bool ShowDesignationSceneId
        {
            get => _showDesignationSceneId;
            set => Notifier.SetProperty(ref _showDesignationSceneId, value);
        }
        #endregion

    }
}
