using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Mapping;
using Seldanix.GISquirrel.Pro.Db;
using Seldanix.GISquirrel.Pro.Db.Properties;

namespace Seldanix.GISquirrel.Pro
{
    /// <summary>
    /// Database Type Converter.
    /// </summary>
    public class DatabaseTypeConverter : MarkupExtension, IValueConverter
    {
    #region Constructors

        /// <summary>
        /// Initialize a new instance of DatabaseTypeConverter.
        /// </summary>
        public DatabaseTypeConverter()
        {
        }

    #endregion // Constructors

    #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null)
            {
                // Any exception is swallowed and the input falls through to be returned unchanged.
                try
                {
                    string converted_value = null;
                    var database_types = value as IEnumerable<DatabaseType>;
                    if (database_types != null)
                    {
                        // ToArray pulls each element through Where and then Select before moving
                        // on, so Select reads the name that TryGetValue has just written for that
                        // same element. Types without a full name are dropped, so the array can be
                        // shorter than the input.
                        return database_types.Where(dt => (ConnectionFile.DatabaseTypeFullnames.TryGetValue(dt,
                                out converted_value))).Select(dt => (converted_value)).ToArray();
                    }
                    if (value is DatabaseType)
                    {
                        // For a type with no full name, converted_value stays null and null is
                        // returned.
                        ConnectionFile.DatabaseTypeFullnames.TryGetValue((DatabaseType)value, out converted_value);
                        return converted_value;
                    }
                }
                catch { }
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null)
            {
                try
                {
                    var database_type_strings = value as IEnumerable<string>;
                    if (database_type_strings != null)
                    {
                        DatabaseType dbt = (DatabaseType)(-1);
                        // The same per-element pairing applies to dbt. Null entries are looked up
                        // as an empty string because a dictionary lookup with a null key throws.
                        // Unknown names are skipped.
                        return database_type_strings.Where(dts => (ConnectionFile.DatabaseTypeFullnamesReverseLookup.
                                TryGetValue(dts ?? String.Empty, out dbt))).Select(dts => (dbt)).ToArray();
                    }
                    var database_type_string = value as string;
                    if (database_type_string != null)
                    {
                        DatabaseType dbt;
                        // An unknown name yields -1 cast to DatabaseType, not the original string.
                        return ConnectionFile.DatabaseTypeFullnamesReverseLookup.TryGetValue(database_type_string,
                            out dbt) ? dbt : (DatabaseType) (-1);
                    }
                }
                catch { }
            }
            return value;
        }

        /// <summary>
        /// Returning itself lets the converter be written inline in a binding without a resource
        /// entry.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }

