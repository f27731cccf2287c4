using System.Data;
using System.Data.Common;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using Microsoft.Data.SqlClient;
using Seldanix.GISquirrel.Pro.Db.Properties;

namespace Seldanix.GISquirrel.Pro.Db
{
    /// <summary>
    /// A SQL Server database with the geometry type; a geometry column declares no type or SRID, so both come from its rows.
    /// </summary>
    internal class MssqlDatabase(ConnectionFile connectionFile) : Database(connectionFile)
    {
        #region Properties

        protected override string CreateMetadataTableSql => $"CREATE TABLE {MetadataTable} (name nvarchar(128) NOT NULL, " +
            "data_source_catalog nvarchar(128), data_source_schema nvarchar(128), data_source nvarchar(128), data_source_type nvarchar(32), " +
            "editing_group nvarchar(128), id_column nvarchar(128), geometry_column nvarchar(128), geometry_type nvarchar(32), " +
            "srid int NOT NULL, has_z bit NOT NULL, has_m bit NOT NULL, metadata nvarchar(max))";

        /// <summary>
        /// The login name: the database user is dbo for every administrator.
        /// </summary>
        protected override string UserNameSql => "SELECT SUSER_SNAME()";

        public override string UserDefaultSchema => (string)Scalar("SELECT SCHEMA_NAME()")!;

        public override string GlobalDefaultSchema => "dbo";

        #endregion Properties

        #region Catalog

        /// <summary>
        /// The schemas but the system's and the fixed database roles'.
        /// </summary>
        public override List<string> GetSchemas()
        {
            return Query("SELECT name FROM sys.schemas WHERE schema_id < 16384 AND name NOT IN ('sys', 'INFORMATION_SCHEMA', 'guest') ORDER BY name",
                r => r.GetString(0));
        }

        /// <summary>
        /// Geometry columns are marked Geometry; integer columns are marked Identity when unique or an identity
        /// (any integer column of a view while computed view keys are allowed).
        /// </summary>
        public override List<ColumnInfo> GetColumns(string schema, string table)
        {
            return Query(@"SELECT c.name, CASE WHEN TYPE_NAME(c.user_type_id) = 'geometry' THEN 2
                    WHEN TYPE_NAME(c.user_type_id) IN ('smallint', 'int', 'bigint') AND ((@p1 = 1 AND OBJECTPROPERTY(c.object_id, 'IsView') = 1) OR c.is_identity = 1 OR EXISTS
                        (SELECT 1 FROM sys.indexes i JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id
                        WHERE i.object_id = c.object_id AND i.is_unique = 1 AND ic.key_ordinal > 0
                        GROUP BY i.index_id HAVING COUNT(*) = 1 AND MAX(ic.column_id) = c.column_id)) THEN 1
                    ELSE 0 END
                FROM sys.columns c WHERE c.object_id = OBJECT_ID(@p0) ORDER BY c.column_id",
                r => new ColumnInfo(r.GetString(0), (SpecialColumn)r.GetInt32(1)), QualifyTableName(schema, table, true), Settings.Default.AllowComputedViewKeys);
        }

        #endregion Catalog

        #region Protected Methods

        protected override DbConnection CreateConnection()
        {
            return new SqlConnection(ConnectionFile.ConnectionString);
        }

