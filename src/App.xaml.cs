/*
 * Switches the UI language by swapping the first merged resource dictionary, and applies theme
 * dictionaries through an attached property. At startup the culture saved in user settings goes
 * through the Language setter. That setter sets the thread's UI culture, loads the matching lang
 * file and raises LanguageChanged. MkThemeSelector works on a FrameworkElement: changing its
 * attached Uri drops the dictionary loaded from the old Uri and merges one from the new Uri.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;

namespace Share_Evil
{
    public partial class App : Application
    {
        public static readonly List<CultureInfo> Languages = new List<CultureInfo>
        {
            new CultureInfo("en-US"),
            new CultureInfo("ru-RU")
        };

        public static event EventHandler LanguageChanged;

        public static CultureInfo Language
        {
            get { return Thread.CurrentThread.CurrentUICulture; }
            set
            {
                Thread.CurrentThread.CurrentUICulture = value;
                // en-US uses the base file, and any other culture adds its name, so ru-RU loads
                // Resources/lang.ru-RU.xaml.
                string source = value.Name == "en-US" ? "Resources/lang.xaml" : "Resources/lang." + value.Name + ".xaml";
                // The language dictionary is the only one merged into the application's resources.
                Current.Resources.MergedDictionaries[0] = new ResourceDictionary { Source = new Uri(source, UriKind.Relative) };
                if (LanguageChanged != null)
                    LanguageChanged(Current, EventArgs.Empty);
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Set before base.OnStartup raises Startup, so handlers of that event already see the
            // saved culture and its strings.
            Language = Share_Evil.Properties.Settings.Default.CurLanguage_set;
            base.OnStartup(e);
        }

        public static class MkThemeSelector
        {
            public static readonly DependencyProperty CurrentThemeDictionaryProperty =
                DependencyProperty.RegisterAttached("CurrentThemeDictionary", typeof(Uri), typeof(MkThemeSelector),
                    new PropertyMetadata(null, CurrentThemeDictionaryChanged));

            public static void SetCurrentThemeDictionary(DependencyObject element, Uri value)
            {
                element.SetValue(CurrentThemeDictionaryProperty, value);
            }

            private static void CurrentThemeDictionaryChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
            {
                Collection<ResourceDictionary> dictionaries = ((FrameworkElement)element).Resources.MergedDictionaries;
                // FirstOrDefault yields null when no dictionary came from the old Uri, as on the
                // first set, and Remove then does nothing.
                dictionaries.Remove(dictionaries.FirstOrDefault(dictionary => Equals(dictionary.Source, e.OldValue)));
                dictionaries.Add(new ResourceDictionary { Source = (Uri)e.NewValue });
            }
        }
    }
}
