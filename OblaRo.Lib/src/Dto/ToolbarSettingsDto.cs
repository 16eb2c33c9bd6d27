using System.Xml.Serialization;
using OblaRo.Settings;
using OblaRo.Spatial;

namespace OblaRo.Dto
{
	/// <summary>
	/// Settings DTO shared by every toolbar kind; each value is wrapped in a ValueDto so a value
	/// left out of a session or preset file can be told apart from an explicit false or default,
	/// and CopyTo only overwrites what was actually present.
	/// </summary>
	[XmlType("ToolbarSettings")]
	public class ToolbarSettingsDto : DataTransferObject<IToolbarSettings>
	{
		/// <summary>
		/// Constructor
		/// </summary>

		public ToolbarSettingsDto() { }

		/// <summary>
		/// Constructor
		/// </summary>

		public ToolbarSettingsDto(IToolbarSettings s)
		{
			// The four common values are captured for every toolbar kind, so they are always
			// present when this constructor is used.
			IsVisible = Dto.Create(s.IsVisible);
			Position = Dto.Create(s.Position);
			IsFloating = Dto.Create(s.IsFloating);
			UIScale = Dto.Create(s.UIScale);

			// The type tests are independent ifs, not else-ifs, so one settings object that
			// matches several interfaces or classes gets every group that applies; groups that do
			// not match stay unset here.
			if (s is IPresentationToolbarSettings p)
			{
				IsOnAirButtonVisible = Dto.Create(p.IsOnAirButtonVisible);
				IsPresentationButtonVisible = Dto.Create(p.IsPresentationButtonVisible);
				IsAspectButtonVisible = Dto.Create(p.IsAspectButtonVisible);
				IsToggleVisiblityButtonVisible = Dto.Create(p.IsToggleVisiblityButtonVisible);
				IsBlankScreenButtonVisible = Dto.Create(p.IsBlankScreenButtonVisible);
				IsBlankVideoButtonVisible = Dto.Create(p.IsBlankVideoButtonVisible);

				IsAddToTargetNotebookButtonVisible = Dto.Create(p.IsAddToTargetNotebookButtonVisible);
				IsSaveAnnotationButtonVisible = Dto.Create(p.IsSaveAnnotationButtonVisible);
				IsUpdateAnnotationButtonVisible = Dto.Create(p.IsUpdateAnnotationButtonVisible);
				IsZoomPageButtonVisible = Dto.Create(p.IsZoomPageButtonVisible);
				IsFullWidthButtonVisible = Dto.Create(p.IsFullWidthButtonVisible);
				IsFullHeightButtonVisible = Dto.Create(p.IsFullHeightButtonVisible);
				IsSplitScreenButtonVisible = Dto.Create(p.IsSplitScreenButtonVisible);
				IsCalloutButtonVisible = Dto.Create(p.IsCalloutButtonVisible);
				IsHighlightButtonVisible = Dto.Create(p.IsHighlightButtonVisible);
				IsLineButtonVisible = Dto.Create(p.IsLineButtonVisible);
				IsRectangleButtonVisible = Dto.Create(p.IsRectangleButtonVisible);
				IsEllipseButtonVisible = Dto.Create(p.IsEllipseButtonVisible);
				IsPolygonButtonVisible = Dto.Create(p.IsPolygonButtonVisible);
				IsTextButtonVisible = Dto.Create(p.IsTextButtonVisible);
				IsSelectButtonVisible = Dto.Create(p.IsSelectButtonVisible);
				IsEraseButtonVisible = Dto.Create(p.IsEraseButtonVisible);
				IsRotatePageLeftButtonVisible = Dto.Create(p.IsRotatePageLeftButtonVisible);
				IsRotatePageRightButtonVisible = Dto.Create(p.IsRotatePageRightButtonVisible);
				IsPublishLockButtonVisible = Dto.Create(p.IsPublishLockButtonVisible);

				IsVideoLineButtonVisible = Dto.Create(p.IsVideoLineButtonVisible);
				IsVideoRectangleButtonVisible = Dto.Create(p.IsVideoRectangleButtonVisible);
				IsVideoEllipseButtonVisible = Dto.Create(p.IsVideoEllipseButtonVisible);
				IsVideoPolygonButtonVisible = Dto.Create(p.IsVideoPolygonButtonVisible);
				IsVideoTextButtonVisible = Dto.Create(p.IsVideoTextButtonVisible);
				IsVideoSelectButtonVisible = Dto.Create(p.IsVideoSelectButtonVisible);
				IsVideoEraseButtonVisible = Dto.Create(p.IsVideoEraseButtonVisible);
			}

			// Viewer, presentation display and transcript groups test concrete classes rather than
			// interfaces, so a new settings class that does not derive from one of these will not
			// have that group saved.
			if (s is ViewerToolbarSettings v)
			{
				IsPlayClipButtonVisible = Dto.Create(v.IsPlayClipButtonVisible);
				IsZoomVideoButtonVisible = Dto.Create(v.IsZoomVideoButtonVisible);
				IsRotateVideoLeftButtonVisible = Dto.Create(v.IsRotateVideoLeftButtonVisible);
				IsRotateVideoRightButtonVisible = Dto.Create(v.IsRotateVideoRightButtonVisible);
			}

			if (s is PresentationDisplayToolbarSettings d)
			{
				IsSeekToBeginButtonVisible = Dto.Create(d.IsSeekToBeginButtonVisible);
				IsFastReverseButtonVisible = Dto.Create(d.IsFastReverseButtonVisible);
				IsSlowReverseButtonVisible = Dto.Create(d.IsSlowReverseButtonVisible);
				IsFrameStepBackwardButtonVisible = Dto.Create(d.IsFrameStepBackwardButtonVisible);
				IsPlayButtonVisible = Dto.Create(d.IsPlayButtonVisible);
				IsFrameStepForwardButtonVisible = Dto.Create(d.IsFrameStepForwardButtonVisible);
				IsSlowForwardButtonVisible = Dto.Create(d.IsSlowForwardButtonVisible);
				IsFastForwardButtonVisible = Dto.Create(d.IsFastForwardButtonVisible);
				IsSeekToEndButtonVisible = Dto.Create(d.IsSeekToEndButtonVisible);
				IsNotebookMenuVisible = Dto.Create(d.IsNotebookMenuVisible);
			}

			if (s is TranscriptToolbarSettings t)
			{
				IsPublishButtonVisible = Dto.Create(t.IsPublishButtonVisible);
				IsPreviewSelectionButtonVisible = Dto.Create(t.IsPreviewSelectionButtonVisible);
				IsAddSelectionButtonVisible = Dto.Create(t.IsAddSelectionButtonVisible);
				IsAddFullTranscriptAsNewListButtonVisible = Dto.Create(t.IsAddFullTranscriptAsNewListButtonVisible);
				IsPinTranscriptButtonVisible = Dto.Create(t.IsPinTranscriptButtonVisible);
				IsTextSizeMenuVisible = Dto.Create(t.IsTextSizeMenuVisible);
				IsDepositionListVisible = Dto.Create(t.IsDepositionListVisible);
				IsHighlighterListVisible = Dto.Create(t.IsHighlighterListVisible);
				IsShowHideColumnMenuVisible = Dto.Create(t.IsShowHideColumnMenuVisible);
				IsGoToFieldVisible = Dto.Create(t.IsGoToFieldVisible);
				IsSearchFieldVisible = Dto.Create(t.IsSearchFieldVisible);
			}
		}

