/*
 * Holds one visibility flag for each button of a presentation toolbar, layered on top of the
 * shared toolbar state inherited from ToolbarSettings<T>. Each flag has a private backing field
 * and a public property whose setter goes through Notifier.SetProperty. SetDefaults, CopyTo and
 * IsEquivalent each handle the same 34 flags, and each calls its base version first, so inherited
 * toolbar state is reset, copied or compared before these flags. Adding a button means touching
 * five places: field, property, SetDefaults, CopyTo and IsEquivalent. Missing one leaves that flag
 * unreset, uncopied or ignored when instances are compared.
 */
using MvvmCross.ViewModels;

namespace OblaRo.Settings
{
    /// <summary>
    /// The self-referencing constraint makes T a subclass of this class with a parameterless
    /// constructor. That lets CopyTo take a T and lets IsEquivalent cast to T and read the flags
    /// directly. A concrete class is declared as Foo : PresentationToolbarSettingsBase&lt;Foo&gt;,
    /// and its CopyTo and IsEquivalent then work in terms of Foo.
    /// </summary>
    public class PresentationToolbarSettingsBase<T> : ToolbarSettings<T>, IPresentationToolbarSettings
        where T : PresentationToolbarSettingsBase<T>, new()
    {
        /// <summary>
        /// The backing fields start at the C# default of false, so every flag reads false until
        /// something assigns it, for instance SetDefaults or CopyTo. Within this class, each write
        /// to them goes through the matching property setter.
        /// </summary>
        private bool _isOnAirButtonVisible;
        private bool _isPresentationButtonVisible;
        private bool _isAspectButtonVisible;
        private bool _isAddToTargetNotebookButtonVisible;
        private bool _isSaveAnnotationButtonVisible;
        private bool _isToggleVisiblityButtonVisible;
        private bool _isBlankScreenButtonVisible;
        private bool _isBlankVideoButtonVisible;
        private bool _isToggleVideoButtonVisible;
        private bool _isUpdateAnnotationButtonVisible;
        private bool _isZoomPageButtonVisible;
        private bool _isFullWidthButtonVisible;
        private bool _isFullHeightButtonVisible;
        private bool _isSplitScreenButtonVisible;
        private bool _isCalloutButtonVisible;
        private bool _isHighlightButtonVisible;
        private bool _isLineButtonVisible;
        private bool _isRectangleButtonVisible;
        private bool _isEllipseButtonVisible;
        private bool _isPolygonButtonVisible;
        private bool _isTextButtonVisible;
        private bool _isSelectButtonVisible;
        private bool _isEraseButtonVisible;
        private bool _isRotatePageLeftButtonVisible;
        private bool _isRotatePageRightButtonVisible;
        private bool _isZoomVideoButtonVisible;
        private bool _isPublishLockButtonVisible;
        private bool _isVideoLineButtonVisible;
        private bool _isVideoRectangleButtonVisible;
        private bool _isVideoEllipseButtonVisible;
        private bool _isVideoPolygonButtonVisible;
        private bool _isVideoTextButtonVisible;
        private bool _isVideoSelectButtonVisible;
        private bool _isVideoEraseButtonVisible;

        /// <summary>
        /// Every flag property has this shape: the getter returns the backing field, and the setter
        /// passes that field by reference to Notifier.SetProperty. Writing a field directly would
        /// skip whatever Notifier does on a change, so assignments elsewhere in the class use the
        /// properties.
        /// </summary>
        public bool IsOnAirButtonVisible
        {
            get => _isOnAirButtonVisible;
            set => Notifier.SetProperty(ref _isOnAirButtonVisible, value);
        }

        public bool IsPresentationButtonVisible
        {
            get => _isPresentationButtonVisible;
            set => Notifier.SetProperty(ref _isPresentationButtonVisible, value);
        }

        public bool IsAspectButtonVisible
        {
            get => _isAspectButtonVisible;
            set => Notifier.SetProperty(ref _isAspectButtonVisible, value);
        }
        
        /// <summary>
        /// The name is used exactly as spelled here by SetDefaults, CopyTo and IsEquivalent.
        /// Renaming it means updating all of them and any bindings that refer to it by name.
        /// </summary>
        public bool IsToggleVisiblityButtonVisible
        {
            get => _isToggleVisiblityButtonVisible;
            set => Notifier.SetProperty(ref _isToggleVisiblityButtonVisible, value);
        }

        public bool IsBlankScreenButtonVisible
        {
            get => _isBlankScreenButtonVisible;
            set => Notifier.SetProperty(ref _isBlankScreenButtonVisible, value);
        }

        public bool IsBlankVideoButtonVisible
        {
            get => _isBlankVideoButtonVisible;
            set => Notifier.SetProperty(ref _isBlankVideoButtonVisible, value);
        }

        public bool IsToggleVideoButtonVisible
        {
            get => _isToggleVideoButtonVisible;
            set => Notifier.SetProperty(ref _isToggleVideoButtonVisible, value);
        }

        public bool IsAddToTargetNotebookButtonVisible
        {
            get => _isAddToTargetNotebookButtonVisible;
            set => Notifier.SetProperty(ref _isAddToTargetNotebookButtonVisible, value);
        }

        public bool IsSaveAnnotationButtonVisible
        {
            get => _isSaveAnnotationButtonVisible;
            set => Notifier.SetProperty(ref _isSaveAnnotationButtonVisible, value);
        }

        public bool IsUpdateAnnotationButtonVisible
        {
            get => _isUpdateAnnotationButtonVisible;
            set => Notifier.SetProperty(ref _isUpdateAnnotationButtonVisible, value);
        }

        /// <summary>
        /// The zoom, full-width, full-height and split-screen flags are independent booleans.
        /// Nothing here stops several of them being visible together, or all of them being hidden.
        /// </summary>
        public bool IsZoomPageButtonVisible
        {
            get => _isZoomPageButtonVisible;
            set => Notifier.SetProperty(ref _isZoomPageButtonVisible, value);
        }

        public bool IsFullWidthButtonVisible
        {
            get => _isFullWidthButtonVisible;
            set => Notifier.SetProperty(ref _isFullWidthButtonVisible, value);
        }

        public bool IsFullHeightButtonVisible
        {
            get => _isFullHeightButtonVisible;
            set => Notifier.SetProperty(ref _isFullHeightButtonVisible, value);
        }

        public bool IsSplitScreenButtonVisible
        {
            get => _isSplitScreenButtonVisible;
            set => Notifier.SetProperty(ref _isSplitScreenButtonVisible, value);
        }

        public bool IsCalloutButtonVisible
        {
            get => _isCalloutButtonVisible;
            set => Notifier.SetProperty(ref _isCalloutButtonVisible, value);
        }

        public bool IsHighlightButtonVisible
        {
            get => _isHighlightButtonVisible;
            set => Notifier.SetProperty(ref _isHighlightButtonVisible, value);
        }

        public bool IsLineButtonVisible
        {
            get => _isLineButtonVisible;
            set => Notifier.SetProperty(ref _isLineButtonVisible, value);
        }

        public bool IsRectangleButtonVisible
        {
            get => _isRectangleButtonVisible;
            set => Notifier.SetProperty(ref _isRectangleButtonVisible, value);
        }

        public bool IsEllipseButtonVisible
        {
            get => _isEllipseButtonVisible;
            set => Notifier.SetProperty(ref _isEllipseButtonVisible, value);
        }

        public bool IsPolygonButtonVisible
        {
            get => _isPolygonButtonVisible;
            set => Notifier.SetProperty(ref _isPolygonButtonVisible, value);
        }

        public bool IsTextButtonVisible
        {
            get => _isTextButtonVisible;
            set => Notifier.SetProperty(ref _isTextButtonVisible, value);
        }

        public bool IsSelectButtonVisible
        {
            get => _isSelectButtonVisible;
            set => Notifier.SetProperty(ref _isSelectButtonVisible, value);
        }

        public bool IsEraseButtonVisible
        {
            get => _isEraseButtonVisible;
            set => Notifier.SetProperty(ref _isEraseButtonVisible, value);
        }

        /// <summary>
        /// Rotate left and rotate right are separate flags, so one direction can be shown without
        /// the other.
        /// </summary>
        public bool IsRotatePageLeftButtonVisible
        {
            get => _isRotatePageLeftButtonVisible;
            set => Notifier.SetProperty(ref _isRotatePageLeftButtonVisible, value);
        }

        public bool IsRotatePageRightButtonVisible
        {
            get => _isRotatePageRightButtonVisible;
            set => Notifier.SetProperty(ref _isRotatePageRightButtonVisible, value);
        }

        public bool IsZoomVideoButtonVisible
        {
            get => _isZoomVideoButtonVisible;
            set => Notifier.SetProperty(ref _isZoomVideoButtonVisible, value);
        }

        public bool IsPublishLockButtonVisible
        {
            get => _isPublishLockButtonVisible;
            set => Notifier.SetProperty(ref _isPublishLockButtonVisible, value);
        }

        /// <summary>
        /// The Video* drawing flags parallel the page drawing flags above (line, rectangle,
        /// ellipse, polygon, text, select, erase) but are stored separately. Hiding a page tool
        /// therefore leaves its video counterpart as it was, and the reverse.
        /// </summary>
        public bool IsVideoLineButtonVisible
        {
            get => _isVideoLineButtonVisible;
            set => Notifier.SetProperty(ref _isVideoLineButtonVisible, value);
        }

        public bool IsVideoRectangleButtonVisible
        {
            get => _isVideoRectangleButtonVisible;
            set => Notifier.SetProperty(ref _isVideoRectangleButtonVisible, value);
        }

        public bool IsVideoEllipseButtonVisible
        {
            get => _isVideoEllipseButtonVisible;
            set => Notifier.SetProperty(ref _isVideoEllipseButtonVisible, value);
        }

        public bool IsVideoPolygonButtonVisible
        {
            get => _isVideoPolygonButtonVisible;
            set => Notifier.SetProperty(ref _isVideoPolygonButtonVisible, value);
        }

        public bool IsVideoTextButtonVisible
        {
            get => _isVideoTextButtonVisible;
            set => Notifier.SetProperty(ref _isVideoTextButtonVisible, value);
        }

        public bool IsVideoSelectButtonVisible
        {
            get => _isVideoSelectButtonVisible;
            set => Notifier.SetProperty(ref _isVideoSelectButtonVisible, value);
        }

        public bool IsVideoEraseButtonVisible
        {
            get => _isVideoEraseButtonVisible;
            set => Notifier.SetProperty(ref _isVideoEraseButtonVisible, value);
        }

        // METHODS
        public override void SetDefaults()
        {
            // Inherited defaults are applied first. A subclass override that calls base gets both
            // the toolbar defaults and these flags, and can then change individual flags after the
            // call.
            base.SetDefaults();

            // Every flag is assigned, not only the ones that differ from false. Calling
            // SetDefaults on an instance that was customised therefore resets all 34 buttons, and
            // any hidden button becomes visible again.
            IsOnAirButtonVisible = true;
            IsPresentationButtonVisible = true;
            IsAspectButtonVisible = true;
            IsToggleVisiblityButtonVisible = true;
            IsBlankScreenButtonVisible = true;
            // Blank video is the one button that is off by default; the other 33 flags are set to
            // true.
            IsBlankVideoButtonVisible = false;
            IsToggleVideoButtonVisible = true;
            IsAddToTargetNotebookButtonVisible = true;
            IsSaveAnnotationButtonVisible = true;
            IsUpdateAnnotationButtonVisible = true;
            IsZoomPageButtonVisible = true;
            IsFullWidthButtonVisible = true;
            IsFullHeightButtonVisible = true;
            IsSplitScreenButtonVisible = true;
            IsCalloutButtonVisible = true;
            IsHighlightButtonVisible = true;
            IsLineButtonVisible = true;
            IsRectangleButtonVisible = true;
            IsEllipseButtonVisible = true;
            IsPolygonButtonVisible = true;
            IsTextButtonVisible = true;
            IsSelectButtonVisible = true;
            IsEraseButtonVisible = true;
            IsRotatePageLeftButtonVisible = true;
            IsRotatePageRightButtonVisible = true;
            IsZoomVideoButtonVisible = true;
            IsPublishLockButtonVisible = true;
            IsVideoLineButtonVisible = true;
            IsVideoRectangleButtonVisible = true;
            IsVideoEllipseButtonVisible = true;
            IsVideoPolygonButtonVisible = true;
            IsVideoTextButtonVisible = true;
            IsVideoSelectButtonVisible = true;
            IsVideoEraseButtonVisible = true;
        }

        /// <summary>
        /// Destination must be non-null, because its members are written without a check. It is
        /// typed as T, so it always carries the same set of flags as this instance.
        /// </summary>
        public override void CopyTo(T destination, bool deepCopy = false)
        {
            // The base copy runs first so that inherited toolbar values land before the flags.
            // deepCopy is only forwarded, since boolean flags have nothing to clone.
            base.CopyTo(destination, deepCopy);

            // Values are assigned through the destination's properties, not its fields, so the
            // destination's Notifier sees each change. A flag left out of this list keeps the
            // destination's old value without any error.
            destination.IsOnAirButtonVisible = IsOnAirButtonVisible;
            destination.IsPresentationButtonVisible = IsPresentationButtonVisible;
            destination.IsAspectButtonVisible = IsAspectButtonVisible;
            destination.IsToggleVisiblityButtonVisible = IsToggleVisiblityButtonVisible;
            destination.IsBlankScreenButtonVisible = IsBlankScreenButtonVisible;
            destination.IsBlankVideoButtonVisible = IsBlankVideoButtonVisible;
            destination.IsToggleVideoButtonVisible = IsToggleVideoButtonVisible;
            destination.IsAddToTargetNotebookButtonVisible = IsAddToTargetNotebookButtonVisible;
            destination.IsSaveAnnotationButtonVisible = IsSaveAnnotationButtonVisible;
            destination.IsUpdateAnnotationButtonVisible = IsUpdateAnnotationButtonVisible;
            destination.IsZoomPageButtonVisible = IsZoomPageButtonVisible;
            destination.IsFullWidthButtonVisible = IsFullWidthButtonVisible;
            destination.IsFullHeightButtonVisible = IsFullHeightButtonVisible;
            destination.IsSplitScreenButtonVisible = IsSplitScreenButtonVisible;
            destination.IsCalloutButtonVisible = IsCalloutButtonVisible;
            destination.IsHighlightButtonVisible = IsHighlightButtonVisible;
            destination.IsLineButtonVisible = IsLineButtonVisible;
            destination.IsRectangleButtonVisible = IsRectangleButtonVisible;
            destination.IsEllipseButtonVisible = IsEllipseButtonVisible;
            destination.IsPolygonButtonVisible = IsPolygonButtonVisible;
            destination.IsTextButtonVisible = IsTextButtonVisible;
            destination.IsSelectButtonVisible = IsSelectButtonVisible;
            destination.IsEraseButtonVisible = IsEraseButtonVisible;
            destination.IsRotatePageLeftButtonVisible = IsRotatePageLeftButtonVisible;
            destination.IsRotatePageRightButtonVisible = IsRotatePageRightButtonVisible;
            destination.IsZoomVideoButtonVisible = IsZoomVideoButtonVisible;
            destination.IsPublishLockButtonVisible = IsPublishLockButtonVisible;
            destination.IsVideoLineButtonVisible = IsVideoLineButtonVisible;
            destination.IsVideoRectangleButtonVisible = IsVideoRectangleButtonVisible;
            destination.IsVideoEllipseButtonVisible = IsVideoEllipseButtonVisible;
            destination.IsVideoPolygonButtonVisible = IsVideoPolygonButtonVisible;
            destination.IsVideoTextButtonVisible = IsVideoTextButtonVisible;
            destination.IsVideoSelectButtonVisible = IsVideoSelectButtonVisible;
            destination.IsVideoEraseButtonVisible = IsVideoEraseButtonVisible;
        }

        /// <summary>
        /// tolerance reaches only the base comparison; the flags below are compared for exact
        /// equality.
        /// </summary>
        public override bool IsEquivalent(object other, Tolerance tolerance)
        {
            // A mismatch in the inherited state returns false before any flag is read.
            if (!base.IsEquivalent(other, tolerance))
            {
                return false;
            }

            // `as T` yields null both for null input and for an object that is not a T. That
            // includes a sibling subclass of this base built with a different type argument, even
            // when its flags match.
            var otherAsT = other as T;

            // Null or wrongly typed input counts as not equivalent; it does not throw.
            if (otherAsT is null) { return false; }

            // Flags are checked in order, and the first difference returns false. For example, two
            // instances that differ only in IsVideoEraseButtonVisible pass the base check and 33
            // equal comparisons, then fail on the last line.
            if (otherAsT.IsOnAirButtonVisible != IsOnAirButtonVisible) { return false; }
            if (otherAsT.IsPresentationButtonVisible != IsPresentationButtonVisible) { return false; }
            if (otherAsT.IsAspectButtonVisible != IsAspectButtonVisible) { return false; }
            if (otherAsT.IsToggleVisiblityButtonVisible != IsToggleVisiblityButtonVisible) { return false; }
            if (otherAsT.IsBlankScreenButtonVisible != IsBlankScreenButtonVisible) { return false; }
            if (otherAsT.IsBlankVideoButtonVisible != IsBlankVideoButtonVisible) { return false; }
            if (otherAsT.IsToggleVideoButtonVisible != IsToggleVideoButtonVisible) { return false; }
            if (otherAsT.IsAddToTargetNotebookButtonVisible != IsAddToTargetNotebookButtonVisible) { return false; }
            if (otherAsT.IsSaveAnnotationButtonVisible != IsSaveAnnotationButtonVisible) { return false; }
            if (otherAsT.IsUpdateAnnotationButtonVisible != IsUpdateAnnotationButtonVisible) { return false; }
            if (otherAsT.IsZoomPageButtonVisible != IsZoomPageButtonVisible) { return false; }
            if (otherAsT.IsFullWidthButtonVisible != IsFullWidthButtonVisible) { return false; }
            if (otherAsT.IsFullHeightButtonVisible != IsFullHeightButtonVisible) { return false; }
            if (otherAsT.IsSplitScreenButtonVisible != IsSplitScreenButtonVisible) { return false; }
            if (otherAsT.IsCalloutButtonVisible != IsCalloutButtonVisible) { return false; }
            if (otherAsT.IsHighlightButtonVisible != IsHighlightButtonVisible) { return false; }
            if (otherAsT.IsLineButtonVisible != IsLineButtonVisible) { return false; }
            if (otherAsT.IsRectangleButtonVisible != IsRectangleButtonVisible) { return false; }
            if (otherAsT.IsEllipseButtonVisible != IsEllipseButtonVisible) { return false; }
            if (otherAsT.IsPolygonButtonVisible != IsPolygonButtonVisible) { return false; }
            if (otherAsT.IsTextButtonVisible != IsTextButtonVisible) { return false; }
            if (otherAsT.IsSelectButtonVisible != IsSelectButtonVisible) { return false; }
            if (otherAsT.IsEraseButtonVisible != IsEraseButtonVisible) { return false; }
            if (otherAsT.IsRotatePageLeftButtonVisible != IsRotatePageLeftButtonVisible) { return false; }
            if (otherAsT.IsRotatePageRightButtonVisible != IsRotatePageRightButtonVisible) { return false; }
            if (otherAsT.IsZoomVideoButtonVisible != IsZoomVideoButtonVisible) { return false; }
            if (otherAsT.IsPublishLockButtonVisible != IsPublishLockButtonVisible) { return false; }
            if (otherAsT.IsVideoLineButtonVisible != IsVideoLineButtonVisible) { return false; }
            if (otherAsT.IsVideoRectangleButtonVisible != IsVideoRectangleButtonVisible) { return false; }
            if (otherAsT.IsVideoEllipseButtonVisible != IsVideoEllipseButtonVisible) { return false; }
            if (otherAsT.IsVideoPolygonButtonVisible != IsVideoPolygonButtonVisible) { return false; }
            if (otherAsT.IsVideoTextButtonVisible != IsVideoTextButtonVisible) { return false; }
            if (otherAsT.IsVideoSelectButtonVisible != IsVideoSelectButtonVisible) { return false; }
            if (otherAsT.IsVideoEraseButtonVisible != IsVideoEraseButtonVisible) { return false; }

            // This is reached only when the base check passes, other is a T, and all 34 flags
            // match.
            return true;
        }
    }
}
