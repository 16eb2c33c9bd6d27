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
        /// Looks up a string like "resources/ggml/{0}".
        /// </summary>
        public static string App_Server_GgmlPath => ResourceManager.GetString(nameof(App_Server_GgmlPath), Culture)!;
    }
}
