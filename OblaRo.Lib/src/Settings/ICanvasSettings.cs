/*
 * Describes canvas settings: aspect, tool and visualization settings, indicator and pane styles,
 * and colour presets. It also covers gaps, nudge and hit tolerances, rendering and media cache
 * limits, timeouts, resolution bounds, zoom and undo limits. Change notification comes both from
 * PropertyChanged and from a separate UndoLimitChanged event.
 */
using System;
using System.ComponentModel;
using OblaRo.Drawing;
using OblaRo.Drawing.Effects;
using OblaRo.Spatial;

namespace OblaRo.Settings
{
    #region ICanvasSettings

    public interface ICanvasSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// A separate event for the undo limit, alongside the PropertyChanged notification the
        /// interface inherits.
        /// </summary>
        event EventHandler UndoLimitChanged;
        /// <summary>
        /// Aspect, the two double-click erase options and the last four properties have setters,
        /// and every other member is read-only through this interface.
        /// </summary>
        Aspect Aspect { get; set; }
        CanvasToolSettings ToolSettings { get; }
        /// <summary>
        /// Settings of the graph and waveform visualisations the highlight tool can place.
        /// </summary>
        VisualizationSettings GraphSettings { get; }
        VisualizationSettings WaveSettings { get; }
        Style HoverIndicatorStyle { get; }
        StrokedStyle SelectionIndicatorExtentStyle { get; }
        Style SelectionIndicatorStyle { get; }
        Style ActivePaneBackgroundStyle { get; }
        int VertexEditingThreshold { get; }
        bool UseDoubleClickToEraseAnnotations { get; set; }
        bool IsToolRequiredToDoubleClickToErase { get; set; }
        Color[] ColorPresets { get; }
        float SplitScreenGap { get; }
        float ScrollingPageGap { get; }
        float NudgeDegrees { get; }
        Transition Transition { get; }
        bool ShowDebugOverlays { get; }
        bool IsRenderCacheEnabled { get; }
        float RenderQuality { get; }
        int MediaPrefetchCacheCount { get; }
        TimeSpan MediaTimeout { get; }
        TimeSpan MediaPrefetchDelay { get; }
        float MediaHeight { get; }
        float CanvasHeight { get; }
        float HitTolerance { get; }
        int MinVerticalResolution { get; }
        int MaxVerticalResolution { get; }
        /// <summary>
        /// A pixel count cap, kept apart from the vertical resolution bounds declared above it.
        /// </summary>
        int MediaMaxPixelCount { get; }
        Tolerance ResolutionChangeThreshold { get; }
        bool IsPerDisplayDpiScalingEnabled { get; }
        int RoundedShapeSegments { get; }
        Size MinZoomSize { get; }
        int UndoLimit { get; }
        string SuppressPdfAnnotations { get; set; }
        int CaptureVerticalResolution { get; set; }
        bool IsPaneContentLockedOnSave { get; set; }
        bool IsHotkeyRequiredForScrolling { get; set;  }
    }

    #endregion ICanvasSettings
}
