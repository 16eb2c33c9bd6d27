/*
 * Switches the application's WPF theme by replacing the last merged resource dictionary with a
 * Theme.xaml loaded from the theme assembly. It reads the active theme name and named colors back
 * from that same dictionary. _CurrentTheme is always the last entry of
 * Application.Current.Resources.MergedDictionaries, so ApplyTheme keeps the new theme in that slot
 * and CurrentTheme parses its name from the dictionary's Source. Setting CurrentTheme to a
 * different name reloads the theme and raises a change notification.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;

using OblaRo.Services;
using OblaRo.Drawing;
using OblaRo.Windows.Extensions;

using ResourceDictionary = System.Windows.ResourceDictionary;

namespace OblaRo.Windows.Services
{
    [ServiceRegistration(ServiceInstanceScope.Singleton, typeof(IThemeManager))]
	public partial class ThemeManager : ObservableObject, IThemeManager
    {
        #region Constructors/Destructor

        public ThemeManager()
        {
        }
            
        #endregion
        
        #region Theme Logic

        private static ResourceDictionary _CurrentTheme
        {
            // Enumerable.Last throws when there are no merged dictionaries, so the application
            // resources must already end with a theme dictionary.
            get { return Application.Current.Resources.MergedDictionaries.Last(); }
        }

        /// <summary>
        /// Each name becomes the folder segment of the pack URI, so it must match a folder in the
        /// theme assembly.
        /// </summary>
        private static readonly string[] _Themes = {
            "PurpleLight"               ,
            "PurpleDark"                ,
            "ExpressionDark"            ,
            "ExpressionLight"           ,
            "ShinyBlue"                 ,
            "ShinyRed"                  ,
            "WhistlerBlue"              ,
            "BureauBlack"               ,
            "BureauBlue"        		,
            "BubbleCreme"        		,
            "TwilightBlue"        		,
            "UXMusingsRed"              ,
            "UXMusingsGreen"            ,
            "UXMusingsBubblyBlue" 	    ,
        };

        private static ResourceDictionary GetThemeResourceDictionary(string theme)
        {
            // A null name loads nothing and returns null, which ApplyTheme treats as no change.
            if (theme != null)
            {
                // Loads the theme assembly from the Libraries folder of the install folder (the
                // running assembly's folder), so the pack URI below can resolve into it.
                var assembly = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Libraries", "OblaRo.Windows.Themes.dll"));
                // e.g. "BubbleCreme" gives
                // "/OblaRo.Windows.Themes;component/BubbleCreme/Theme.xaml".
                var uri      = "/OblaRo.Windows.Themes;component/" + theme + "/Theme.xaml";
                // The as cast gives null if the loaded XAML root is not a ResourceDictionary.
                var rd       = Application.LoadComponent(new Uri(uri, UriKind.Relative)) as ResourceDictionary;
                return rd;
            }

            return null;
        }

        /// <summary>
        /// The key defaults to the calling member's name with a "OblaRo." prefix. A missing
        /// resource or one of the wrong type gives default, which for Color is all-zero.
        /// </summary>
        private TResource GetResource<TResource>([CallerMemberName] string key = null)
        {
            // Looks only in the current theme dictionary, under the "OblaRo." prefix joined to the
            // caller's name.
            object resource = _CurrentTheme["OblaRo." + key];
            if (resource is TResource) return (TResource) resource;
            return default(TResource);
        }

        private void ApplyTheme(string theme)
        {
            ResourceDictionary themeRD = GetThemeResourceDictionary(theme);
            if (themeRD != null)
            {
                // Source is set so that CurrentTheme can later split the theme name out of
                // Source.OriginalString.
                themeRD.Source = new Uri("/OblaRo.Windows.Themes;component/" + theme + "/Theme.xaml",
                    UriKind.Relative);
                Application app = Application.Current;
                // The previous theme is removed from the end before the new one is appended,
                // keeping the theme as the last merged dictionary that _CurrentTheme reads.
                app.Resources.MergedDictionaries.RemoveAt(app.Resources.MergedDictionaries.Count - 1);
                app.Resources.MergedDictionaries.Add(themeRD);
            }
        }

        public string[] Themes
        {
            get { return _Themes; }
        }

        public string CurrentTheme
        {
            get
            {
                // The theme name is the folder before "Theme.xaml"; for
                // "/OblaRo.Windows.Themes;component/ShinyRed/Theme.xaml" this gives "ShinyRed".
                var parts = _CurrentTheme.Source.OriginalString.Split('/');
                // A Source with no '/' cannot hold a folder name, so the name is empty.
                if (parts.Length <= 1) return String.Empty;
                return parts[parts.Length - 2];
            }
            set
            {
                // The same name causes no reload and no notification.
                if (CurrentTheme == value)
                    return;
                ApplyTheme(value);
                OnPropertyChanged();
            }
        }

        #endregion

        #region Highlight Theme Properties

        /// <summary>
        /// Each color property calls GetColor with a fixed key string on every read instead of
        /// storing a value.
        /// </summary>
        public Color HighlightColor
        {
            get
            {
                return GetColor("Highlight");
             }
        }

        /// <inheritdoc />
        public Color Presentation_OnAirIndicatorColor
        {
            get { return GetColor("Presentation_OnAirIndicatorColor"); }
        }

        public Color Presentation_OffAirIndicatorColor
        {
            get { return GetColor("Presentation_OffAirIndicatorColor"); }
        }

        /// <inheritdoc />
        public Color Presentation_OnAirIndicatorBackgroundColor
        {
            get { return GetColor("Presentation_OnAirIndicatorBackgroundColor"); }
        }

        /// <inheritdoc />
        public Color Presentation_OffAirIndicatorBackgroundColor
        {
            get { return GetColor("Presentation_OffAirIndicatorBackgroundColor"); }
        }

        /// <inheritdoc />
        public Color StatusBar_PresentationPatternColor
        {
            get { return GetColor("StatusBar_PresentationPatternColor"); }
        }

        #endregion
    }
}
