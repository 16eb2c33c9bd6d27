using System;
using System.CodeDom.Compiler;
using System.Text.RegularExpressions;

using OblaRo.Drawing;
using OblaRo.Spatial;

namespace OblaRo
{
    public static partial class Constants
    {
        /// <summary>
        /// Approximately pi/180, rounded to six significant digits; multiply degrees by it, e.g. 90
        /// * 0.0174533 ≈ 1.5708 radians.
        /// </summary>
        public const float DegreesToRadians = 0.0174533f;

        /// <summary>
        /// One full turn in radians, computed in double before narrowing to float.
        /// </summary>
        public const float Tau = (float)(2 * Math.PI);

        public static readonly string CaseDatabaseSchemaVersion = "1.18";

        public static readonly string ReleaseTrackDefault = "stable";

        //
        // MVX
        //

        public static readonly Regex NonAlphaNumeric = CreateNonAlphanumericRegex();

        /// <summary>
        /// Matches each single character outside ASCII letters and digits, so underscores, spaces
        /// and accented letters all match.
        /// </summary>
        private static Regex CreateNonAlphanumericRegex() => new("[^a-zA-Z0-9]");

        /// <summary>
        /// On the common 100 to 900 font weight scale, 700 is bold and 400 is normal.
        /// </summary>
        public const int FontWeightBold = 700;

        //
        // Background Task Processing
        //
        public const int BackgroundTaskDelayMilliseconds = 100;

        //
        // Thread Boundaries
        //
        public const int TimedLockTimeout = 30_000;
        /// <summary>
        /// Twenty times the value of TimedLockTimeout (600,000 / 30,000).
        /// </summary>
        public const int TimedLockTimeout_Debug = 600_000;

        //
        // SKU
        //

        public static readonly Sku RetailSku = new("Retail", 1);

        //
        // Z-Index (General)
        //

        public const int ZIndexMin = 0;
        public const int ZIndexMax = 999_999;

        //
        // Hit Test
        //

        public const float HitToleranceDefault = 4;

        //
        // Canvas
        //
        public const float CanvasHeightDefault = 792;

        /// <summary>
        /// With CanvasHeightDefault of 792, a 16:9 aspect gives a width of 792 * 16 / 9 = 1408.
        /// </summary>
        public static readonly Aspect CanvasAspectDefault = Aspect.Ratio16x9;

        //
        // Media Resolution - Defaults
        //
        public const float MediaHeightDefault = 792; // 11-inch at 72 points per inch (72pt/in); matches document canvas height of 792pt (792pt/72 pt/in = 11 in)
        /// <summary>
        /// Twelve million pixels, so a 4000 x 3000 image sits exactly at the limit.
        /// </summary>
        public const int MediaMaxPixelCountDefault = 12_000_000;
        public const int MediaMaxVerticalResolutionDefault = 4096;

        //
        // Document Properties - Undo Limit
        //
        public const int UndoLimitDefault = 100;

        //
        //  Presentations - Render Quality
        //
        public const float PresentationRenderQualityDefault = 1.0f;

        //
        // Presentations - Split Screen Gap
        //
        public const float PresentationSplitScreenGapDefault = 5.0f;

        //
        // Presentations - Scrolling Page Gap
        //
        public const float PresentationScrollingPageGapDefault = 3.0f;

        //
        // UI Scale
        //
        public const float UIScaleDefault = 1.0f;

        //
        // Viewport Resolution
        //
        public const int CanvasMinVerticalResolutionDefault = 360;
        /// <summary>
        /// Four times the 360 minimum, so the default vertical range spans 360 to 1440.
        /// </summary>
        public const int CanvasMaxVerticalResolutionDefault = 1440;

        /// <summary>
        /// The offset of 360 equals CanvasMinVerticalResolutionDefault.
        /// </summary>
        public static readonly Tolerance ResolutionChangeThresholdDefault = Tolerance.Offset(360f);

        //
        // Rounded shapes (e.g., rectangle with rounded corners)
        //
        public const int RoundedShapeSegmentsDefault = 64;

        //
        // Vertex Editing Threshold 
        //
        public const int VertexEditingThresholdDefault = 25;

        //
        // Presentation - Border
        //
        public const float PresentationBorderThicknessDefault = 2;

        public static readonly Color PresentationBorderColorDefault = new("#080808");

        //
        // Display Match
        //

        public const float DisplayMatchThresholdDefault = 0.90f;

        //
        // Case Database
        //

        public static readonly TimeSpan CaseDatabasePollingIntervalDefault = TimeSpan.FromSeconds(15);

        //
        // Media Cache - Default Size
        //
        public const int CachedRecordCountDefault = 100;

        //
        // Media Prefetch
        //

        public static readonly TimeSpan MediaPrefetchDelayDefault = TimeSpan.FromMilliseconds(100);

        //
        // Transcript
        //

        public static readonly TimeSpan TranscriptSyncherAutoSaveIntervalDefault = new(0, 0, seconds: 5);

        public const float TranscriptLineWidthDefault = 1_160;
        public const int TranscriptLinesPerPageDefault = 25;
        public const int TranscriptMaxLineLengthDefault = 50;

        //
        // Pause Indicator
        //

        public static readonly TimeSpan PauseIndicatorThresholdDefault = TimeSpan.FromSeconds(12);

        //
        // QuestPDF
        //

        public const int QuestPdfDocumentLayoutExceptionThreshold = 100_000;

        //
        // Format Extensions
        //

        public static readonly TimeSpan AudiovisualMaxDuration = new(
            days: 0, hours: 9, minutes: 59, seconds: 59, milliseconds: 999);

        //
        // Audiovisuals - Clips (Only)
        //
        public static readonly string FilenameNoSync = "_oblaro_no_sync.mpg";
    }

    //
    // Extensions
    //
    // * Note that these extensions are for content placed in Workspace folders and associated with Documents, Media and Presentations rather than Support Files.
    //

    public static partial class Constants
    {
        //
        // Workspace
        //

        public static readonly string FileExtensionWorkspace = ".ocws"; // OblaRo Workspace

        public static readonly string FileExtensionSqlite = ".sqlite";

        public static readonly string FileExtensionText = ".txt";

        //
        // Content Folders
        //
        // * These folder names are relative to the workspace content root of a case.
        //

        //
        // Default Folder Names
        //

        public static readonly string DefaultAudiovisualsFolder = "_audiovisuals";
        public static readonly string DefaultSynchedVideosFolder = "_synchedvideos";
        public static readonly string DefaultDocumentsFolder = "_documents";
        public static readonly string DefaultExportsFolder = "_exports";
        public static readonly string DefaultReportsFolder = "_reports";
        public static readonly string DefaultNativeFolder = "_native";
        public static readonly string DefaultTranscriptsFolder = "_transcripts";
        public static readonly string DefaultTreatmentsFolder = "_treatments";

        public static class Windows
        {
            //
            // See: https://learn.microsoft.com/en-us/windows/desktop/FileIO/naming-a-file
            //

            public const int MaxPath = 259;
            /// <summary>
            /// Int16.MaxValue is 32,767, far above the MaxPath of 259.
            /// </summary>
            public const int MaxLongPath = Int16.MaxValue;
        }
    }
}