		/// <summary>
		/// Merges settings from a session (or preset) file 
		/// </summary>

		public override void CopyTo(IToolbarSettings destination, bool deepCopy = false)
		{
			// Merge rather than replace: each value is written only when TryGetValue reports it
			// present, so a file written before a button existed leaves the destination's current
			// setting untouched.
			if (IsVisible.TryGetValue(out var isVisible)) destination.IsVisible = isVisible;
			if (Position.TryGetValue(out var position)) destination.Position = position;
			// UIScale is applied before IsFloating here, unlike the constructor order; nothing in
			// this method depends on that order.
			if (UIScale.TryGetValue(out var uiScale)) destination.UIScale = uiScale;
			if (IsFloating.TryGetValue(out var isFloating)) destination.IsFloating = isFloating;

			// Branches are chosen by the destination's type, not by which values the file holds,
			// so loading a presentation toolbar file onto a transcript toolbar copies only the
			// common values and anything both types share.
			if (destination is IPresentationToolbarSettings p)
			{
				if (IsOnAirButtonVisible.TryGetValue(out var isOnAirVisible)) p.IsOnAirButtonVisible = isOnAirVisible;
				if (IsPresentationButtonVisible.TryGetValue(out var isPresentationVisible)) p.IsPresentationButtonVisible = isPresentationVisible;
				if (IsAspectButtonVisible.TryGetValue(out var isAspectVisible)) p.IsAspectButtonVisible = isAspectVisible;
				if (IsToggleVisiblityButtonVisible.TryGetValue(out var isToggleVisibleVisible)) p.IsToggleVisiblityButtonVisible = isToggleVisibleVisible;
				if (IsBlankScreenButtonVisible.TryGetValue(out var isBlankVisible)) p.IsBlankScreenButtonVisible = isBlankVisible;
				if (IsBlankVideoButtonVisible.TryGetValue(out var isBlankVideoVisible)) p.IsBlankVideoButtonVisible = isBlankVideoVisible;
				if (IsAddToTargetNotebookButtonVisible.TryGetValue(out var isAddToTargetNotebookVisible)) p.IsAddToTargetNotebookButtonVisible = isAddToTargetNotebookVisible;
				if (IsSaveAnnotationButtonVisible.TryGetValue(out var isSaveVisible)) p.IsSaveAnnotationButtonVisible = isSaveVisible;
				if (IsUpdateAnnotationButtonVisible.TryGetValue(out var isUpdateVisible)) p.IsUpdateAnnotationButtonVisible = isUpdateVisible;
				if (IsZoomPageButtonVisible.TryGetValue(out var isZoomVisible)) p.IsZoomPageButtonVisible = isZoomVisible;
				if (IsFullWidthButtonVisible.TryGetValue(out var isFullWidthVisible)) p.IsFullWidthButtonVisible = isFullWidthVisible;
				if (IsFullHeightButtonVisible.TryGetValue(out var isFullHeightVisible)) p.IsFullHeightButtonVisible = isFullHeightVisible;
				if (IsSplitScreenButtonVisible.TryGetValue(out var isSplitScreenVisible)) p.IsSplitScreenButtonVisible = isSplitScreenVisible;
				if (IsCalloutButtonVisible.TryGetValue(out var isCalloutVisible)) p.IsCalloutButtonVisible = isCalloutVisible;
				if (IsHighlightButtonVisible.TryGetValue(out var isHighlightVisible)) p.IsHighlightButtonVisible = isHighlightVisible;
				if (IsLineButtonVisible.TryGetValue(out var isLineVisible)) p.IsLineButtonVisible = isLineVisible;
				if (IsRectangleButtonVisible.TryGetValue(out var isRectangleVisible)) p.IsRectangleButtonVisible = isRectangleVisible;
				if (IsEllipseButtonVisible.TryGetValue(out var isEllipseVisible)) p.IsEllipseButtonVisible = isEllipseVisible;
				if (IsPolygonButtonVisible.TryGetValue(out var isPolygonVisible)) p.IsPolygonButtonVisible = isPolygonVisible;
				if (IsTextButtonVisible.TryGetValue(out var isTextVisible)) p.IsTextButtonVisible = isTextVisible;
				if (IsSelectButtonVisible.TryGetValue(out var isSelectVisible)) p.IsSelectButtonVisible = isSelectVisible;
				if (IsEraseButtonVisible.TryGetValue(out var isEraseVisible)) p.IsEraseButtonVisible = isEraseVisible;
				if (IsRotatePageLeftButtonVisible.TryGetValue(out var isRotateLeftVisible)) p.IsRotatePageLeftButtonVisible = isRotateLeftVisible;
				if (IsRotatePageRightButtonVisible.TryGetValue(out var isRotateRightVisible)) p.IsRotatePageRightButtonVisible = isRotateRightVisible;
				if (IsPublishLockButtonVisible.TryGetValue(out var isPublishLockVisible)) p.IsPublishLockButtonVisible = isPublishLockVisible;

				// The video annotation buttons belong to the presentation group, so they are
				// copied only when the destination implements IPresentationToolbarSettings.
				if (IsVideoLineButtonVisible.TryGetValue(out var isVideoLineVisible)) p.IsVideoLineButtonVisible = isVideoLineVisible;
				if (IsVideoRectangleButtonVisible.TryGetValue(out var isVideoRectVisible)) p.IsVideoRectangleButtonVisible = isVideoRectVisible;
				if (IsVideoEllipseButtonVisible.TryGetValue(out var isVideoEllipseVisible)) p.IsVideoEllipseButtonVisible = isVideoEllipseVisible;
				if (IsVideoPolygonButtonVisible.TryGetValue(out var isVideoPolygonVisible)) p.IsVideoPolygonButtonVisible = isVideoPolygonVisible;
				if (IsVideoTextButtonVisible.TryGetValue(out var isVideoTextVisible)) p.IsVideoTextButtonVisible = isVideoTextVisible;
				if (IsVideoSelectButtonVisible.TryGetValue(out var isVideoSelectVisible)) p.IsVideoSelectButtonVisible = isVideoSelectVisible;
				if (IsVideoEraseButtonVisible.TryGetValue(out var isVideoEraseVisible)) p.IsVideoEraseButtonVisible = isVideoEraseVisible;
			}

			// The rotate and zoom video buttons are restored only for viewer toolbar settings,
			// matching where the constructor captures them.
			if (destination is ViewerToolbarSettings v)
			{
				if (IsPlayClipButtonVisible.TryGetValue(out var isPlayClipVisible)) v.IsPlayClipButtonVisible = isPlayClipVisible;
				if (IsZoomVideoButtonVisible.TryGetValue(out var isZoomVideoVisible)) v.IsZoomVideoButtonVisible = isZoomVideoVisible;
				if (IsRotateVideoLeftButtonVisible.TryGetValue(out var isRotateVideoLeftVisible)) v.IsRotateVideoLeftButtonVisible = isRotateVideoLeftVisible;
				if (IsRotateVideoRightButtonVisible.TryGetValue(out var isRotateVideoRightVisible)) v.IsRotateVideoRightButtonVisible = isRotateVideoRightVisible;
			}

			if (destination is PresentationDisplayToolbarSettings d)
			{
				if (IsSeekToBeginButtonVisible.TryGetValue(out var isSeekToBeginVisible)) d.IsSeekToBeginButtonVisible = isSeekToBeginVisible;
				if (IsFastReverseButtonVisible.TryGetValue(out var isFastReverseVisible)) d.IsFastReverseButtonVisible = isFastReverseVisible;
				if (IsSlowReverseButtonVisible.TryGetValue(out var isSlowReverseVisible)) d.IsSlowReverseButtonVisible = isSlowReverseVisible;
				if (IsFrameStepBackwardButtonVisible.TryGetValue(out var isFrameStepBackwardVisible)) d.IsFrameStepBackwardButtonVisible = isFrameStepBackwardVisible;
				if (IsPlayButtonVisible.TryGetValue(out var isPlayVisible)) d.IsPlayButtonVisible = isPlayVisible;
				if (IsFrameStepForwardButtonVisible.TryGetValue(out var isFrameStepForwardVisible)) d.IsFrameStepForwardButtonVisible = isFrameStepForwardVisible;
				if (IsSlowForwardButtonVisible.TryGetValue(out var isSlowForwardVisible)) d.IsSlowForwardButtonVisible = isSlowForwardVisible;
				if (IsFastForwardButtonVisible.TryGetValue(out var isFastForwardVisible)) d.IsFastForwardButtonVisible = isFastForwardVisible;
				if (IsSeekToEndButtonVisible.TryGetValue(out var isSeekToEndVisible)) d.IsSeekToEndButtonVisible = isSeekToEndVisible;
				if (IsNotebookMenuVisible.TryGetValue(out var isNotebookMenuVisible)) d.IsNotebookMenuVisible = isNotebookMenuVisible;
			}

			if (destination is TranscriptToolbarSettings t)
			{
				if (IsPublishButtonVisible.TryGetValue(out var isPublishVisible)) t.IsPublishButtonVisible = isPublishVisible;
				if (IsPreviewSelectionButtonVisible.TryGetValue(out var isPreviewSelectionVisible)) t.IsPreviewSelectionButtonVisible = isPreviewSelectionVisible;
				if (IsAddSelectionButtonVisible.TryGetValue(out var isAddSelectionVisible)) t.IsAddSelectionButtonVisible = isAddSelectionVisible;
				if (IsAddFullTranscriptAsNewListButtonVisible.TryGetValue(out var isAddFullTranscriptAsNewListVisible)) t.IsAddFullTranscriptAsNewListButtonVisible = isAddFullTranscriptAsNewListVisible;
				if (IsPinTranscriptButtonVisible.TryGetValue(out var isPinTranscriptVisible)) t.IsPinTranscriptButtonVisible = isPinTranscriptVisible;
				if (IsTextSizeMenuVisible.TryGetValue(out var isTextSizeMenuVisible)) t.IsTextSizeMenuVisible = isTextSizeMenuVisible;
				if (IsDepositionListVisible.TryGetValue(out var isDepositionListVisible)) t.IsDepositionListVisible = isDepositionListVisible;
				if (IsHighlighterListVisible.TryGetValue(out var isHighlighterListVisible)) t.IsHighlighterListVisible = isHighlighterListVisible;
				if (IsShowHideColumnMenuVisible.TryGetValue(out var isShowHideColumnMenuVisible)) t.IsShowHideColumnMenuVisible = isShowHideColumnMenuVisible;
				if (IsGoToFieldVisible.TryGetValue(out var isGoToFieldVisible)) t.IsGoToFieldVisible = isGoToFieldVisible;
				if (IsSearchFieldVisible.TryGetValue(out var isSearchFieldVisible)) t.IsSearchFieldVisible = isSearchFieldVisible;
			}
		}