        protected override string QuoteIdentifier(string name)
        {
            return $"[{name.Replace("]", "]]")}]";
        }

        /// <summary>
        /// The first geometry column by position; SQL Server's geometry has no declared type or SRID.
        /// </summary>
        protected override (string Column, string Type, int Srid)? GeometryColumnDetails(string schema, string table, string geometryColumn)
        {
            bool any = string.IsNullOrEmpty(geometryColumn);
            string name = QualifyTableName(schema, table, true);
            return Query("SELECT TOP (1) name FROM sys.columns WHERE object_id = OBJECT_ID(@p0) AND TYPE_NAME(user_type_id) = 'geometry'" +
                (any ? string.Empty : " AND name = @p1") + " ORDER BY column_id",
                r => ((string, string, int)?)(r.GetString(0), "GEOMETRY", 0), any ? [name] : [name, geometryColumn]).FirstOrDefault();
        }

        /// <summary>
        /// A table is updatable; a view is when it has INSTEAD OF triggers or its updatable columns come from one base table.
        /// </summary>
        protected override (bool Updatable, bool Privileged)? UpdatableState(string schema, string table)
        {
            string name = QualifyTableName(schema, table, true);
            return Query(@"SELECT CASE WHEN o.type = 'U' OR EXISTS (SELECT 1 FROM sys.triggers t WHERE t.parent_id = o.object_id AND t.is_instead_of_trigger = 1)
                        OR (SELECT COUNT(DISTINCT d.source_table) FROM sys.dm_exec_describe_first_result_set(@p1, NULL, 1) d WHERE d.is_updateable = 1) = 1
                        THEN 1 ELSE 0 END,
                    CASE WHEN HAS_PERMS_BY_NAME(@p0, 'OBJECT', 'INSERT') = 1 AND HAS_PERMS_BY_NAME(@p0, 'OBJECT', 'UPDATE') = 1
                        AND HAS_PERMS_BY_NAME(@p0, 'OBJECT', 'DELETE') = 1 THEN 1 ELSE 0 END
                FROM sys.objects o WHERE o.object_id = OBJECT_ID(@p0) AND o.type IN ('U', 'V')",
                r => ((bool, bool)?)(r.GetInt32(0) == 1, r.GetInt32(1) == 1), name, $"SELECT * FROM {name}").FirstOrDefault();
        }

        protected override string GeometryTypeSql(string column)
        {
            return $"{column}.STGeometryType()";
        }

        protected override string SridSql(string column)
        {
            return $"{column}.STSrid";
        }

        /// <summary>
        /// From the corners of the aggregate envelope (three of a rectangle's, or fewer when it degenerates to a line or point).
        /// </summary>
        protected override string ExtentSql(string column, string dataSource)
        {
            return $@"SELECT MIN(v.x), MIN(v.y), MAX(v.x), MAX(v.y) FROM (SELECT geometry::EnvelopeAggregate({column}) AS e FROM {dataSource}) a
                CROSS APPLY (VALUES (a.e.STPointN(1).STX, a.e.STPointN(1).STY), (a.e.STPointN(2).STX, a.e.STPointN(2).STY),
                    (a.e.STPointN(3).STX, a.e.STPointN(3).STY)) v(x, y)";
        }

        #endregion Protected Methods

        #region Import and DDL

        protected override string StagingTable => "#gisquirrel_import";

        protected override string IdColumnSqlType => "int IDENTITY PRIMARY KEY";

        private const string OgcGeometryColumnsTableName = "geometry_columns";

        /// <summary>
        /// Over the extent of the rows grown by one unit (a geometry index needs a bounding box); none while the table has no geometry.
        /// </summary>
        public override Task CreateSpatialIndex(GISquirrelTableInfo tableInfo)
        {
            if (Extent(tableInfo) is { IsEmpty: false } e)
            {
                NonQuery(FormattableString.Invariant($"CREATE SPATIAL INDEX {QuoteIdentifier($"sidx_{tableInfo.GeometryColumn}")} ON ") +
                    $"{QualifyTableName(tableInfo.DataSourceSchema!, tableInfo.DataSource!, true)} ({QuoteIdentifier(tableInfo.GeometryColumn!)}) " +
                    FormattableString.Invariant($"WITH (BOUNDING_BOX = ({e.XMin - 1}, {e.YMin - 1}, {e.XMax + 1}, {e.YMax + 1}))"));
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sets IDENTITY_INSERT for the session; SQL Server moves the identity past the given ids itself.
        /// </summary>
        public override void AutoIncrementPk(GISquirrelTableInfo tableInfo, bool insertGivenIds)
        {
            NonQuery($"SET IDENTITY_INSERT {QualifyTableName(tableInfo.DataSourceSchema!, tableInfo.DataSource!, true)} {(insertGivenIds ? "ON" : "OFF")}");
        }

        protected override string SqlType(FieldType fieldType, int length)
        {
            return fieldType switch
            {
                FieldType.SmallInteger => "smallint",
                FieldType.Integer => "int",
                FieldType.Single => "real",
                FieldType.Double => "float",
                FieldType.String when length is > 0 and <= 4000 => $"nvarchar({length})",
                FieldType.Date => "datetime2",
                FieldType.GUID or FieldType.GlobalID => "uniqueidentifier",
                FieldType.Blob => "varbinary(max)",
                FieldType.XML => "xml",
                _ => "nvarchar(max)"
            };
        }

        protected override string GeometrySqlType(GISquirrelTableInfo tableInfo)
        {
            return "geometry";
        }

        /// <summary>
        /// While OGC metadata is maintained: the table's row in the OGC Simple Features geometry_columns, which is created in the metadata table's schema when missing.
        /// Two dimensions, as z and m are stripped on import.
        /// </summary>
        protected override void RegisterGeometryColumn(GISquirrelTableInfo tableInfo)
        {
            if (!Settings.Default.MaintainOgcMetadata)
            {
                return;
            }
            string table = QualifyTableName(GlobalDefaultSchema, OgcGeometryColumnsTableName, true);
            if (!ObjectExists(ObjectTypes.Table, GlobalDefaultSchema, OgcGeometryColumnsTableName))
            {
                NonQuery($"CREATE TABLE {table} (f_table_catalog nvarchar(128) NOT NULL, f_table_schema nvarchar(128) NOT NULL, f_table_name nvarchar(128) NOT NULL, " +
                    "f_geometry_column nvarchar(128) NOT NULL, coord_dimension int NOT NULL, srid int NOT NULL, geometry_type nvarchar(30) NOT NULL)");
            }
            NonQuery($"INSERT INTO {table} VALUES (@p0, @p1, @p2, @p3, 2, @p4, @p5)", ConnectionFile.Database, tableInfo.DataSourceSchema, tableInfo.DataSource,
                tableInfo.GeometryColumn, tableInfo.Srid, OgcGeometryType(tableInfo.GeometryType).ToUpperInvariant());
        }

        protected override string GeometryFromWkbSql(GISquirrelTableInfo tableInfo, string wkb)
        {
            return $"geometry::STGeomFromWKB({wkb}, {tableInfo.Srid})";
        }

        /// <summary>
        /// A temporary table lasts for the session when it is created by a batch without parameters.
        /// </summary>
        protected override string CreateStagingTableSql(string selectList, string table)
        {
            return $"SELECT TOP (0) {selectList} INTO {StagingTable} FROM {table}";
        }

        /// <summary>
        /// By SqlBulkCopy, 10000 rows at a time; the ids are kept.
        /// </summary>
        protected override void LoadStagingTable(DbConnection connection, DbTransaction? transaction, IEnumerable<object?[]> rows)
        {
            using SqlBulkCopy bulkCopy = new((SqlConnection)connection, SqlBulkCopyOptions.KeepIdentity, (SqlTransaction?)transaction)
            {
                DestinationTableName = StagingTable,
                BulkCopyTimeout = 0
            };
            using DataTable table = new();
            foreach (object?[] row in rows)
            {
                while (table.Columns.Count < row.Length)
                {
                    table.Columns.Add(null, typeof(object));
                }
                table.Rows.Add(row);
                if (table.Rows.Count == 10000)
                {
                    bulkCopy.WriteToServer(table);
                    table.Clear();
                }
            }
            bulkCopy.WriteToServer(table);
        }

        /// <summary>
        /// SQL Server reads two-dimensional WKB only.
        /// </summary>
        protected override WkbExportFlags WkbFlags(GISquirrelTableInfo tableInfo)
        {
            return WkbExportFlags.WkbExportStripZs | WkbExportFlags.WkbExportStripMs;
        }

        #endregion Import and DDL

        #region Editing

        protected override string BaseTablesSql => @"SELECT DISTINCT SCHEMA_NAME(o.schema_id), o.name FROM sys.sql_expression_dependencies d
            JOIN sys.objects o ON o.object_id = d.referenced_id WHERE d.referencing_id = OBJECT_ID(@p0) AND o.type = 'U'";

        protected override string IdGeneratedSql => "SELECT COUNT(*) FROM sys.columns WHERE object_id = OBJECT_ID(@p0) AND name = @p1 AND (is_identity = 1 OR default_object_id <> 0)";

        /// <summary>
        /// Grows the bounding box of the geometry indexes of the table (of a view's table) to the extent of the edits where it doesn't cover them.
        /// </summary>
        public override Task RebuildSpatialIndexAfterEditing(GISquirrelTableInfo tableInfo, Envelope? extent, bool showMsg)
        {
            if (extent == null || extent.IsEmpty)
            {
                return Task.CompletedTask;
            }
            GISquirrelTableInfo baseTableInfo = BaseTableInfo(tableInfo);
            string table = QualifyTableName(baseTableInfo.DataSourceSchema!, baseTableInfo.DataSource!, true);
            try
            {
                foreach ((string index, string column, double xMin, double yMin, double xMax, double yMax) in Query(@"SELECT i.name, COL_NAME(c.object_id, c.column_id),
                        t.bounding_box_xmin, t.bounding_box_ymin, t.bounding_box_xmax, t.bounding_box_ymax FROM sys.spatial_indexes i
                    JOIN sys.spatial_index_tessellations t ON t.object_id = i.object_id AND t.index_id = i.index_id
                    JOIN sys.index_columns c ON c.object_id = i.object_id AND c.index_id = i.index_id
                    WHERE i.object_id = OBJECT_ID(@p0) AND (t.bounding_box_xmin > @p1 OR t.bounding_box_ymin > @p2 OR t.bounding_box_xmax < @p3 OR t.bounding_box_ymax < @p4)",
                    r => (r.GetString(0), r.GetString(1), r.GetDouble(2), r.GetDouble(3), r.GetDouble(4), r.GetDouble(5)), table, extent.XMin, extent.YMin, extent.XMax, extent.YMax))
                {
                    NonQuery($"CREATE SPATIAL INDEX {QuoteIdentifier(index)} ON {table} ({QuoteIdentifier(column)}) WITH (BOUNDING_BOX = (" + FormattableString.Invariant(
                        $"{Math.Min(xMin, extent.XMin)}, {Math.Min(yMin, extent.YMin)}, {Math.Max(xMax, extent.XMax)}, {Math.Max(yMax, extent.YMax)}), DROP_EXISTING = ON)"));
                }
            }
            catch (DbException ex)
            {
                if (showMsg)
                {
                    ex.ShowErrorMessage();
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// A name beginning with # makes the table temporary.
        /// </summary>
        protected override string CreateTempTableSql(string name, string selectList, string table)
        {
            return $"SELECT {selectList} INTO {name} FROM {table} WHERE 1 = 0";
        }

        protected override string UpdateFromSql(string table, string source, string id, string setList)
        {
            return $"UPDATE t SET {setList} FROM {table} AS t JOIN {source} AS u ON t.{id} = u.{id}";
        }

        #endregion Editing

        #region Plug-in datasource

        /// <summary>
        /// With Z and M (SQL Server 2012 and later).
        /// </summary>
        protected override string WkbSql(string column)
        {
            return $"{column}.AsBinaryZM()";
        }

        /// <summary>
        /// The envelope of its two corner points.
        /// </summary>
        protected override string IntersectsEnvelopeSql(string column, int srid)
        {
            return $"{column}.STIntersects(geometry::Point(@p0, @p1, {srid}).STUnion(geometry::Point(@p2, @p3, {srid})).STEnvelope()) = 1";
        }

        #endregion Plug-in datasource
    }
}
