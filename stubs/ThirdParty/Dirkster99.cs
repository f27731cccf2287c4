// Stand-in for the Dirkster99 libraries MetadataEditorViewModel uses (MLib, HL, Settings, SettingsModel, ServiceLocator,
// TextEditLib): a service registry, settings with themes and options, and theme managers that keep what they are told
// but load no resources and colour nothing.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using HL.HighlightingTheme;
using HL.Interfaces;
using ICSharpCode.AvalonEdit.Highlighting;
using MLib.Interfaces;
using SettingsModel.Interfaces;

namespace ServiceLocator
{
    /// <summary>A registry of services, one object per type.</summary>
    public class ServiceContainer
    {
        /// <summary>The application's registry.</summary>
        public static readonly ServiceContainer Instance = new ServiceContainer();

        private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

        /// <summary>Registers <paramref name="service"/> as the <typeparamref name="T"/>, replacing any earlier one.</summary>
        public void AddService<T>(T service) where T : class
        {
            _services[typeof(T)] = service;
        }

        /// <summary>The registered <typeparamref name="T"/>, or null.</summary>
        public T GetService<T>() where T : class => _services.TryGetValue(typeof(T), out object service) ? (T)service : null;
    }
}

namespace SettingsModel.Interfaces
{
    /// <summary>Options, each found by group and name.</summary>
    public interface IEngine
    {
        /// <summary>True after an option was added, until <see cref="SetUndirty"/>.</summary>
        bool IsDirty { get; }

        /// <summary>Adds or replaces an option.</summary>
        void AddOption(string group, string name, object value);

        /// <summary>The option's value, or the default of <typeparamref name="T"/> when it is missing.</summary>
        T GetOptionValue<T>(string group, string name);

        /// <summary>Marks the options as saved.</summary>
        void SetUndirty();
    }
}

namespace SettingsModel
{
    /// <summary>Options kept in memory.</summary>
    public class Engine : IEngine
    {
        private readonly Dictionary<(string, string), object> _options = new Dictionary<(string, string), object>();

        /// <inheritdoc/>
        public bool IsDirty { get; private set; }

        /// <inheritdoc/>
        public void AddOption(string group, string name, object value)
        {
            _options[(group, name)] = value;
            IsDirty = true;
        }

        /// <inheritdoc/>
        public T GetOptionValue<T>(string group, string name) =>
            _options.TryGetValue((group, name), out object value) && value is T t ? t : default;

        /// <inheritdoc/>
        public void SetUndirty() => IsDirty = false;
    }
}

namespace Settings.Interfaces
{
    /// <summary>The application's settings: themes and options.</summary>
    public interface ISettingsManager
    {
        /// <summary>The known WPF themes.</summary>
        IThemeInfos Themes { get; }

        /// <summary>The options.</summary>
        IEngine Options { get; }
    }
}

namespace Settings
{
    /// <summary>Settings kept in memory.</summary>
    public class SettingsManager : Settings.Interfaces.ISettingsManager
    {
        /// <inheritdoc/>
        public IThemeInfos Themes { get; } = new MLib.ThemeInfos();

        /// <inheritdoc/>
        public IEngine Options { get; } = new SettingsModel.Engine();
    }

    /// <summary>Fills a settings' options with their defaults.</summary>
    public static class SettingDefaults
    {
        /// <summary>Adds the general options (none is read here).</summary>
        public static void CreateGeneralSettings(IEngine options)
        {
        }

        /// <summary>Adds the appearance options: use the Windows accent colour, else a blue.</summary>
        public static void CreateAppearanceSettings(IEngine options, Settings.Interfaces.ISettingsManager settings)
        {
            options.AddOption("Appearance", "ApplyWindowsDefaultAccent", true);
            options.AddOption("Appearance", "AccentColor", Color.FromRgb(0x33, 0x99, 0xFF));
        }
    }
}

namespace MLib.Interfaces
{
    /// <summary>A WPF theme: a name and its resource dictionaries.</summary>
    public interface IThemeInfo
    {
        /// <summary>The theme's name.</summary>
        string DisplayName { get; }

        /// <summary>The theme's resource dictionaries.</summary>
        List<Uri> ThemeSources { get; }
    }