		/// <summary>
		/// Is the toolbar visible
		/// </summary>

		public ValueDto<bool> IsVisible { get; set; }

		/// <summary>
		/// Toolbars' position on window presenter
		/// </summary>

		public ValueDto<Side> Position { get; set; }

		/// <summary>
		/// Is the toolbar floating
		/// </summary>

		public ValueDto<bool> IsFloating { get; set; }

		/// <summary>
		/// Scale UI
		/// </summary>

		public ValueDto<float> UIScale { get; set; }

		/// <summary>
		/// Is the on air button visible
		/// </summary>

		public ValueDto<bool> IsOnAirButtonVisible { get; set; }

		/// <summary>
		/// Is the presentation (annotation) button visible
		/// </summary>

		public ValueDto<bool> IsPresentationButtonVisible { get; set; }

		/// <summary>
		/// Is the aspect (on/out/cut) button visible
		/// </summary>

		public ValueDto<bool> IsAspectButtonVisible { get; set; }

		/// <summary>
		/// Is the visibility toggle button visible
		/// </summary>

		public ValueDto<bool> IsToggleVisiblityButtonVisible { get; set; }

		/// <summary>
		/// Is the blank screen button visible
		/// </summary>

		public ValueDto<bool> IsBlankScreenButtonVisible { get; set; }

