/*
 * Base class for ArcGIS Pro windows. On initialization it switches its theme resource dictionary
 * to match the application theme, centres itself on the main window as its owner, and hides from
 * the taskbar. When its DataContext is set to a ViewModelBase, it passes itself to that view model
 * through the view model's Window property.
 */
using System;

using System.Windows;
using ArcGIS.Desktop.Framework.Controls;
using ArcGIS.Desktop.Framework;

namespace Seldanix.GISquirrel.Pro.Controls
{
    public abstract class GISquirrelWindow : ProWindow
    {
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            SetApplicationTheme();
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Owner = Application.Current.MainWindow;
            ShowInTaskbar = false;
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // A DataContext that is not a ViewModelBase is ignored.
            if (e.Property.Name == "DataContext")
            {
                if (DataContext is ViewModelBase viewModelBase)
                    viewModelBase.Window = this;
            }
        }

        /// <summary>
        /// Finds the first merged dictionary whose Source starts with ./Themes/GISquirrelTheme
        /// (case-insensitive) and points it at the Dark or Default variant. If no such dictionary
        /// exists, nothing changes.
        /// </summary>
        protected void SetApplicationTheme()
        {
            int themeIndex = -1;
            ResourceDictionary themeDictionary = null;
            // If Resources or MergedDictionaries is null, Count yields null and i < null is false,
            // so the loop never runs.
            for (int i = 0; i < Resources?.MergedDictionaries?.Count; i++)
            {
                var mergedDictionary = Resources.MergedDictionaries[i];
                if (mergedDictionary.Source?.OriginalString?.StartsWith("./Themes/GISquirrelTheme", StringComparison.InvariantCultureIgnoreCase) == true)
                {
                    themeDictionary = mergedDictionary;
                    themeIndex = i;
                    break;
                }
            }

            if (themeIndex != -1 && themeDictionary != null)
            {
                switch (FrameworkApplication.ApplicationTheme)
                {
                    case ApplicationTheme.Dark:
                        // Source is reassigned only when it differs, so a dictionary already
                        // ending in Dark.xaml is not reloaded.
                        if (!themeDictionary.Source.OriginalString.EndsWith("Dark.xaml", StringComparison.InvariantCultureIgnoreCase))
                            Resources.MergedDictionaries[themeIndex].Source = new Uri("./Themes/GISquirrelThemeDark.xaml", UriKind.Relative);
                        break;
                    case ApplicationTheme.Default:
                    // High contrast shares the Default dictionary.
                    case ApplicationTheme.HighContrast:
                        if (!themeDictionary.Source.OriginalString.EndsWith("Default.xaml", StringComparison.InvariantCultureIgnoreCase))
                            Resources.MergedDictionaries[themeIndex].Source = new Uri("./Themes/GISquirrelThemeDefault.xaml", UriKind.Relative);
                        break;
                }
            }
        }
    }
}
