/*
 * Stores the options for the legacy transcript report: the report variant, layout flags for a full
 * first page and word wrap, highlighting with a minimum lightness, a color key and a cover page.
 * It also holds two text styles, one for normal and one for condensed text. SetDefaults sets these
 * values and the fonts of both styles. The typed CopyTo copies the scalar fields first, then
 * copies each text style into the destination's own style object. The ReportSettings overload
 * redirects to the LegacyTranscriptReportSettings member of the aggregate it is given.
 */
using System;
using System.Collections.Generic;

using OblaRo.Drawing;
using OblaRo.IO;

namespace OblaRo.Settings
{
    public class LegacyTranscriptReportSettings: ReportTypeSettings<LegacyTranscriptReportSettings>
    {
        #region Fields
        private TranscriptReportType _reportType;
        private bool _isFirstPageFull;
        private bool _isWordWrapEnabled;
        private float _minHighlightLightness;
        private bool _highlightTranscriptText;
        private bool _printColorKey;
        private bool _includeCoverPage;
        #endregion //Fields


        #region Methods
        public override void SetDefaults()
        {
            this.ReportType = TranscriptReportType.CondensedVertical;
            this.PrintColorKey = true;
            this.HighlightTranscriptText = true;
            // Both text styles default to Arial: 12 pt for normal text and 7 pt for condensed
            // text.
            this.NormalTextStyle.Format.FontFamily = "Arial";
            this.NormalTextStyle.Format.FontSize = 12f;
            this.CondensedTextStyle.Format.FontFamily = "Arial";
            this.CondensedTextStyle.Format.FontSize = 7f;
            this.IsFirstPageFull = true;
            this.HighlightTranscriptText = false;
            this.MinHighlightLightness = 0.85f;
            this.IncludeCoverPage = true;
            this.ShowInViewer = true;
            this.ShowInFilesystem = false;
            this.FilenameFormat = FilenameFormat.IdName;
        }

        /// <summary>
        /// Redirects to the typed overload, using the destination's LegacyTranscriptReportSettings
        /// member as the target.
        /// </summary>
        public override void CopyTo(ReportSettings destination, bool deepCopy = false) =>
            CopyTo(destination.LegacyTranscriptReportSettings, deepCopy);

        public override void CopyTo(LegacyTranscriptReportSettings destination, bool deepCopy = false)
        {
            // The base copy runs first. Then the seven scalar fields declared here are copied one
            // by one.
            base.CopyTo(destination, deepCopy);
            destination.ReportType = this.ReportType;
            destination.IsFirstPageFull = this.IsFirstPageFull;
            destination.IsWordWrapEnabled = this.IsWordWrapEnabled;
            destination.MinHighlightLightness = this.MinHighlightLightness;
            destination.HighlightTranscriptText = this.HighlightTranscriptText;
            destination.PrintColorKey = this.PrintColorKey;
            destination.IncludeCoverPage = this.IncludeCoverPage;
            // The text styles are get-only, so their contents are copied into the destination's
            // existing TextStyle objects. The deepCopy flag is passed along unchanged.
            this.NormalTextStyle.CopyTo(destination.NormalTextStyle, deepCopy);
            this.CondensedTextStyle.CopyTo(destination.CondensedTextStyle, deepCopy);
        }
        #endregion //Methods


        #region Properties
        /// <summary>
        /// Both styles are created with the object and never reassigned. SetDefaults and CopyTo
        /// change their contents in place.
        /// </summary>
        public TextStyle NormalTextStyle { get; } = new TextStyle();
        public TextStyle CondensedTextStyle { get; } = new TextStyle();
        
        public TranscriptReportType ReportType
        {
            get => _reportType;
            set { Notifier.SetProperty(ref _reportType, value); }
        }

        public bool IsFirstPageFull
        {
            get => _isFirstPageFull;
            set { Notifier.SetProperty(ref _isFirstPageFull, value); }
        }


        public bool IsWordWrapEnabled
        {
            get => _isWordWrapEnabled;
            set { Notifier.SetProperty(ref _isWordWrapEnabled, value); }
        }

        public float MinHighlightLightness
        {
            get => _minHighlightLightness;
            set { Notifier.SetProperty(ref _minHighlightLightness, value); }
        }

        public bool HighlightTranscriptText
        {
            get => _highlightTranscriptText;
            set { Notifier.SetProperty(ref _highlightTranscriptText, value); }
        }

        public bool PrintColorKey
        {
            get => _printColorKey;
            set { Notifier.SetProperty(ref _printColorKey, value); }
        }

        public bool IncludeCoverPage
        {
            get => _includeCoverPage;
            set { Notifier.SetProperty(ref _includeCoverPage, value); }
        }
        #endregion //Properties
    }
}