		/// <summary>
		/// Is the blank video button visible
		/// </summary>

		public ValueDto<bool> IsBlankVideoButtonVisible { get; set; }

		/// <summary>
		/// Is the add target notebook (+) button visible
		/// </summary>

		public ValueDto<bool> IsAddToTargetNotebookButtonVisible { get; set; }

		/// <summary>
		/// Is the save annotation button visible
		/// </summary>

		public ValueDto<bool> IsSaveAnnotationButtonVisible { get; set; }

		/// <summary>
		/// Is the update annotation button visible
		/// </summary>

		public ValueDto<bool> IsUpdateAnnotationButtonVisible { get; set; }

		/// <summary>
		/// Is the fit page button visible
		/// </summary>

		public ValueDto<bool> IsZoomPageButtonVisible { get; set; }

		/// <summary>
		/// Is the zoom width button visible
		/// </summary>

		public ValueDto<bool> IsFullWidthButtonVisible { get; set; }

		/// <summary>
		/// Is the zoom height button visible
		/// </summary>

		public ValueDto<bool> IsFullHeightButtonVisible { get; set; }

		/// <summary>
		/// Is the split screen button visible
		/// </summary>

		public ValueDto<bool> IsSplitScreenButtonVisible { get; set; }

		/// <summary>
		/// Is the callout button visible
		/// </summary>

