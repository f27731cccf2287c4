// Stand-in for the ArcGIS Pro SDK (the host program), written from GISquirrel's callers: plug-in datasources, the templates an add-in
// implements and the host's datastore serving their tables. ArcGIS Pro finds a plug-in's class in the add-in's Config.daml; here it is registered.
using ArcGIS.Core.Data.DDL;
using ArcGIS.Core.Geometry;

namespace ArcGIS.Core.Data
{
    /// <summary>Criteria for searches, with a geometry.</summary>
    public class SpatialQueryFilter : QueryFilter
    {
        public Geometry.Geometry FilterGeometry { get; set; }
    }
}

namespace ArcGIS.Core.Data.PluginDatastore
{
    /// <summary>Connection to a plug-in data source.</summary>
    public sealed class PluginDatasourceConnectionPath : Connector
    {
        public PluginDatasourceConnectionPath(string pluginIdentifier, Uri datasourcePath)
        {
            PluginIdentifier = pluginIdentifier;
            DatasourcePath = datasourcePath;
        }

        public string PluginIdentifier { get; }

        public Uri DatasourcePath { get; }
    }

    /// <summary>A plug-in datastore: the tables of the plug-in datasource registered for its identifier, opened with its path.</summary>
    public sealed class PluginDatastore : Datastore
    {
        private static readonly Dictionary<string, Type> _plugins = [];
        private readonly PluginDatasourceTemplate _datasource;

        /// <summary>Its connection string is the datasource path as given.</summary>
        public PluginDatastore(PluginDatasourceConnectionPath connectionPath) : base(connectionPath.DatasourcePath.OriginalString, connectionPath)
        {
            _datasource = (PluginDatasourceTemplate)Activator.CreateInstance(_plugins[connectionPath.PluginIdentifier]);
            _datasource.Open(connectionPath.DatasourcePath);
        }

        /// <summary>Registers the plug-in datasource class of an identifier, as ArcGIS Pro does from Config.daml.</summary>
        public static void Register(string pluginIdentifier, Type datasourceType) => _plugins[pluginIdentifier] = datasourceType;

        public IReadOnlyList<string> GetTableNames() => _datasource.GetTableNames();

        /// <summary>A feature class if the plug-in table has a geometry field, else a table; its searches go to the plug-in table.</summary>
        public Table OpenTable(string name)
        {
            var plugin = _datasource.OpenTable(name);
            var fields = plugin.GetFields().Select(f => new Field(new FieldDescription(f.Name, f.FieldType) { AliasName = f.AliasName }, null)).ToList();
            var table = fields.Exists(f => f.FieldType == FieldType.Geometry)
                ? new FeatureClass(this, new FeatureClassDefinition(name, fields, new ShapeDescription(plugin.GetShapeType(), plugin.GetExtent()?.SpatialReference)))
                : new Table(this, new TableDefinition(name, fields));
            var oidIndex = fields.FindIndex(f => f.FieldType == FieldType.OID);
            table.PluginSearch = filter =>
            {
                var cursor = filter is SpatialQueryFilter spatial ? plugin.Search(spatial) : plugin.Search(filter ?? new QueryFilter());
                var rows = new List<Row>();
                while (cursor.MoveNext())
                {
                    var values = cursor.GetCurrentRow().Values.ToArray();
                    rows.Add(table.NewRow(Convert.ToInt64(values[oidIndex]), values));
                }
                return new RowCursor(table.GetDefinition(), rows);
            };
            return table;
        }
    }

    /// <summary>Base of a plug-in datasource.</summary>
    public abstract class PluginDatasourceTemplate
    {
        public abstract void Open(Uri connectionPath);

        public abstract void Close();

        public abstract IReadOnlyList<string> GetTableNames();

        public abstract PluginTableTemplate OpenTable(string name);

        public abstract bool IsQueryLanguageSupported();
    }

    /// <summary>Base of a plug-in datasource's table.</summary>
    public abstract class PluginTableTemplate
    {
        public abstract string GetName();

        public abstract IReadOnlyList<PluginField> GetFields();

        public abstract Envelope GetExtent();

        public abstract GeometryType GetShapeType();

        public abstract PluginCursorTemplate Search(QueryFilter queryFilter);

        public abstract PluginCursorTemplate Search(SpatialQueryFilter spatialQueryFilter);
    }

    /// <summary>Base of a plug-in table's forward-only rows.</summary>
    public abstract class PluginCursorTemplate
    {
        public abstract bool MoveNext();

        public abstract PluginRow GetCurrentRow();
    }

    /// <summary>A row of a plug-in table: a value for each field, the shape as a geometry.</summary>
    public sealed class PluginRow
    {
        public PluginRow(IEnumerable<object> values)
        {
            Values = values.ToList();
        }

        public IList<object> Values { get; }
    }

    /// <summary>A field of a plug-in table.</summary>
    public sealed class PluginField
    {
        public PluginField(string name, string aliasName, FieldType fieldType)
        {
            Name = name;
            AliasName = aliasName;
            FieldType = fieldType;
        }

        public string Name { get; set; }

        public string AliasName { get; set; }

        public FieldType FieldType { get; set; }
    }
}
