/*
 * A one-way binding whose path is the indexer path "[name]", resolved against one shared L10n
 * object. The indexer looks the key up in the app's resource manager for CurrentCulture. A missing
 * key is logged, and a marked placeholder string is returned in its place. Setting CurrentCulture
 * goes through Notifier.SetProperty.
 */
using System;
using System.Globalization;
using System.Resources;
using System.Windows.Data;
using OblaRo.Properties;

namespace OblaRo.Data
{
    /// <summary>
    /// Implementation of the [lookup-token] bindings for locating localized strings.
    /// </summary>
    internal class L10nExtension : Binding
    {
        public L10nExtension(string name)
            : base($"[{name}]")
        {
            Mode = BindingMode.OneWay;
            // Every binding built here shares this one static L10n, so a culture set on it applies
            // to all later lookups.
            Source = Instance;
        }

        public static L10n Instance { get; } = new();

        /// <summary>
        /// An exception which is thrown when a resource key is missing.
        /// </summary>
        public class ResourceNotFoundException : Exception
        {
            public ResourceNotFoundException(string key, CultureInfo culture)
            {
                Key = key;
                Culture = culture;
            }

            public string Key { get; }
            public CultureInfo Culture { get; }
        }

        /// <summary>
        /// A simple implementation of a string resource formatter and lookup helper.
        /// </summary>
        public class L10n : ObservableObject
        {
            private CultureInfo? _currentCulture;

            public L10n()
            {
                Resources = Properties.Resources.ResourceManager;
            }

            private ResourceManager Resources { get; }

            public string this[string key]
            {
                get
                {
                    var culture = CurrentCulture;
                    // A null CurrentCulture makes ResourceManager.GetString use the thread's
                    // current UI culture.
                    var result = Resources.GetString(key, culture);

                    if (result is null)
                    {
                        Log.Warning($"Resource not found: {key}", LogAspect.Resources);
                        // For example, a missing key "Save" yields "##Save##", so the gap shows in
                        // the UI instead of an empty string.
                        result = $"##{key}##";
                    }

                    return result;
                }
            }

            public CultureInfo? CurrentCulture
            {
                get => _currentCulture;
                set => Notifier.SetProperty(ref _currentCulture, value);
            }
        }
    }
}