		public ValueDto<bool> IsCalloutButtonVisible { get; set; }

		/// <summary>
		/// Is the highlight button visible
		/// </summary>

		public ValueDto<bool> IsHighlightButtonVisible { get; set; }

		/// <summary>
		/// Is the line button visible
		/// </summary>

		public ValueDto<bool> IsLineButtonVisible { get; set; }

		/// <summary>
		/// Is the rectangle button visible
		/// </summary>

		public ValueDto<bool> IsRectangleButtonVisible { get; set; }

		/// <summary>
		/// Is the ellipse button visible
		/// </summary>

		public ValueDto<bool> IsEllipseButtonVisible { get; set; }

		/// <summary>
		/// Is the polygon button visible
		/// </summary>

		public ValueDto<bool> IsPolygonButtonVisible { get; set; }

		/// <summary>
		/// Is the text button visible
		/// </summary>

		public ValueDto<bool> IsTextButtonVisible { get; set; }

		/// <summary>
		/// Is the select button visible
		/// </summary>

		public ValueDto<bool> IsSelectButtonVisible { get; set; }

		/// <summary>
		/// Is the erase button visible
		/// </summary>

		public ValueDto<bool> IsEraseButtonVisible { get; set; }

		/// <summary>
		/// Is the rotate left button visible
		/// </summary>

