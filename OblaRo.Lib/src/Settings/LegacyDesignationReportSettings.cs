/*
 * Stores the options for the legacy designation report: which report variant to build, whether to
 * print a color key and whether to add a cover page. These sit on top of the report settings it
 * inherits. SetDefaults fills these values along with the inherited viewer, filesystem and
 * filename choices. Each CopyTo overload then moves the values onto another instance.
 */
using System;
using System.Collections.Generic;

using OblaRo.IO;

namespace OblaRo.Settings
{
    public class LegacyDesignationReportSettings: ReportTypeSettings<LegacyDesignationReportSettings>
    {
        #region Fields
        private DesignationReportType _reportType;
        private bool _printColorKey;
        private bool _includeCoverPage;
        #endregion //Fields


        #region Methods
        public override void SetDefaults()
        {
            // Defaults are the standard variant, no color key and a cover page. The report opens
            // in the viewer rather than the filesystem and is named by IdName.
            ReportType = DesignationReportType.Standard;
            PrintColorKey = false;
            ShowInViewer = true;
            ShowInFilesystem = false;
            IncludeCoverPage = true;
            FilenameFormat = FilenameFormat.IdName;
        }

        /// <summary>
        /// Takes the aggregate ReportSettings and forwards to the typed overload, using its
        /// LegacyDesignationReportSettings member as the target.
        /// </summary>
        public override void CopyTo(ReportSettings destination, bool deepCopy = false) =>
            CopyTo(destination.LegacyDesignationReportSettings, deepCopy);

        public override void CopyTo(LegacyDesignationReportSettings destination, bool deepCopy = false)
        {
            // The base copy runs before the three fields declared in this class are copied.
            base.CopyTo(destination, deepCopy);
            destination.PrintColorKey = this.PrintColorKey;
            destination.ReportType = this.ReportType;
            destination.IncludeCoverPage = this.IncludeCoverPage;
        }
        #endregion //Methods


        #region Properties
        public bool IncludeCoverPage
        {
            get => _includeCoverPage;
            set { Notifier.SetProperty(ref _includeCoverPage, value); }
        }

        public bool PrintColorKey
        {
            get => _printColorKey;
            set { Notifier.SetProperty(ref _printColorKey, value); }
        }

        public DesignationReportType ReportType
        {
            get => _reportType;
            set { Notifier.SetProperty(ref _reportType, value); }
        }
        #endregion //Properties
    }
}