    /// <summary>A set of WPF themes.</summary>
    public interface IThemeInfos
    {
        /// <summary>Adds a theme.</summary>
        void AddThemeInfo(IThemeInfo theme);

        /// <summary>All themes.</summary>
        IEnumerable<IThemeInfo> GetThemeInfos();
    }

    /// <summary>Chooses the application's WPF theme.</summary>
    public interface IAppearanceManager
    {
        /// <summary>Sets the theme used when none is chosen.</summary>
        void SetDefaultTheme(IThemeInfos themes, string defaultThemeName);

        /// <summary>Sets the current theme and accent colour.</summary>
        void SetTheme(IThemeInfos themes, string themeName, Color accentColor);
    }
}

namespace MLib
{
    /// <summary>A WPF theme paired with a highlighting theme.</summary>
    public class ThemeDefinition : IThemeInfo
    {
        /// <summary>A theme named <paramref name="themeName"/>.</summary>
        public ThemeDefinition(string themeName, List<Uri> themeSources, string highlightingThemeName)
        {
            DisplayName = themeName;
            ThemeSources = themeSources;
            HighlightingThemeName = highlightingThemeName;
        }

        /// <inheritdoc/>
        public string DisplayName { get; }

        /// <inheritdoc/>
        public List<Uri> ThemeSources { get; }

        /// <summary>The name of the paired highlighting theme.</summary>
        public string HighlightingThemeName { get; }
    }

    /// <summary>WPF themes kept in a list.</summary>
    public class ThemeInfos : IThemeInfos
    {
        private readonly List<IThemeInfo> _themes = new List<IThemeInfo>();

        /// <inheritdoc/>
        public void AddThemeInfo(IThemeInfo theme) => _themes.Add(theme);

        /// <inheritdoc/>
        public IEnumerable<IThemeInfo> GetThemeInfos() => _themes;
    }

    /// <summary>Keeps the chosen theme; loads no resources (the host owns the application's resources).</summary>
    public class AppearanceManager : IAppearanceManager
    {
        /// <summary>The default theme's name.</summary>
        public string DefaultThemeName { get; private set; }

        /// <summary>The current theme's name.</summary>
        public string ThemeName { get; private set; }

        /// <summary>The current accent colour.</summary>
        public Color AccentColor { get; private set; }

        /// <inheritdoc/>
        public void SetDefaultTheme(IThemeInfos themes, string defaultThemeName) => DefaultThemeName = defaultThemeName;

        /// <inheritdoc/>
        public void SetTheme(IThemeInfos themes, string themeName, Color accentColor)
        {
            // Only the name and colour are kept; MLib's SetTheme also merges the theme's resource
            // dictionaries into the application's resources, which this stub never does.
            ThemeName = themeName;
            AccentColor = accentColor;
        }
    }
}

namespace MLib.Themes
{
    /// <summary>MLib's theme resource keys (GISquirrel imports the namespace but names none).</summary>
    public static class ResourceKeys
    {
    }
}

namespace HL.HighlightingTheme
{
    /// <summary>The colours of one editor element (TypeName: DefaultStyle, Selection, ...).</summary>
    public class GlobalStyle
    {
        /// <summary>The styled element.</summary>
        public string TypeName { get; set; }

        /// <summary>Background colour.</summary>
        public Color? backgroundcolor { get; set; }

        /// <summary>Foreground colour.</summary>
        public Color? foregroundcolor { get; set; }

        /// <summary>Border colour.</summary>
        public Color? bordercolor { get; set; }
    }
}

namespace HL.Interfaces
{
    /// <summary>A highlighting theme's editor colours.</summary>
    public interface IHighlightingThemeDefinition
    {
        /// <summary>The editor element colours.</summary>
        IEnumerable<GlobalStyle> GlobalStyles { get; }
    }

    /// <summary>A named highlighting theme.</summary>
    public interface IHLTheme
    {
        /// <summary>The theme's key, e.g. "Dark".</summary>
        string Key { get; }

        /// <summary>The theme's definition, or null for the built-in look.</summary>
        IHighlightingThemeDefinition HlTheme { get; }
    }