		public ValueDto<bool> IsRotatePageLeftButtonVisible { get; set; }

		/// <summary>
		/// Is the rotate right button visible
		/// </summary>

		public ValueDto<bool> IsRotatePageRightButtonVisible { get; set; }

		/// <summary>
		/// Is the publish lock button visible
		/// </summary>

		public ValueDto<bool> IsPublishLockButtonVisible { get; set; }

		/// <summary>
		/// Is the zoom video button visible
		/// </summary>

		public ValueDto<bool> IsZoomVideoButtonVisible { get; set; }

		/// <summary>
		/// Is the play clip button visible
		/// </summary>

		public ValueDto<bool> IsPlayClipButtonVisible { get; set; }

		/// <summary>
		/// Is the rotate video left button visible
		/// </summary>

		public ValueDto<bool> IsRotateVideoLeftButtonVisible { get; set; }

		/// <summary>
		/// Is the rotate video right button visible
		/// </summary>

		public ValueDto<bool> IsRotateVideoRightButtonVisible { get; set; }

		/// <summary>
		/// Is the seek to begin button visible
		/// </summary>

		public ValueDto<bool> IsSeekToBeginButtonVisible { get; set; }

		/// <summary>
		/// Is the fast reverse button visible
		/// </summary>

		public ValueDto<bool> IsFastReverseButtonVisible { get; set; }

		/// <summary>
		/// Is the slow reverse button visible
		/// </summary>

