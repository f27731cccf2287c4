using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.PluginDatastore;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using Seldanix.GISquirrel.Pro.Db.Properties;

namespace Seldanix.GISquirrel.Pro.Db
{
    /// <summary>
    /// Helpers for GISquirrel layers and feature classes, and extension methods for ArcGIS types.
    /// </summary>
    public static class GISquirrelHelpers
    {
        #region Private Fields

        /// <summary>
        /// The DAML id of the GISquirrel plug-in datasource.
        /// </summary>
        private const string PluginDatasourceId = "seldanix_GISquirrel_PluginDatasource";

        #endregion Private Fields

        #region GISquirrel layers

        /// <summary>
        /// Whether the layer shows a feature class of the GISquirrel plug-in datasource.
        /// </summary>
        public static Task<bool> IsGISquirrelLayer(this FeatureLayer layer)
        {
            return QueuedTask.Run(() => IsGISquirrelDatastore(layer.GetTable()?.GetDatastore()));
        }

        /// <summary>
        /// The connection file of a GISquirrel layer, or null for another layer.
        /// </summary>
        public static Task<ConnectionFile?> GetConnectionFile(this FeatureLayer layer)
        {
            return QueuedTask.Run(() => ConnectionFileOf(layer.GetTable()));
        }

        /// <summary>
        /// The connection file of a GISquirrel feature class, or null for another feature class.
        /// </summary>
        public static Task<ConnectionFile?> GetConnectionFile(this FeatureClass featureClass)
        {
            return QueuedTask.Run(() => ConnectionFileOf(featureClass));
        }

        /// <summary>
        /// The metadata of a GISquirrel layer's feature class, or null.
        /// </summary>
        /// <param name="db">The layer's database; null to connect through the layer's connection file.</param>
        public static async Task<GISquirrelTableInfo?> GetTableInfo(this FeatureLayer layer, IDatabase? db)
        {
            db ??= DbFactory.CreateDb((await layer.GetConnectionFile())!);
            return db == null ? null : await QueuedTask.Run(() => db.DatasetDetails(layer.GetTable().GetName()));
        }

        /// <summary>
        /// Adds a layer of the feature class to the active map, or to a group layer of it.
        /// </summary>
        /// <returns>The new layer, or null if there is no active map or the layer could not be made.</returns>
        public static async Task<FeatureLayer?> AddLayerToActiveMap(GISquirrelTableInfo tableInfo, ConnectionFile connectionFile, GroupLayer? group = null)
        {
            Map? map = MapView.Active?.Map;
            if (map == null)
            {
                return null;
            }
            try
            {
                return await QueuedTask.Run(() =>
                {
                    using PluginDatastore datastore = new(new PluginDatasourceConnectionPath(PluginDatasourceId, new Uri(connectionFile.File!, UriKind.Absolute)));
                    using FeatureClass featureClass = (FeatureClass)datastore.OpenTable(tableInfo.Name!);
                    return LayerFactory.Instance.CreateLayer<FeatureLayer>(new FeatureLayerCreationParams(featureClass), group ?? (ILayerContainerEdit)map);
                });
            }
            catch (Exception ex)
            {
                ex.ShowErrorMessage();
                return null;
            }
        }

        #endregion GISquirrel layers

        #region Extension methods

        /// <summary>
        /// Describes the layer's feature class (on the main CIM thread).
        /// </summary>
        /// <returns>False if the layer has no feature class.</returns>
        public static bool DescribeFeatureClass(this FeatureLayer layer, out string featureClassName, out IReadOnlyList<Field> fields,
            out SpatialReference spatialReference, out bool hasM, out bool hasZ)
        {
            featureClassName = null!;
            fields = [];
            spatialReference = null!;
            hasM = hasZ = false;
            using FeatureClass? featureClass = layer.GetFeatureClass();
            if (featureClass == null)
            {
                return false;
            }
            using FeatureClassDefinition definition = featureClass.GetDefinition();
            featureClassName = featureClass.GetName();
            fields = definition.GetFields();
            spatialReference = definition.GetSpatialReference();
            hasM = definition.HasM();
            hasZ = definition.HasZ();
            return true;
        }

        /// <summary>
        /// Whether the values of a field can be written to the target field: to a text field anything but shapes and blobs,
        /// to a number field a number of the same or a narrower type, to a GUID field a GUID, otherwise the same type.
        /// </summary>
        public static bool CanInsertInto(this Field field, Field target)
        {
            return target.FieldType switch
            {
                FieldType.String => field.FieldType is not (FieldType.Geometry or FieldType.Blob or FieldType.Raster),
                FieldType.SmallInteger or FieldType.Integer or FieldType.Single or FieldType.Double
                    => NumberRank(field.FieldType) is int rank and > 0 && rank <= NumberRank(target.FieldType),
                FieldType.GUID => field.FieldType is FieldType.GUID or FieldType.GlobalID,
                _ => field.FieldType == target.FieldType
            };
        }

        public static GeometryType ToCoreGeometryType(this esriGeometryType geometryType)
        {
            return geometryType switch
            {
                esriGeometryType.esriGeometryPoint => GeometryType.Point,
                esriGeometryType.esriGeometryMultipoint => GeometryType.Multipoint,
                esriGeometryType.esriGeometryPolyline => GeometryType.Polyline,
                esriGeometryType.esriGeometryPolygon => GeometryType.Polygon,
                _ => GeometryType.Unknown
            };
        }

        /// <summary>
        /// The geometry type's name as shown: the resource GeometryType&lt;type&gt; if there is one, else the type's name.
        /// </summary>
        public static string GeometryTypeToLocalizedString(this GeometryType geometryType)
        {
            return Resources.ResourceManager.GetString($"GeometryType{geometryType}") ?? geometryType.ToString();
        }

        /// <summary>
        /// The geometry type shown as <paramref name="text"/>; Unknown if none.
        /// </summary>
        public static GeometryType GeometryTypeLocalizedStringToGeometryType(this string text)
        {
            return Enum.GetValues<GeometryType>().FirstOrDefault(geometryType => geometryType.GeometryTypeToLocalizedString() == text);
        }

        #endregion Extension methods

        #region Private Methods

        private static bool IsGISquirrelDatastore(Datastore? datastore)
        {
            return datastore?.GetConnector() is PluginDatasourceConnectionPath { PluginIdentifier: PluginDatasourceId };
        }

        private static ConnectionFile? ConnectionFileOf(Table? table)
        {
            return table?.GetDatastore()?.GetConnector() is PluginDatasourceConnectionPath { PluginIdentifier: PluginDatasourceId } path
                ? new ConnectionFile(path.DatasourcePath.LocalPath.Split('|')[0]) : null;
        }

        private static int NumberRank(FieldType fieldType)
        {
            return fieldType switch
            {
                FieldType.SmallInteger => 1,
                FieldType.Integer or FieldType.OID => 2,
                FieldType.Single => 3,
                FieldType.Double => 4,
                _ => 0
            };
        }

        #endregion Private Methods
    }
}
