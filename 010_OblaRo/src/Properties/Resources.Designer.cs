//------------------------------------------------------------------------------
// Strongly typed access to the strings in Resources.resx.
//------------------------------------------------------------------------------

namespace OblaRo.Properties {
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// The application's localizable strings, looked up in the current UI culture.
    /// </summary>
    public class Resources {

        private static ResourceManager? resourceMan;

        internal Resources() {
        }

        public static ResourceManager ResourceManager {
            get {
                resourceMan ??= new ResourceManager("OblaRo.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        public static CultureInfo? Culture { get; set; }

        /// <summary>
        /// Looks up a string like "An unexpected error has occurred.".
        /// </summary>
        public static string Error_Unexpected => ResourceManager.GetString(nameof(Error_Unexpected), Culture)!;

        /// <summary>
        /// Looks up a string like "OK".
        /// </summary>
        public static string Caption_OK => ResourceManager.GetString(nameof(Caption_OK), Culture)!;

        /// <summary>
        /// Looks up a string like "No".
        /// </summary>
        public static string Caption_No => ResourceManager.GetString(nameof(Caption_No), Culture)!;

        /// <summary>
        /// Looks up a string like "Cancel".
        /// </summary>
        public static string Caption_Cancel => ResourceManager.GetString(nameof(Caption_Cancel), Culture)!;

        /// <summary>
        /// Looks up a string like "Continue".
        /// </summary>
        public static string Caption_Continue => ResourceManager.GetString(nameof(Caption_Continue), Culture)!;

        /// <summary>
        /// Looks up a string like "Recent".
        /// </summary>
        public static string Workspace_Recent => ResourceManager.GetString(nameof(Workspace_Recent), Culture)!;

        /// <summary>
        /// Looks up a string like "AnnotatePresent.ocws".
        /// </summary>
        public static string Workspace_Filename_AnnotatePresent => ResourceManager.GetString(nameof(Workspace_Filename_AnnotatePresent), Culture)!;

        /// <summary>
        /// Looks up a string like "ShowAll.ocws".
        /// </summary>
        public static string Workspace_Filename_ShowAll => ResourceManager.GetString(nameof(Workspace_Filename_ShowAll), Culture)!;
    }
}
