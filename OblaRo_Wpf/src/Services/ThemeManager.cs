/*
 * Switches the application's WPF theme and reads colors from it. The active theme is whatever
 * dictionary sits last in the application's merged resource dictionaries. ApplyTheme loads the
 * named XAML dictionary from the OblaRo_Wpf assembly, stamps its Source, and puts it in that last
 * slot. CurrentTheme reads the name back from that Source. The color properties pass their own
 * names through GetColor and GetResource, which look up keys in the active dictionary.
 */
using OblaRo.Drawing;
using OblaRo.Extensions;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using Colors = OblaRo.Graphics.Colors;

namespace OblaRo.Services
{
    [ServiceRegistration(ServiceInstanceScope.Shared, typeof(IThemeManager))]
    public class ThemeManager : ObservableObject, IThemeManager
    {         
        /// <summary>
        /// Each name is used as a file name under Resources/Themes, so it must match a theme XAML
        /// file exactly.
        /// </summary>
        static readonly string[] _Themes = new[] { "PurpleLight", "PurpleDark", "ExpressionDark", "ExpressionLight", "ShinyBlue", "ShinyRed", "WhistlerBlue", "BureauBlack", "BureauBlue", "BubbleCreme", "TwilightBlue", "UXMusingsRed", "UXMusingsGreen", "UXMusingsBubblyBlue" };

        static ResourceDictionary _CurrentTheme
        {
            get
            {
                // Needs at least one merged dictionary to exist, since Last throws on an empty
                // collection.
                return Application.Current.Resources.MergedDictionaries.Last();
            }
        }

        static ResourceDictionary GetThemeResourceDictionary(string theme)
        {
            if (theme is null)
                return null;

            // Resolved against the install folder (the running assembly's folder), not the working
            // directory.
            Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "OblaRo_Wpf.dll"));
            // The as cast gives null if the XAML's root element is not a ResourceDictionary, and
            // ApplyTheme then changes nothing.
            return Application.LoadComponent(new Uri("/OblaRo_Wpf;component/Resources/Themes/" + theme + ".xaml", UriKind.Relative)) as ResourceDictionary;
        }

        /// <summary>
        /// Builds the resource key from the caller's name. For example,
        /// Presentation_OnAirIndicatorColor becomes Color.Presentation.OnAirIndicatorColor, then
        /// loses its trailing "Color", and GetResource looks up
        /// OblaRo.Color.Presentation.OnAirIndicator.
        /// </summary>
        Color GetColor([CallerMemberName] string key = null)
        {
            if (key is null)
                return Colors.Transparent;

            var resource = ("Color." + key.Replace("_", ".")).ToString();
            // Only a trailing "Color" is cut, so "Color.Highlight" from HighlightColor stays as it
            // is.
            if (resource.EndsWith("Color"))
                resource = resource.Substring(0, resource.Length - 5);

            return GetResource<System.Windows.Media.Color>(resource).ToOblaRoColor();
        }

        TResource GetResource<TResource>([CallerMemberName] string key = null)
        {
            // If the key is missing the indexer gives null, and a value of another type fails the
            // pattern match, so both cases return default.
            var r = _CurrentTheme[("OblaRo." + key).ToString()];
            if (r is TResource @override)
                return @override;

            return default;
        }

        void ApplyTheme(string theme)
        {
            ResourceDictionary GetResourceDictionary()
            {
                var source = GetThemeResourceDictionary(theme);
                if (source is not null)
                {
                    // CurrentTheme parses this URI for the theme name, so a dictionary without it
                    // would not report its name.
                    source.Source = new Uri("/OblaRo_Wpf;component/Resources/Themes/" + theme + ".xaml", UriKind.Relative);

                    var app = Application.Current!;
                    // The new theme replaces the previous one in the last slot, and earlier merged
                    // dictionaries stay where they are.
                    app.Resources.MergedDictionaries.RemoveAt(app.Resources.MergedDictionaries.Count - 1);
                    app.Resources.MergedDictionaries.Add(source);
                }

                return source;
            }

            GetResourceDictionary();
        }

        public string[] Themes { get { return _Themes; } }

        public string CurrentTheme
        {
            get
            {
                var components = _CurrentTheme.Source.OriginalString.Split('/');
                // A Source with no '/' has no file segment to take a name from, so the name is
                // empty.
                if (components.Length <= 1)
                    return string.Empty;

                // The theme's file is named after it: ".../Resources/Themes/ShinyRed.xaml".
                return Path.GetFileNameWithoutExtension(components[components.Length - 1]);
            }
            set
            {
                // Setting the active name again does not reload the theme and raises no
                // notification.
                if (CurrentTheme == value)
                    return;

                ApplyTheme(value);
                OnPropertyChanged(nameof(CurrentTheme));
            }
        }

        public Color HighlightColor
        {
            get
            {
                // Passed explicitly, so the lookup key is OblaRo.Color.Highlight.
                return GetColor("Highlight");
            }
        }

        public Color Presentation_OnAirIndicatorColor
        {
            get
            {
                return GetColor();
            }
        }

        public Color Presentation_OffAirIndicatorColor
        {
            get
            {
                return GetColor();
            }
        }

        public Color Presentation_OnAirIndicator_BackgroundColor
        {
            get
            {
                // The name becomes Color.Presentation.OnAirIndicator.BackgroundColor and then
                // loses "Color", so the key is
                // OblaRo.Color.Presentation.OnAirIndicator.Background.
                return GetColor();
            }
        }

        public Color Presentation_OffAirIndicator_BackgroundColor
        {
            get
            {
                return GetColor();
            }
        }

        public Color StatusBar_PresentationPatternColor
        {
            get
            {
                // This resolves to the key OblaRo.Color.StatusBar.PresentationPattern.
                return GetColor();
            }
        }
    }
}
