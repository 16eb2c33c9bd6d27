/*
 * Holds general toolbar settings and extends them for the presentation toolbar. The general
 * settings are side position, floating, visibility and UI scale, plus a reset to defaults. The
 * presentation toolbar adds one visibility flag per button. The video buttons repeat the page
 * drawing set of line, rectangle, ellipse, polygon, text, select and erase, so each can be hidden
 * separately for pages and video.
 */
using OblaRo.Spatial;

namespace OblaRo.Settings
{
    /// <summary>
    /// Settings any toolbar shares, where SetDefaults is the only method and every property is
    /// settable.
    /// </summary>
    public interface IToolbarSettings
    {
        void SetDefaults();
        Side Position { get; set; }
        bool IsFloating { get; set; }
        bool IsVisible { get; set; }
        float UIScale { get; set; }
    }

    public interface IPresentationToolbarSettings : IToolbarSettings
    {
        bool IsOnAirButtonVisible { get; set; }
        bool IsPresentationButtonVisible { get; set; }
        bool IsAspectButtonVisible { get; set; }
        bool IsToggleVisiblityButtonVisible { get; set; }
        bool IsBlankScreenButtonVisible { get; set; }
        bool IsBlankVideoButtonVisible { get; set; }
        bool IsAddToTargetNotebookButtonVisible { get; set; }
        bool IsSaveAnnotationButtonVisible { get; set; }
        bool IsUpdateAnnotationButtonVisible { get; set; }
        bool IsZoomPageButtonVisible { get; set; }
        bool IsFullWidthButtonVisible { get; set; }
        bool IsFullHeightButtonVisible { get; set; }
        bool IsSplitScreenButtonVisible { get; set; }
        bool IsCalloutButtonVisible { get; set; }
        bool IsHighlightButtonVisible { get; set; }
        bool IsLineButtonVisible { get; set; }
        bool IsRectangleButtonVisible { get; set; }
        bool IsEllipseButtonVisible { get; set; }
        bool IsPolygonButtonVisible { get; set; }
        bool IsTextButtonVisible { get; set; }
        bool IsSelectButtonVisible { get; set; }
        bool IsEraseButtonVisible { get; set; }
        bool IsRotatePageLeftButtonVisible { get; set; }
        bool IsRotatePageRightButtonVisible { get; set; }
        bool IsZoomVideoButtonVisible { get; set; }
        bool IsPublishLockButtonVisible { get; set; }
        /// <summary>
        /// Video counterparts of the page line through erase buttons, with none for callout or
        /// highlight.
        /// </summary>
        bool IsVideoLineButtonVisible { get; set; }
        bool IsVideoRectangleButtonVisible { get; set; }
        bool IsVideoEllipseButtonVisible { get; set; }
        bool IsVideoPolygonButtonVisible { get; set; }
        bool IsVideoTextButtonVisible { get; set; }
        bool IsVideoSelectButtonVisible { get; set; }
        bool IsVideoEraseButtonVisible { get; set; }
    }
}