    #endregion // IValueConverter Members
    }

    /// <summary>
    /// Format a GUID. data source is a String or Guid and destination is a formated string (see format specifiers http://msdn.microsoft.com/en-us/library/97af8hh4.aspx)
    /// </summary>
    internal class GuidFormatter : MarkupExtension, IValueConverter
    {
    #region Constructors

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <remarks>Initializes a new instance of the GuidFormatter.</remarks>
        public GuidFormatter()
        {
        }

    #endregion // Constructors

    #region IValueConverter and MarkupExtension Members

        /// <summary>
        /// Converts a <see cref="Guid"/> to a formatted string value using the formatting scheme defined by FormatString.
        /// </summary>
        /// <param name="value">The value produced by the binding source.</param>
        /// <param name="targetType">The type of the binding target property.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>A converted value. If the method returns null, the valid null value is used.</returns>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is Guid guid)
            {
                // Guid.Empty shows as an empty string, which ConvertBack maps back to Guid.Empty.
                // A null FormatString gives the default "D" form, and the text is always
                // uppercased.
                return (!Guid.Empty.Equals(guid) ? guid.ToString(FormatString).ToUpperInvariant() : String.Empty);
            }
            return value;
        }

        /// <summary>
        /// Converts a string to a <see cref="Guid"/> value.
        /// </summary>
        /// <param name="value">The value that is produced by the binding target.</param>
        /// <param name="targetType">The type to convert to.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>
        /// AGUID converted from a formatted string value using converters standard methods.
        /// </returns>
        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            if (value is string fg)
            {
                if (String.IsNullOrEmpty(fg))
                {
                    return Guid.Empty;
                }
                if (Guid.TryParse(fg, out var uGuid))
                {
                    return uGuid;
                }
            }
            // Text that does not parse as a Guid is returned unchanged as a string.
            return value;
        }

        /// <summary>
        /// When implemented in a derived class, returns an object that is set as the value of the target property for this markup extension
        /// usually itself or a value to supplant the markup extension.
        /// </summary>
        /// <param name="serviceProvider">Object that can provide services for the markup extension.</param>
        /// <returns>
        /// The object value to set on the property where the extension is applied.
        /// </returns>
        public override Object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }

    #endregion

    #region Properties

        /// <summary>
        /// Gets or sets the FormatString value.
        /// </summary>
        /// <value>The format string.</value>
        public String FormatString { get; set; }

    #endregion // Properties
    }

    /// <summary>
    /// Edit layer memory based converter.
    /// </summary>
    internal class EditLayerConverter : MarkupExtension, IValueConverter
    {
    #region Private Members

        private struct LayerGroupCount
        {
            public string GroupName;
            public int Count;
        }

        /// <summary>
        /// These are written regex-escaped so they can go into the pattern. Regex.Unescape turns
        /// them back into the literal " (" and ")" when a name is built.
        /// </summary>
        private const string _layerNameDuplicateSuffixPre = @" \(";
        private const string _layerNameDuplicateSuffixPost = @"\)";
        /// <summary>
        /// This matches a name ending in " (n)". For example, "roads (3)" gives layer_name "roads"
        /// and suffix_num 3. The greedy layer_name keeps all but the last suffix, so "a (1) (2)"
        /// gives "a (1)" and 2. Names such as "roads(3)" and "roads (x)" do not match.
        /// </summary>
        private const string _layerNameDuplicatePattern =
            "\\A(?<layer_name>.+)(?<suffix>" + _layerNameDuplicateSuffixPre + "(?<suffix_num>[0-9]+)"
                + _layerNameDuplicateSuffixPost + ")\\z";

        /// <summary>
        /// These static fields carry the search key to the predicate methods and are shared by
        /// every caller. Each must be set immediately before the FindAll, FindIndex or RemoveAll
        /// that reads it.
        /// </summary>
        private static string _layerName;
        private static string _nameFind;

    #endregion // Private Members

    #region Constructors

        /// <summary>
        /// Basic constructor.
        /// </summary>
        public EditLayerConverter()
        {
        }

        /// <summary>
        /// When implemented in a derived class, returns an object that is set as the value of the target property for this markup extension.
        /// usually itself or a value to supplant the markup extension.
        /// </summary>
        /// <param name="serviceProvider">Object that can provide services for the markup extension</param>
        /// <returns>The object value to set on the property where the extension is applied.</returns>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }

    #endregion // Constructors

    #region Public Properties

        internal static List<FeatureLayer> Layers;

    #endregion Public Properties

    #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return GetLayerNames(value as List<FeatureLayer>);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return GetLayers(value as string);
        }

    #endregion // IValueConverter Members

    #region Internal Methods

        /// <summary>
        /// Get the names of the editable layers.
        /// </summary>
        /// <param name="layers">List of GIS layers.</param>
        /// <returns>List of selected layer names.</returns>
        internal static List<string> GetLayerNames(List<FeatureLayer> layers)
        {
            var results = new List<string>();
            if ((layers != null) && layers.Any())
            {
                var layer_group_count_list = new List<LayerGroupCount>();
                foreach (var fl in layers)
                {
                    // The table lookup is awaited synchronously, once per layer.
                    var layer_db_feat_class = AsyncHelpers.RunSync(() => Db.GISquirrelHelpers.GetTableInfo(fl,
                        null));

                    // If there is more than one layer add a group name if it exists.
                    if (layers.Count > 1)
                    {
                        var editing_group_name = EditingGroupName(layer_db_feat_class);
                        if (!String.IsNullOrEmpty(editing_group_name))
                        {
                            if (!results.Contains(editing_group_name))
                            {
                                results.Add(editing_group_name);
                                LayerGroupCount layer_group_count;
                                layer_group_count.GroupName = editing_group_name;
                                layer_group_count.Count = 1;
                                layer_group_count_list.Add(layer_group_count);
                            }
                            else
                            {
                                // FindLayerGroupCountPredicate reads _nameFind.
                                _nameFind = editing_group_name;
                                var layer_group_name_find_index = layer_group_count_list.FindIndex(FindLayerGroupCountPredicate);
                                if (layer_group_name_find_index != -1)
                                {
                                    // LayerGroupCount is a struct, so this is a copy; the
                                    // incremented count has to be written back into the list, or
                                    // it is lost.
                                    var layer_name_group_count = layer_group_count_list[layer_group_name_find_index];
                                    layer_name_group_count.Count++;
                                    layer_group_count_list[layer_group_name_find_index] = layer_name_group_count;
                                }
                            }
                        }
                    }

                    var layer = EditLayerName(fl, layer_db_feat_class);

                    // Repeated names get " (1)", " (2)" and so on until they are unique. Three
                    // layers named R give R, R (1) and R (2), which GetLayers maps back by index.
                    while (results.Contains(layer))
                    {
                        layer = NextLayerNameSuffix(layer, results);
                    }
                    results.Add(layer);
                }

                // A group seen for only one layer is removed again, so a group entry stays only
                // when at least two layers share it. Example: A and B in group G and C in group H
                // give G, A, B, H, C, which becomes G, A, B, C.
                foreach (var layer_group_count in layer_group_count_list)
                {
                    if (layer_group_count.Count == 1)
                    {
                        _nameFind = layer_group_count.GroupName;
                        results.RemoveAll(FindLayerName);
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Get editable layers corresponding to the named layer.
        /// </summary>
        /// <param name="layerName">The selected layer name.</param>
        /// <returns>List of selected feature layer name.</returns>
        internal static List<FeatureLayer> GetLayers(string layerName)
        {
            if (!string.IsNullOrEmpty(layerName))
            {
                if (Layers?.Any() == true)
                {
                    _layerName = layerName;
                    // Group names are checked first. A group selects every layer whose group name
                    // matches, whatever the count.
                    if (IsEditingGroup(_layerName))
                    {
                        return Layers.FindAll(MatchEditingGroup);
                    }
                    var suffix_num = -1;
                    _layerName = StripLayerNameSuffix(layerName, out suffix_num);
                    var layers = Layers.FindAll(MatchLayerName);
                    if (suffix_num != -1)
                    {
                        // The suffix counts from the first duplicate. GetLayerNames leaves the
                        // first of three layers named "x" bare and names the others "x (1)" and "x
                        // (2)", so "x (2)" selects layers[2]. A zero suffix is never produced.
                        if (suffix_num > 0 && suffix_num < layers.Count)
                        {
                            return new List<FeatureLayer> { layers[suffix_num] };
                        }
                        // no such duplicate: the suffix belongs to the layer's own name
                        _layerName = layerName;
                        return Layers.FindAll(MatchLayerName);
                    }
                    // With no suffix, every layer with this name is returned, possibly several.
                    return layers;
                }
            }
            // The result is null, not an empty list, when the name or Layers is empty.
            return null;
        }

        /// <summary>
        /// Find an editable layer corresponding to a feature layer.
        /// </summary>
        /// <param name="editLayers">The list of editable layers.</param>
        /// <param name="layer">The feature layer to be edited.</param>
        /// <returns>List of corresponding feature layer names.</returns>
        internal static List<FeatureLayer> FindEditLayer(List<FeatureLayer> editLayers, FeatureLayer layer)
        {
            _layerName = EditLayerName(layer, AsyncHelpers.RunSync(() => Db.GISquirrelHelpers.GetTableInfo(layer,
                null)));
            return editLayers.FindAll(MatchLayerName);
        }

        /// <summary>
        /// Find feature layer name and belong to the group in the editable layers.
        /// </summary>
        /// <param name="editLayers">The list of editable layers.</param>
        /// <param name="databaseName">The database name.</param>
        /// <param name="groupName">The grop name.</param>
        /// <returns>List of corresponding feature layer names.</returns>
        internal static List<FeatureLayer> FindEditGroupLayers(List<FeatureLayer> editLayers, string databaseName,
            string groupName)
        {
            _layerName = EditingGroupName(databaseName, groupName);
            return editLayers.FindAll(MatchEditingGroup);
        }

        /// <summary>
        /// Removes the "EDITING.{DBName}%{GroupNameDelimiter}" prefix on the edit layer name.
        /// </summary>
        /// <param name="editLayerName">The name of the edit layer.</param>
        /// <param name="layerDbFeatClass">The database layer info of the layer being edited.</param>
        /// <returns>Name of the table being edited.</returns>
        internal static string LayerName(string editLayerName, GISquirrelTableInfo layerDbFeatClass)
        {
            if (string.IsNullOrEmpty(editLayerName))
            {
                return string.Empty;
            }
            if (editLayerName.StartsWith(Resources.EditingLayerPrefix))
            {
                editLayerName = editLayerName.Remove(0, Resources.EditingLayerPrefix.Length);
            }
            // The last delimiter-separated segment is the table name, for example
            // "{db}{delimiter}{group}{delimiter}roads" gives "roads". A name with no delimiter is
            // returned whole.
            var segments = editLayerName.Split(new[] { Resources.EditingLayerDelimiter },
                StringSplitOptions.None);
            return segments[segments.Length - 1];
        }

        /// <summary>
        /// Check to see if name is a editing group.
        /// </summary>
        /// <param name="name">The name to check.</param>
        /// <returns>True if name is an editing group name.</returns>
        internal static bool IsEditingGroup(string name)
        {
            // Group names are prefix + database + delimiter + group, as EditingGroupName builds
            // them, so once the prefix is removed they must split into exactly two segments.
            if (string.IsNullOrEmpty(name) || !name.StartsWith(Resources.EditingGroupPrefix))
            {
                return false;
            }

            var suffix_num = 0;
            var group_name_clean = StripLayerNameSuffix(name, out suffix_num);
            return group_name_clean.Remove(0, Resources.EditingGroupPrefix.Length).Split(
                new[] { Resources.EditingLayerDelimiter }, StringSplitOptions.None).Length == 2;
        }

    #endregion // Internal Methods

    #region Private Methods

        private static bool MatchLayerName(FeatureLayer layer)
        {
            if ((layer == null) && String.IsNullOrEmpty(_layerName))
            {
                return false;
            }
            var layer_db_feat_class = AsyncHelpers.RunSync(() => Db.GISquirrelHelpers.GetTableInfo(layer, null));
            return EditLayerName(layer, layer_db_feat_class).Equals(_layerName);
        }

        private static bool MatchEditingGroup(FeatureLayer layer)
        {
            if ((layer == null) && String.IsNullOrEmpty(_layerName))
            {
                return false;
            }
            var layer_db_feat_class = AsyncHelpers.RunSync(() => Db.GISquirrelHelpers.GetTableInfo(layer,
                null));

            return EditingGroupName(layer_db_feat_class).Equals(_layerName);
        }

        /// <summary>
        /// For example, "roads" becomes "roads (1)" and "roads (1)" becomes "roads (2)". Only the
        /// last suffix is incremented.
        /// </summary>
        private static string NextLayerNameSuffix(string layerName, List<string> layerList)
        {
            var suffix_num = -1;
            layerName = StripLayerNameSuffix(layerName, out suffix_num);
            if (suffix_num != -1)
            {
                layerName = layerName + Regex.Unescape(_layerNameDuplicateSuffixPre) +
                    System.Convert.ToString(suffix_num + 1) + Regex.Unescape(_layerNameDuplicateSuffixPost);
            }
            else
            {
                layerName = layerName + Regex.Unescape(_layerNameDuplicateSuffixPre) + "1" +
                    Regex.Unescape(_layerNameDuplicateSuffixPost);
            }
            return layerName;
        }

        /// <summary>
        /// This returns the name without its suffix and the suffix number, or the name unchanged
        /// and -1 when it is empty or has no suffix.
        /// </summary>
        private static string StripLayerNameSuffix(string layerName, out int suffixNum)
        {
            if (String.IsNullOrEmpty(layerName))
            {
                suffixNum = -1;
                return layerName;
            }
            var layer_name_duplicate_match = Regex.Match(layerName, _layerNameDuplicatePattern);
            if (!layer_name_duplicate_match.Groups["suffix"].Success)
            {
                suffixNum = -1;
                return layerName;
            }
            layerName = layer_name_duplicate_match.Groups["layer_name"].Value;
            if (layer_name_duplicate_match.Groups["suffix_num"].Success)
            {
                suffixNum = System.Convert.ToInt32(layer_name_duplicate_match.Groups["suffix_num"].Value);
            }
            else
            {
                suffixNum = -1;
            }
            return layerName;
        }

        /// <summary>
        /// Puts "EDITING.{DBName}%{GroupName}%" prefix on the layer name who's editing.
        /// </summary>
        /// <param name="layer">The layer the user's editing.</param>
        /// <param name="layerDbFeatClass">Database information about the layer being edited.</param>
        /// <returns>Name of the layer being edited.</returns>
        private static string EditLayerName(FeatureLayer layer, GISquirrelTableInfo layerDbFeatClass)
        {
            // An empty string is returned when either argument is null; MatchLayerName compares
            // against this value.
            if ((layer == null) || (layerDbFeatClass == null))
            {
                return string.Empty;
            }
            var name = layer.Name;
            var new_name = Resources.EditingLayerPrefix;

            // The catalog and a delimiter are always added, even when the catalog is empty.
            new_name = new_name + layerDbFeatClass.DataSourceCatalog + Resources.EditingLayerDelimiter;

            // The catalog is stripped before the schema, so "gis.public.roads" with catalog "gis"
            // and schema "public" reduces to "roads".
            if (!string.IsNullOrEmpty(layerDbFeatClass.DataSourceCatalog) &&
                name.StartsWith(layerDbFeatClass.DataSourceCatalog + "."))
            {
                name = name.Remove(0, layerDbFeatClass.DataSourceCatalog.Length + 1);
            }
            if (!string.IsNullOrEmpty(layerDbFeatClass.DataSourceSchema) &&
                name.StartsWith(layerDbFeatClass.DataSourceSchema + "."))
            {
                name = name.Remove(0, layerDbFeatClass.DataSourceSchema.Length + 1);
            }

            // The result is prefix + catalog + delimiter + group + delimiter + name for a grouped
            // layer, and prefix + catalog + delimiter + name otherwise.
            if (!string.IsNullOrEmpty(layerDbFeatClass.EditingGroup))
            {
                new_name = new_name + layerDbFeatClass.EditingGroup + Resources.EditingLayerDelimiter;
            }
            new_name = new_name + name;

            return new_name;
        }

        private static string EditingGroupName(GISquirrelTableInfo layerDbFeatClass)
        {
            if (layerDbFeatClass == null)
            {
                return String.Empty;
            }
            // Layers without a group give an empty string, which GetLayerNames does not count.
            var group_name = layerDbFeatClass.EditingGroup;
            if (!String.IsNullOrEmpty(group_name))
            {
                return EditingGroupName(layerDbFeatClass.DataSourceCatalog, group_name);
            }
            return String.Empty;
        }

        private static string EditingGroupName(string databaseName, string groupName)
        {
            return Resources.EditingGroupPrefix + databaseName + Resources.EditingLayerDelimiter + groupName;
        }

        private static bool FindLayerGroupCountPredicate(LayerGroupCount lgc)
        {
            return lgc.GroupName == _nameFind;
        }

        private static bool FindLayerName(string name)
        {
            return name == _nameFind;
        }

    #endregion // Private Methods
    }

    /// <summary>
    /// Converter to activate/deactivate OK button when feature layers are selecnted.
    /// </summary>
    internal class LayerConverter : MarkupExtension, IValueConverter
    {
    #region Private Fields

        /// <summary>
        /// This is shared by all instances. ConvertBack resolves names against the list last passed
        /// to Convert with an IEnumerable target.
        /// </summary>
        private static IEnumerable<FeatureLayer> _layers;

    #endregion // Private Fields

    #region Constructors

        /// <summary>
        /// Base constructor.
        /// </summary>
        public LayerConverter()
        {
        }

        /// <summary>
        /// Return a reference to converter.
        /// </summary>
        /// <param name="serviceProvider">Object that can provide services for the markup extension.</param>
        /// <returns>Object value.</returns>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }

    #endregion // Constructors

    #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return value;
            }
            // The list branch runs only when the target type is exactly the non-generic
            // IEnumerable.
            if (typeof(System.Collections.IEnumerable).Equals(targetType))
            {
                var fll = value as IEnumerable<FeatureLayer>;
                if (fll != null)
                {
                    // The list is kept so that ConvertBack can turn names back into layers.
                    _layers = fll;
                    return _layers.Select(fl => fl.Name).ToList();
                }
            }
            FeatureLayer layer = value as FeatureLayer;
            return layer == null ? value : layer.Name;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return value;
            }

            if (typeof(System.Collections.IEnumerable).Equals(targetType))
            {
                var names = value as IEnumerable<string>;
                if (names != null)
                {
                    // The result follows the order of the names. A name shared by several layers
                    // yields each of them, and names with no layer are dropped.
                    return names.Join(_layers, v => v, l => l.Name,
                        (string v, FeatureLayer l) => l).ToList();
                }
            }

            {
                if (value is string target_name)
                {
                    // This returns the first layer with that name, or null when there is none.
                    return _layers.FirstOrDefault(l => l.Name.Equals(target_name));
                }
            }
            return value;
        }

    #endregion // IValueConverter Members
    }

    /// <summary>
    /// Geometry Type Converter.
    /// </summary>
    internal class GeometryTypeConverter : MarkupExtension, IValueConverter
    {
    #region Constructor

        public GeometryTypeConverter()
        {
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }

    #endregion // Constructor

    #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is IEnumerable<GeometryType> gtl)
            {
                // Sorting is by enum value, not by text. A List<string> target gets a list; any
                // other target gets a lazy sequence that is re-evaluated on each enumeration.
                return targetType.Equals(typeof(List<string>)) ?
                    gtl.OrderBy(gt => gt).Select(gt => gt.GeometryTypeToLocalizedString()).ToList() :
                    gtl.OrderBy(gt => gt).Select(gt => gt.GeometryTypeToLocalizedString());
            }
            if (value is GeometryType geometryType)
            {
                return geometryType.GeometryTypeToLocalizedString();
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is List<string> gtl)
            {
                // Only List<string> is converted back; other collections are returned unchanged.
                return gtl.Select(s => s.GeometryTypeLocalizedStringToGeometryType()).ToList();
            }
            return value is string gts ? gts.GeometryTypeLocalizedStringToGeometryType() : value;
        }

    #endregion // IValueConverter Members
    }
}
