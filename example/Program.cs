// Plays ArcGIS Pro's part for the plug-in datasource: registers the class Config.daml names for it, opens a connection's
// datastore with the path GISquirrelHelpers.GetDatastore builds, and prints its feature classes and the rows of one.
using System.Reflection;
using System.Xml.Linq;
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.PluginDatastore;
using ArcGIS.Core.Geometry;

// Has to equal the id of exactly one insertComponent in Config.daml, since Single throws on none
// or several.
const string PluginDatasourceId = "seldanix_GISquirrel_PluginDatasource";
if (args.Length == 0)
{
    Console.Error.WriteLine("Usage: GISquirrel.Example <connection.asq> [feature class]");
    return 1;
}

XElement daml = XElement.Load(Path.Combine(AppContext.BaseDirectory, "Config.daml"));
XElement component = daml.Descendants(daml.GetDefaultNamespace() + "insertComponent").Single(e => (string?)e.Attribute("id") == PluginDatasourceId);
// The add-in assembly's name is defaultAssembly without its extension, and the class is
// defaultNamespace plus the component's className; GetType with true throws if that class is
// missing.
Assembly addIn = Assembly.Load(Path.GetFileNameWithoutExtension((string)daml.Attribute("defaultAssembly")!));
PluginDatastore.Register(PluginDatasourceId, addIn.GetType($"{daml.Attribute("defaultNamespace")!.Value}.{component.Attribute("className")!.Value}", true)!);

using PluginDatastore datastore = new(new PluginDatasourceConnectionPath(PluginDatasourceId, new Uri(Path.GetFullPath(args[0]).Replace(";", "||"), UriKind.Absolute)));
IReadOnlyList<string> names = datastore.GetTableNames();
Console.WriteLine($"Feature classes: {string.Join(", ", names)}");

using Table table = datastore.OpenTable(args.ElementAtOrDefault(1) ?? names[0]);
IReadOnlyList<Field> fields = table.GetDefinition().GetFields();
Console.WriteLine($"{table.GetName()}: {string.Join("\t", fields.Select(f => $"{f.Name} ({f.FieldType})"))}");
using RowCursor cursor = table.Search();
while (cursor.MoveNext())
{
    // Geometry values print as WKT, and every other value prints as itself.
    Console.WriteLine(string.Join("\t", fields.Select((f, i) => cursor.Current[i] is Geometry geometry
        ? GeometryEngine.Instance.ExportToWKT(WktExportFlags.WktExportDefaults, geometry) : cursor.Current[i])));
}
// Exit code 0 on success, 1 when no connection file is given.
return 0;