    /// <summary>Highlighting definitions under a current theme.</summary>
    public interface IThemedHighlightingManager : IHighlightingDefinitionReferenceResolver
    {
        /// <summary>All definitions.</summary>
        ReadOnlyCollection<IHighlightingDefinition> HighlightingDefinitions { get; }

        /// <summary>The current theme.</summary>
        IHLTheme CurrentTheme { get; }

        /// <summary>Makes the theme with key <paramref name="themeKey"/> current.</summary>
        void SetCurrentTheme(string themeKey);

        /// <summary>The definition for a file extension such as ".xml", or null.</summary>
        IHighlightingDefinition GetDefinitionByExtension(string extension);
    }
}

namespace HL.Manager
{
    /// <summary>Keeps the current theme; holds no highlighting definitions (nothing draws text here).</summary>
    public class ThemedHighlightingManager : IThemedHighlightingManager
    {
        /// <summary>The application's manager.</summary>
        public static readonly ThemedHighlightingManager Instance = new ThemedHighlightingManager();

        /// <inheritdoc/>
        public ReadOnlyCollection<IHighlightingDefinition> HighlightingDefinitions { get; } =
            new ReadOnlyCollection<IHighlightingDefinition>(new List<IHighlightingDefinition>());

        /// <inheritdoc/>
        public IHLTheme CurrentTheme { get; private set; } = new Theme("Light");

        /// <inheritdoc/>
        public void SetCurrentTheme(string themeKey) => CurrentTheme = new Theme(themeKey);

        /// <inheritdoc/>
        public IHighlightingDefinition GetDefinition(string name) =>
            HighlightingDefinitions.FirstOrDefault(d => d.Name == name);

        /// <inheritdoc/>
        public IHighlightingDefinition GetDefinitionByExtension(string extension) => null;

        private sealed record Theme(string Key) : IHLTheme
        {
            /// <summary>
            /// Every theme here has a null definition, even "Dark", so callers always take the
            /// built-in-look branch, while HL's Dark theme carries its own global styles.
            /// </summary>
            public IHighlightingThemeDefinition HlTheme => null;
        }
    }
}

namespace TextEditLib.Themes
{
    /// <summary>Resource keys of the editor's brushes.</summary>
    public static class ResourceKeys
    {
        /// <summary>Editor background.</summary>
        public static readonly ComponentResourceKey EditorBackground = Key(nameof(EditorBackground));
        /// <summary>Editor foreground.</summary>
        public static readonly ComponentResourceKey EditorForeground = Key(nameof(EditorForeground));
        /// <summary>Current line background.</summary>
        public static readonly ComponentResourceKey EditorCurrentLineBackgroundBrushKey = Key(nameof(EditorCurrentLineBackgroundBrushKey));
        /// <summary>Current line border.</summary>
        public static readonly ComponentResourceKey EditorCurrentLineBorderBrushKey = Key(nameof(EditorCurrentLineBorderBrushKey));
        /// <summary>Line number foreground.</summary>
        public static readonly ComponentResourceKey EditorLineNumbersForeground = Key(nameof(EditorLineNumbersForeground));
        /// <summary>Selection fill.</summary>
        public static readonly ComponentResourceKey EditorSelectionBrush = Key(nameof(EditorSelectionBrush));
        /// <summary>Selection border.</summary>
        public static readonly ComponentResourceKey EditorSelectionBorder = Key(nameof(EditorSelectionBorder));
        /// <summary>Hyperlink background.</summary>
        public static readonly ComponentResourceKey EditorLinkTextBackgroundBrush = Key(nameof(EditorLinkTextBackgroundBrush));
        /// <summary>Hyperlink foreground.</summary>
        public static readonly ComponentResourceKey EditorLinkTextForegroundBrush = Key(nameof(EditorLinkTextForegroundBrush));
        /// <summary>Non-printable character brush.</summary>
        public static readonly ComponentResourceKey EditorNonPrintableCharacterBrush = Key(nameof(EditorNonPrintableCharacterBrush));

        private static ComponentResourceKey Key(string id) => new ComponentResourceKey(typeof(ResourceKeys), id);
    }
}
