using ArcGIS.Core.Data;
using ArcGIS.Core.Data.PluginDatastore;
using ArcGIS.Core.Geometry;
using Seldanix.GISquirrel.Pro.Db;

namespace Seldanix.GISquirrel.Pro
{
    /// <summary>
    /// The plug-in datasource (Config.daml) serving a connection's feature classes to ArcGIS Pro.
    /// Its path is the connection file's, or <c>&lt;connection file&gt;|&lt;feature class&gt;</c> as <see cref="GISquirrelHelpers.GetDatastore"/> builds it.
    /// </summary>
    internal class GISquirrelPluginDatasource : PluginDatasourceTemplate
    {
        private IDatabase _db = null!;
        private Dictionary<string, GISquirrelTableInfo> _featureClasses = [];

        public override void Open(Uri connectionPath)
        {
            // The path may carry "|feature class" after the file; only the file part opens the
            // database.
            _db = DbFactory.CreateDb(new ConnectionFile(connectionPath.LocalPath.Split('|')[0], false))!;
            // This blocks until the feature classes are read. Two feature classes with the same
            // name make ToDictionary throw.
            _featureClasses = _db.GetFeatureClasses().Result.ToDictionary(tableInfo => tableInfo.Name!);
        }

        public override void Close()
        {
            _db.CloseConnection();
        }

        public override IReadOnlyList<string> GetTableNames()
        {
            return [.. _featureClasses.Keys];
        }

        public override PluginTableTemplate OpenTable(string name)
        {
            // An unknown name throws KeyNotFoundException.
            return new GISquirrelPluginTable(_db, _featureClasses[name]);
        }

        /// <summary>
        /// Where clauses go to the database as they are.
        /// </summary>
        public override bool IsQueryLanguageSupported()
        {
            return true;
        }
    }

    /// <summary>
    /// A feature class as a plug-in table: its columns are the fields (the id column the object id), its rows are read from the database.
    /// </summary>
    internal class GISquirrelPluginTable(IDatabase db, GISquirrelTableInfo tableInfo) : PluginTableTemplate
    {
        /// <summary>
        /// The columns are read once. Their order is the order of the fields and of each row's
        /// values.
        /// </summary>
        private readonly List<(string Name, Type Type)> _columns = db.GetColumnTypes(tableInfo);

        public override string GetName()
        {
            return tableInfo.Name!;
        }

        public override IReadOnlyList<PluginField> GetFields()
        {
            return _columns.Select(c => new PluginField(c.Name, c.Name, FieldTypeOf(c.Name, c.Type))).ToList();
        }

        public override Envelope GetExtent()
        {
            return db.Extent(tableInfo);
        }

        public override GeometryType GetShapeType()
        {
            return tableInfo.GeometryType;
        }

        /// <summary>
        /// The rows with the filter's object ids (if any) that match its where clause (if any), the shape as a geometry.
        /// </summary>
        public override PluginCursorTemplate Search(QueryFilter queryFilter)
        {
            // An SRID of 0 or less gives geometries without a spatial reference.
            SpatialReference? spatialReference = tableInfo.Srid > 0 ? SpatialReferenceBuilder.CreateSpatialReference(tableInfo.Srid) : null;
            // This is -1 when the table has no geometry column, and then no value is converted.
            int shapeIndex = _columns.FindIndex(c => c.Name == tableInfo.GeometryColumn);
            return new GISquirrelPluginCursor(db.ReadRows(tableInfo, queryFilter.WhereClause, queryFilter.ObjectIDs, (queryFilter as SpatialQueryFilter)?.FilterGeometry?.Extent)
                .Select(values =>
                {
                    // Only WKB bytes are converted, so a null shape stays null. Each row is
                    // converted only when the cursor reaches it.
                    if (shapeIndex >= 0 && values[shapeIndex] is byte[] wkb)
                    {
                        values[shapeIndex] = GeometryEngine.Instance.ImportFromWKB(WkbImportFlags.WkbImportDefaults, wkb, spatialReference);
                    }
                    return new PluginRow(values);
                }));
        }

        /// <summary>
        /// As <see cref="Search(QueryFilter)"/>, of the rows whose shape intersects the extent of the filter geometry.
        /// </summary>
        public override PluginCursorTemplate Search(SpatialQueryFilter spatialQueryFilter)
        {
            return Search((QueryFilter)spatialQueryFilter);
        }

        private FieldType FieldTypeOf(string name, Type type)
        {
            // The id and geometry columns are checked first, so their database types do not
            // matter.
            if (name == tableInfo.IdColumn)
            {
                return FieldType.OID;
            }
            if (name == tableInfo.GeometryColumn)
            {
                return FieldType.Geometry;
            }
            // Int64 becomes Double, which is exact only up to 2^53: 9007199254740993 reads back as
            // 9007199254740992. Types not listed, Boolean among them, become String.
            return Type.GetTypeCode(type) switch
            {
                TypeCode.Byte or TypeCode.Int16 => FieldType.SmallInteger,
                TypeCode.Int32 => FieldType.Integer,
                TypeCode.Single => FieldType.Single,
                TypeCode.Int64 or TypeCode.Double or TypeCode.Decimal => FieldType.Double,
                TypeCode.DateTime => FieldType.Date,
                _ when type == typeof(Guid) => FieldType.GUID,
                _ when type == typeof(byte[]) => FieldType.Blob,
                _ => FieldType.String
            };
        }
    }

    /// <summary>
    /// The rows of a search of a <see cref="GISquirrelPluginTable"/>.
    /// </summary>
    internal class GISquirrelPluginCursor(IEnumerable<PluginRow> rows) : PluginCursorTemplate
    {
        /// <summary>
        /// The enumerator is taken once, so a cursor can be read only once, front to back.
        /// </summary>
        private readonly IEnumerator<PluginRow> _rows = rows.GetEnumerator();

        public override bool MoveNext()
        {
            return _rows.MoveNext();
        }

        public override PluginRow GetCurrentRow()
        {
            return _rows.Current;
        }
    }
}