		public ValueDto<bool> IsSlowReverseButtonVisible { get; set; }

		/// <summary>
		/// Is the frame step backward button visible
		/// </summary>

		public ValueDto<bool> IsFrameStepBackwardButtonVisible { get; set; }

		/// <summary>
		/// Is the play button visible
		/// </summary>

		public ValueDto<bool> IsPlayButtonVisible { get; set; }

		/// <summary>
		/// Is the frame step forward button visible
		/// </summary>

		public ValueDto<bool> IsFrameStepForwardButtonVisible { get; set; }

		/// <summary>
		/// Is the slow forward button visible
		/// </summary>

		public ValueDto<bool> IsSlowForwardButtonVisible { get; set; }

		/// <summary>
		/// Is the fast forward button visible
		/// </summary>

		public ValueDto<bool> IsFastForwardButtonVisible { get; set; }

		/// <summary>
		/// Is the seek to end button visible
		/// </summary>

		public ValueDto<bool> IsSeekToEndButtonVisible { get; set; }

		/// <summary>
		/// Is the notebook menu visible
		/// </summary>

		public ValueDto<bool> IsNotebookMenuVisible { get; set; }

		/// <summary>
		/// Is the publish transcript button visible
		/// </summary>

		public ValueDto<bool> IsPublishButtonVisible { get; set; }

		/// <summary>
		/// Is the preview button visible
		/// </summary>

		public ValueDto<bool> IsPreviewSelectionButtonVisible { get; set; }

		/// <summary>
		/// Is the add to highlighter button visible
		/// </summary>

		public ValueDto<bool> IsAddSelectionButtonVisible { get; set; }

		/// <summary>
		/// Is the add entire transcript to new highlighter button visible
		/// </summary>

		public ValueDto<bool> IsAddFullTranscriptAsNewListButtonVisible { get; set; }

		/// <summary>
		/// Is the pin transcript checkbox visible
		/// </summary>

		public ValueDto<bool> IsPinTranscriptButtonVisible { get; set; }

		/// <summary>
		/// Is the text size menu visible
		/// </summary>

		public ValueDto<bool> IsTextSizeMenuVisible { get; set; }

		/// <summary>
		/// Is the deposition list visible
		/// </summary>

		public ValueDto<bool> IsDepositionListVisible { get; set; }

		/// <summary>
		/// Is the highlighter list visible
		/// </summary>

		public ValueDto<bool> IsHighlighterListVisible { get; set; }

		/// <summary>
		/// Is the column selection list visible
		/// </summary>

		public ValueDto<bool> IsShowHideColumnMenuVisible { get; set; }

		/// <summary>
		/// Is the go to field visible
		/// </summary>

		public ValueDto<bool> IsGoToFieldVisible { get; set; }

		/// <summary>
		/// Is the search field visible
		/// </summary>

		public ValueDto<bool> IsSearchFieldVisible { get; set; }

		/// <summary>
		/// Is the video line button visible
		/// </summary>

		public ValueDto<bool> IsVideoLineButtonVisible { get; set; }

		/// <summary>
		/// Is the video rectangle button visible
		/// </summary>

		public ValueDto<bool> IsVideoRectangleButtonVisible { get; set; }

		/// <summary>
		/// Is the video ellipse button visible
		/// </summary>

		public ValueDto<bool> IsVideoEllipseButtonVisible { get; set; }

		/// <summary>
		/// Is the video polygon button visible
		/// </summary>

		public ValueDto<bool> IsVideoPolygonButtonVisible { get; set; }

		/// <summary>
		/// Is the video text button visible
		/// </summary>

		public ValueDto<bool> IsVideoTextButtonVisible { get; set; }

		/// <summary>
		/// Is the video select button visible
		/// </summary>

		public ValueDto<bool> IsVideoSelectButtonVisible { get; set; }

		/// <summary>
		/// Is the video erase button visible
		/// </summary>

		public ValueDto<bool> IsVideoEraseButtonVisible { get; set; }
	}
}
