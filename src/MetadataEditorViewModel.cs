/*
 * Lets the user view or edit a table's metadata XML in a syntax-highlighted editor whose colors
 * follow the host application's light or dark theme. The constructor loads and reformats the
 * metadata, seeds theme settings if none exist yet, and picks the XML highlighting definition.
 * Once the window content is rendered, the theme is applied and the editor brushes and
 * highlighting definition are refreshed. OK checks the edited text as XML, stores it on the table
 * info and raises CloseWindowEvent with it. Cancel raises the same event with null, confirming
 * first when changes would be discarded.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;
using ArcGIS.Desktop.Framework;
using Seldanix.GISquirrel.Pro.Db;
using Seldanix.GISquirrel.Pro.Db.Properties;
using HL.HighlightingTheme;
using HL.Interfaces;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Highlighting;
using MLib;
using MLib.Interfaces;
using MLib.Themes;
using Settings;
using Settings.Interfaces;
using SettingsModel.Interfaces;
using IThemeInfo = MLib.Interfaces.IThemeInfo;
using IThemeInfos = MLib.Interfaces.IThemeInfos;
using ThemeDefinition = MLib.ThemeDefinition;

namespace Seldanix.GISquirrel.Pro;

internal class MetadataEditorViewModel : ViewModelBase {
	private static Uri[]      DarkResources = new[] {
												new Uri("/MLib;component/Themes/DarkTheme.xaml", UriKind.RelativeOrAbsolute),
												new Uri("/MWindowLib;component/Themes/DarkTheme.xaml", UriKind.RelativeOrAbsolute),
												new Uri("/ThemedDemo;component/BindToMLib/MWindowLib/DarkLightBrushs.xaml", UriKind.RelativeOrAbsolute),
												new Uri("/TextEditLib;component/Themes/DarkBrushs.xaml", UriKind.RelativeOrAbsolute),
												new Uri("/TextEditLib;component/Themes/Icons.xaml", UriKind.RelativeOrAbsolute)
											};
	private static Uri[]      LightResources = new[] {
												new Uri("/MLib;component/Themes/LightTheme.xaml", UriKind.RelativeOrAbsolute),
												new Uri("/MWindowLib;component/Themes/LightTheme.xaml", UriKind.RelativeOrAbsolute),
												new Uri("/ThemedDemo;component/BindToMLib/MWindowLib/DarkLightBrushs.xaml", UriKind.RelativeOrAbsolute),
												new Uri("/TextEditLib;component/Themes/LightBrushs.xaml", UriKind.RelativeOrAbsolute),
												new Uri("/TextEditLib;component/Themes/Icons.xaml", UriKind.RelativeOrAbsolute)
												};
	/// <summary>
	/// Each row holds a display name, a base theme and a theme key. CreateDefaultsSettings uses the
	/// base, which must be "Dark" or "Light", to choose a resource list; any other base throws
	/// there.
	/// </summary>
	private static string[][]  _wpfThemes = new[]   {
													new[] { "Dark", "Dark", "Dark"}, 
													new[] { "Light", "Light", "Light"}, 
													new[] { "True Blue (Dark)", "Dark", "TrueBlue"}, 
													new[] { "True Blue (Light)", "Light", "TrueBlue"},
													new[] { "VS 2019 (Dark)", "Dark", "VS2019_Dark"}
													};
	/// <summary>
	/// Used to fall back to a highlighting definition by file extension when none can be found by
	/// name.
	/// </summary>
	private const string       _extension = ".xml";
	private const string       _themeDark = "Dark";
	private const string       _themeLight = "Light";

	#region Construction
	public MetadataEditorViewModel(GISquirrelTableInfo tableInfo, bool readOnly) {
		if (tableInfo != null) {
			_tableInfo = tableInfo;
			if (string.IsNullOrEmpty(tableInfo.Metadata)) {
				_document = new TextDocument();
			} else {
				try {
					// Parsing and re-serializing turns the stored XML into indented text for
					// editing. Invalid XML leaves the editor empty and reports the error.
					XDocument doc = XDocument.Parse(tableInfo.Metadata);
					_document = new TextDocument(doc.ToString());
				} catch (Exception ex) {
					_document = new TextDocument();
					MapHelpers.ShowErrorMessage(ex);
				}
			}
			DisplayName = string.Format(Resources.TitleMetadata, tableInfo.Name);
		}
		IsReadOnly = readOnly;
		
		//	ApplicationSettings used during highlighting theme creation
		ISettingsManager settings = ServiceLocator.ServiceContainer.Instance.GetService<ISettingsManager>();
		IAppearanceManager appearance = ServiceLocator.ServiceContainer.Instance.GetService<IAppearanceManager>();
		CreateDefaultsSettings(settings, appearance);
		_hlManager = ServiceLocator.ServiceContainer.Instance.GetService<IThemedHighlightingManager>();
		if (_hlManager != null) {
			ReadOnlyCollection<IHighlightingDefinition> hlds = _hlManager?.HighlightingDefinitions;
			// Matches the definition named XML in any letter case. If none exists, the property
			// stays null and OnAppThemeChanged later falls back to the extension lookup.
			HighlightingDefinition = hlds.FirstOrDefault(hd => hd.Name.Equals(@"XML", StringComparison.OrdinalIgnoreCase));
		}
	}
	#endregion

	internal delegate void CloseWindowEventHandler(GISquirrelTableInfo tableInfo);
	/// <summary>
	/// Receives the table info with its updated metadata on OK, or null on Cancel, so the listener
	/// can tell whether to keep the result.
	/// </summary>
	internal CloseWindowEventHandler CloseWindowEvent;

	#region IViewModel
	public override string DisplayName {
		get => _displayName;
		protected set => SetProperty(ref _displayName, value, nameof(DisplayName));
	}
	public override string WindowTitle => DisplayName;

	protected override void OnWindowContentRendered(object sender, EventArgs e) {
		base.OnWindowContentRendered(sender, e);

		//	FrameworkApplication.ApplicationTheme changes with Configuration Mode change
		if (FrameworkApplication.ApplicationTheme == ApplicationTheme.Dark) {
			// The highlighting theme and the window theme are switched to the same name, so editor
			// colors match the surrounding window.
			_hlManager.SetCurrentTheme(_themeDark);
			ApplyTheme(_themeDark);
		} else {
			_hlManager.SetCurrentTheme(_themeLight);
			ApplyTheme(_themeLight);
		}
		// An empty document, including the case where no table info was given, prompts the user
		// that metadata XML is expected.
		if (string.IsNullOrEmpty(Document?.Text)) {
			MapHelpers.ShowMessageBox(owner: Window,
				message                   : Resources.PromptMetadataXml,
				caption                   : Resources.PromptTitleMetadataXml,
				button                    : MessageBoxButton.OK,
				icon                      : MessageBoxImage.Information
				);
		}
	}

	protected override void PerformValidation() { }
	#endregion

	#region Properties
	public TextDocument Document {
		get => _document;
		set => SetProperty(ref _document, value, nameof(Document));
	}
	public bool IsDirty {
		get => _isDirty;
		set => SetProperty(ref _isDirty, value, nameof(IsDirty));
	}
	public bool IsReadOnly {
		get => _isReadOnly;
		set => SetProperty(ref _isReadOnly, value, nameof(IsReadOnly));
	}
	public IHighlightingDefinition HighlightingDefinition {
		get => _highlightingDefinition;
		set => SetProperty(ref _highlightingDefinition, value, nameof(HighlightingDefinition));
	}
	#endregion

	#region Commands
	/// <summary>
	/// Enabled only when the window is read-only or the text has changed. In read-only mode, or
	/// when nothing changed, it just passes back the table info unchanged.
	/// </summary>
	public ICommand OkCommand => new RelayCommand(
		param => {
			if (IsDirty && !IsReadOnly) {
				try {
					// Loading through XmlDocument with whitespace not preserved checks that the
					// text is well-formed and drops the indentation added for editing, so the
					// stored text is compact.
					XmlDocument doc = new XmlDocument() { PreserveWhitespace = false };
					StringBuilder sb = new StringBuilder();
					using (TextReader reader = new StringReader(Document.Text))
					using (XmlWriter xmlTextWriter = XmlWriter.Create(sb)) {
						doc.Load(reader);
						doc.WriteTo(xmlTextWriter);
					}
					// The metadata is replaced only after the text parsed. Malformed text raises
					// XmlException, which keeps the window open and shows an error instead.
					_tableInfo.Metadata = sb.ToString();
					CloseWindowEvent?.Invoke(_tableInfo);
				} catch (XmlException) {
					MapHelpers.ShowMessageBox(owner: Window,
						message                   : Resources.ErrorMetadataXml,
						caption                   : Resources.TitleErrorMetadataXml,
						button                    : MessageBoxButton.OK,
						icon                      : MessageBoxImage.Error
						);
				} catch (Exception ex) {
					MapHelpers.ShowErrorMessage(ex);
				}
			} else {
				CloseWindowEvent?.Invoke(_tableInfo);
			}
		},
		param => IsReadOnly || IsDirty
														);
	public ICommand CancelCommand => new RelayCommand(
		param => {
			// The condition short-circuits: the discard prompt appears only when the window is
			// editable and dirty, No is the default, and only Yes closes the window.
			if (IsReadOnly || !IsDirty || MapHelpers.ShowMessageBox(
				message                                                  : Resources.PromptDiscardChanges,
				caption                                                  : null,
				button                                                   : MessageBoxButton.YesNo, 
				icon                                                     : MessageBoxImage.Question,
				MessageBoxResult.No,
				owner                                                    : Window
				) == MessageBoxResult.Yes) {
				CloseWindowEvent?.Invoke(null);
			}
		});
														
	private void CreateDefaultsSettings(ISettingsManager settings, IAppearanceManager appearance) {
		// Runs only when no theme infos are registered yet, so the defaults are seeded just once.
		if (settings.Themes == null || settings.Themes.GetThemeInfos()?.Any() != true) {
			for (int i = 0; i < _wpfThemes.GetLength(0); i++) {
				string[] wpfTheme = _wpfThemes[i];
				List<Uri> wpfResources = null;
				switch (wpfTheme[1]) {
				case _themeLight:
					wpfResources = new List<Uri>(LightResources);
					break;
				case _themeDark:
					wpfResources = new List<Uri>(DarkResources);
					break;
				default:
					throw new ArgumentOutOfRangeException("WPF theme base:" + wpfTheme[1] + " not supported.");
				}
				try {
					// A theme that fails to be created or added is skipped without stopping the
					// remaining ones.
					ThemeDefinition wpfColorTheme = new(wpfTheme[0], wpfResources, wpfTheme[2]);
					settings.Themes.AddThemeInfo(wpfColorTheme);
				} catch (Exception) { }
			}
			// Light is made the default theme. General and appearance option defaults are then
			// created and the options marked unchanged, with any failure ignored.
			appearance.SetDefaultTheme(settings.Themes, _themeLight);

			try {
				IEngine engine = settings.Options;
				SettingDefaults.CreateGeneralSettings(engine);
				SettingDefaults.CreateAppearanceSettings(engine, settings);
				settings.Options.SetUndirty();
			} catch {}
		}
	}
	private void ApplyTheme(string themeName) {
		ISettingsManager settings = ServiceLocator.ServiceContainer.Instance.GetService<ISettingsManager>();
		// The accent color is resolved before the theme is set, and OnAppThemeChanged then pushes
		// the new highlighting colors into the editor resources.
		Color accentColor = GetCurrentAccentColor(settings);
		IAppearanceManager appearance = ServiceLocator.ServiceContainer.Instance.GetService<IAppearanceManager>();
		appearance.SetTheme(settings.Themes, themeName, accentColor);
		OnAppThemeChanged();
	}
	private Color GetCurrentAccentColor(ISettingsManager settings) {
		Color color = default;
		// With the Windows accent option on, the window glass color is used unless it cannot be
		// read or is unset, black or fully transparent, in which case a fixed RGB color is used.
		// With the option off, the stored AccentColor option is returned.
		if (settings.Options.GetOptionValue<bool>("Appearance", "ApplyWindowsDefaultAccent")) {
			try {
				color = SystemParameters.WindowGlassColor;
			} catch {}
			if (color == default || color == Colors.Black || color.A == 0) {
				color = Color.FromRgb(27, 161, 226);
			}
		} else {
			color = settings.Options.GetOptionValue<Color>("Appearance", "AccentColor");
		}
		return color;
	}
	internal void OnAppThemeChanged() {
		//	Change the Editor colors
		if (_hlManager != null) {
			if (_hlManager.CurrentTheme.HlTheme != null) {
				// Copies each global style of the current highlighting theme into the matching
				// editor brush resource. Any style name not listed here throws
				// ArgumentOutOfRangeException.
				foreach (GlobalStyle style in _hlManager.CurrentTheme.HlTheme.GlobalStyles) {
					switch (style.TypeName) {
					case "DefaultStyle":
						ApplyToDynamicResource(TextEditLib.Themes.ResourceKeys.EditorBackground, style.backgroundcolor);
						ApplyToDynamicResource(TextEditLib.Themes.ResourceKeys.EditorForeground, style.foregroundcolor);
						break;
					case "CurrentLineBackground":
						ApplyToDynamicResource(TextEditLib.Themes.ResourceKeys.EditorCurrentLineBackgroundBrushKey, style.backgroundcolor);
						ApplyToDynamicResource(TextEditLib.Themes.ResourceKeys.EditorCurrentLineBorderBrushKey, style.bordercolor);
						break;
					case "LineNumbersForeground":
						ApplyToDynamicResource(TextEditLib.Themes.ResourceKeys.EditorLineNumbersForeground, style.foregroundcolor);
						break;
					case "Selection":
						ApplyToDynamicResource(TextEditLib.Themes.ResourceKeys.EditorSelectionBrush, style.backgroundcolor);
						ApplyToDynamicResource(TextEditLib.Themes.ResourceKeys.EditorSelectionBorder, style.bordercolor);
						break;
					case "Hyperlink":
						ApplyToDynamicResource(TextEditLib.Themes.ResourceKeys.EditorLinkTextBackgroundBrush, style.backgroundcolor);
						ApplyToDynamicResource(TextEditLib.Themes.ResourceKeys.EditorLinkTextForegroundBrush, style.foregroundcolor);
						break;
					case "NonPrintableCharacter":
						ApplyToDynamicResource(TextEditLib.Themes.ResourceKeys.EditorNonPrintableCharacterBrush, style.foregroundcolor);
						break;
					default:
						throw new ArgumentOutOfRangeException("GlobalStyle named '" + style.TypeName + "' is not supported.");
					}
				}
			}

			if (HighlightingDefinition != null) {
				// Re-fetches the definition by its name, so the version for the newly set theme
				// replaces the old one.
				HighlightingDefinition = _hlManager.GetDefinition(HighlightingDefinition.Name);
				if (HighlightingDefinition != null) {
					// Raised explicitly so bound editors re-read the definition whether or not the
					// setter reported a change.
					OnPropertyChanged(nameof(HighlightingDefinition));
					return;
				}
			}
			// Reached when no definition was set or the name lookup returned null. The definition
			// for the ".xml" extension is used instead.
			HighlightingDefinition = _hlManager.GetDefinitionByExtension(_extension);
			OnPropertyChanged(nameof(HighlightingDefinition));
		}
	}
	private void ApplyToDynamicResource(ComponentResourceKey key, Color? newColor) {
		// Does nothing when the key has no resource yet or the style leaves that color unset.
		if (Application.Current.Resources[key] == null || newColor == null) {
			return;
		}
		// Only brush resources are replaced, each with a new frozen brush, so views using the key
		// through DynamicResource pick up the color. Other resource types are left alone.
		if (Application.Current.Resources[key] is SolidColorBrush) {
			SolidColorBrush brush = new SolidColorBrush(newColor.Value);
			brush.Freeze();
			Application.Current.Resources[key] = brush;
		}
	}
	#endregion

	#region Data
	private string _displayName = "Metadata";
	private GISquirrelTableInfo _tableInfo;
	private TextDocument _document;
	private bool _isDirty;
	private bool _isReadOnly;
	private IHighlightingDefinition _highlightingDefinition;
	private readonly IThemedHighlightingManager _hlManager;
	#endregion
}
