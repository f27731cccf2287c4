/*
 * Supplies the PostgreSQL/PostGIS form of each database operation: catalog queries against
 * pg_catalog and PostGIS's geometry_columns, identifier quoting and case folding, PostGIS SQL
 * fragments for geometry type, SRID, extent, WKB and envelope filters, DDL for imports, and SQL
 * for editing through views. Methods either return SQL text or run it through the inherited Query,
 * Scalar and NonQuery helpers, whose trailing arguments bind in order to @p0, @p1 and so on. An
 * import creates a session temp staging table with no rows and then fills it by binary COPY, which
 * needs the NpgsqlConnection that CreateConnection makes. Settings.Default is read on each call,
 * so option changes affect the next query.
 */
using System.Data.Common;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using Npgsql;
using Seldanix.GISquirrel.Pro.Db.Properties;

namespace Seldanix.GISquirrel.Pro.Db
{
    /// <summary>
    /// A PostgreSQL/PostGIS database.
    /// </summary>
    internal class PgsqlDatabase(ConnectionFile connectionFile) : Database(connectionFile)
    {
        #region Properties

        /// <summary>
        /// IF NOT EXISTS lets this run on every connection without failing once the table is there;
        /// only name, srid, has_z and has_m are required.
        /// </summary>
        protected override string CreateMetadataTableSql => $"CREATE TABLE IF NOT EXISTS {MetadataTable} (name varchar(128) NOT NULL, " +
            "data_source_catalog varchar(128), data_source_schema varchar(128), data_source varchar(128), data_source_type varchar(32), " +
            "editing_group varchar(128), id_column varchar(128), geometry_column varchar(128), geometry_type varchar(32), " +
            "srid integer NOT NULL, has_z boolean NOT NULL, has_m boolean NOT NULL, metadata text)";

        /// <summary>
        /// Runs a query on each read; the result follows the session's search_path.
        /// </summary>
        public override string UserDefaultSchema => (string)Scalar("SELECT current_schema()")!;

        public override string GlobalDefaultSchema => "public";

        #endregion Properties

        #region Catalog

        public override List<string> GetSchemas()
        {
            // The backslash escapes the LIKE wildcard underscore, so only names starting with the
            // literal pg_ are dropped; schemas the user lacks USAGE on are left out too.
            return Query(@"SELECT nspname FROM pg_namespace WHERE nspname NOT LIKE 'pg\_%' AND nspname <> 'information_schema'
                AND has_schema_privilege(oid, 'USAGE') ORDER BY nspname", r => r.GetString(0));
        }

        /// <summary>
        /// Geometry columns are marked Geometry; integer columns are marked Identity when unique or an identity
        /// (any integer column of a view while computed view keys are allowed).
        /// </summary>
        public override List<ColumnInfo> GetColumns(string schema, string table)
        {
            // Codes 2, 1 and 0 are cast straight to SpecialColumn as Geometry, Identity and none.
            // @p2 is AllowComputedViewKeys: when true, every int2, int4 or int8 column of a
            // relation that isn't an ordinary or partitioned table counts as Identity. Otherwise
            // an integer column needs to be an identity column ('a' always, 'd' by default) or the
            // only key column of a unique index, such as a single-column primary key. attnum > 0
            // and attisdropped skip system and dropped columns.
            return Query(@"SELECT a.attname, CASE WHEN t.typname = 'geometry' THEN 2
                    WHEN t.typname IN ('int2', 'int4', 'int8') AND ((@p2 AND c.relkind NOT IN ('r', 'p')) OR a.attidentity IN ('a', 'd') OR EXISTS
                        (SELECT 1 FROM pg_index i WHERE i.indrelid = c.oid AND i.indisunique AND i.indnkeyatts = 1 AND i.indkey[0] = a.attnum)) THEN 1
                    ELSE 0 END
                FROM pg_attribute a JOIN pg_class c ON c.oid = a.attrelid JOIN pg_namespace n ON n.oid = c.relnamespace JOIN pg_type t ON t.oid = a.atttypid
                WHERE n.nspname = @p0 AND c.relname = @p1 AND a.attnum > 0 AND NOT a.attisdropped ORDER BY a.attnum",
                r => new ColumnInfo(r.GetString(0), (SpecialColumn)r.GetInt32(1)), schema, table, Settings.Default.AllowComputedViewKeys);
        }

        #endregion Catalog

        #region Protected Methods

        protected override DbConnection CreateConnection()
        {
            return new NpgsqlConnection(ConnectionFile.ConnectionString);
        }

        protected override string QuoteIdentifier(string name)
        {
            // Embedded quotes are doubled, so my"tbl becomes "my""tbl".
            return $"\"{name.Replace("\"", "\"\"")}\"";
        }

        /// <summary>
        /// Lower case, as PostgreSQL folds unquoted identifiers, unless the user preserves the case.
        /// </summary>
        protected override string FormatIdentifier(string name)
        {
            return Settings.Default.PreserveIdentifierCase ? name : name.ToLowerInvariant();
        }

        /// <summary>
        /// From PostGIS's geometry_columns.
        /// </summary>
        protected override (string Column, string Type, int Srid)? GeometryColumnDetails(string schema, string table, string geometryColumn)
        {
            // A null or empty column name matches any geometry column, and then the one that sorts
            // first by name is taken.
            bool any = string.IsNullOrEmpty(geometryColumn);
            // The parameter array grows to three only when @p2 is in the SQL; the cast to a
            // nullable tuple makes FirstOrDefault return null when geometry_columns has no row.
            return Query("SELECT f_geometry_column, type, srid FROM geometry_columns WHERE f_table_schema = @p0 AND f_table_name = @p1" +
                (any ? string.Empty : " AND f_geometry_column = @p2") + " ORDER BY f_geometry_column LIMIT 1",
                r => ((string, string, int)?)(r.GetString(0), r.GetString(1), r.GetInt32(2)), any ? [schema, table] : [schema, table, geometryColumn]).FirstOrDefault();
        }

        protected override (bool Updatable, bool Privileged)? UpdatableState(string schema, string table)
        {
            // The first value is true only when every bit of 28 is set in the mask that
            // pg_relation_is_updatable returns, counting trigger-based updatability; the second
            // needs all three of INSERT, UPDATE and DELETE. A missing table gives no row and so
            // null.
            return Query(@"SELECT pg_relation_is_updatable(c.oid, true) & 28 = 28,
                    has_table_privilege(c.oid, 'INSERT') AND has_table_privilege(c.oid, 'UPDATE') AND has_table_privilege(c.oid, 'DELETE')
                FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace WHERE n.nspname = @p0 AND c.relname = @p1",
                r => ((bool, bool)?)(r.GetBoolean(0), r.GetBoolean(1)), schema, table).FirstOrDefault();
        }

        protected override string GeometryTypeSql(string column)
        {
            return $"ST_GeometryType({column})";
        }

        protected override string SridSql(string column)
        {
            return $"ST_SRID({column})";
        }

        protected override string ExtentSql(string column, string dataSource)
        {
            // ST_Extent aggregates every row; with no rows or only null geometries it yields NULL,
            // so all four coordinates come back NULL.
            return $"SELECT ST_XMin(e), ST_YMin(e), ST_XMax(e), ST_YMax(e) FROM (SELECT ST_Extent({column}) AS e FROM {dataSource}) x";
        }

        #endregion Protected Methods

        #region Import and DDL

        protected override string StagingTable => "gisquirrel_import";

        /// <summary>
        /// BY DEFAULT, unlike ALWAYS, lets inserts supply explicit ids.
        /// </summary>
        protected override string IdColumnSqlType => "integer GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY";

        public override Task CreateSpatialIndex(GISquirrelTableInfo tableInfo)
        {
            // No index name is given, so PostgreSQL generates one; the work is done synchronously
            // before the completed task is returned.
            NonQuery($"CREATE INDEX ON {QualifyTableName(tableInfo.DataSourceSchema!, tableInfo.DataSource!, true)} USING GIST ({QuoteIdentifier(tableInfo.GeometryColumn!)})");
            return Task.CompletedTask;
        }

        /// <summary>
        /// An identity column takes given ids anyway; afterwards its sequence is set past the highest id.
        /// </summary>
        public override void AutoIncrementPk(GISquirrelTableInfo tableInfo, bool insertGivenIds)
        {
            // The sequence is moved only when insertGivenIds is false.
            if (!insertGivenIds)
            {
                string table = QualifyTableName(tableInfo.DataSourceSchema!, tableInfo.DataSource!, true);
                // The aggregate returns one row even for an empty table. pg_get_serial_sequence
                // takes the quoted qualified table name and the bare column name. With is_called
                // false the next value is exactly MAX+1: a highest id of 41 gives 42, and an empty
                // table gives 1.
                Scalar($"SELECT setval(pg_get_serial_sequence(@p0, @p1), COALESCE(MAX({QuoteIdentifier(tableInfo.IdColumn!)}), 0) + 1, false) FROM {table}",
                    table, tableInfo.IdColumn);
            }
        }

        protected override string SqlType(FieldType fieldType, int length)
        {
            // A string of length zero or less, like any type not listed, becomes unbounded text.
            return fieldType switch
            {
                FieldType.SmallInteger => "smallint",
                FieldType.Integer => "integer",
                FieldType.Single => "real",
                FieldType.Double => "double precision",
                FieldType.String when length > 0 => $"varchar({length})",
                FieldType.Date => "timestamp",
                FieldType.GUID or FieldType.GlobalID => "uuid",
                FieldType.Blob => "bytea",
                FieldType.XML => "xml",
                _ => "text"
            };
        }

        /// <summary>
        /// Lines and polygons are multi-part, as ArcGIS's are.
        /// </summary>
        protected override string GeometrySqlType(GISquirrelTableInfo tableInfo)
        {
            // The suffixes follow the type name, so a feature class with both Z and M in SRID 4326
            // gets geometry(<type>ZM, 4326).
            return $"geometry({OgcGeometryType(tableInfo.GeometryType)}{(tableInfo.HasZ ? "Z" : "")}{(tableInfo.HasM ? "M" : "")}, {tableInfo.Srid})";
        }

        protected override string GeometryFromWkbSql(GISquirrelTableInfo tableInfo, string wkb)
        {
            string geometry = $"ST_GeomFromWKB({wkb}, {tableInfo.Srid})";
            // ST_Multi lets single-part lines and polygons fit the multi-part columns that
            // GeometrySqlType declares; other types pass through.
            return tableInfo.GeometryType is GeometryType.Polyline or GeometryType.Polygon ? $"ST_Multi({geometry})" : geometry;
        }

        protected override string CreateStagingTableSql(string selectList, string table)
        {
            // WITH NO DATA copies only the column list and types, and the table lives only for
            // this session.
            return $"CREATE TEMP TABLE {StagingTable} AS SELECT {selectList} FROM {table} WITH NO DATA";
        }

        /// <summary>
        /// By binary COPY.
        /// </summary>
        protected override void LoadStagingTable(DbConnection connection, DbTransaction? transaction, IEnumerable<object?[]> rows)
        {
            using NpgsqlBinaryImporter importer = ((NpgsqlConnection)connection).BeginBinaryImport($"COPY {StagingTable} FROM STDIN (FORMAT BINARY)");
            // Binary COPY without a column list takes values in the staging table's column order,
            // so each row array has to follow the select list.
            foreach (object?[] row in rows)
            {
                importer.WriteRow(row);
            }
            // Complete commits the COPY; if the importer is disposed without it, for example after
            // an exception in WriteRow, the import is cancelled.
            importer.Complete();
        }

        #endregion Import and DDL

        #region Editing

        /// <summary>
        /// Finds the tables a view reads: a view's rewrite rule depends on each referenced
        /// relation, per column, hence DISTINCT. The view itself is excluded, and to_regclass
        /// yields NULL and so no rows for an unknown name.
        /// </summary>
        protected override string BaseTablesSql => @"SELECT DISTINCT n.nspname, c.relname FROM pg_rewrite r
            JOIN pg_depend d ON d.classid = 'pg_rewrite'::regclass AND d.objid = r.oid JOIN pg_class c ON c.oid = d.refobjid JOIN pg_namespace n ON n.oid = c.relnamespace
            WHERE r.ev_class = to_regclass(@p0) AND c.oid <> r.ev_class AND c.relkind IN ('r', 'p')";

        /// <summary>
        /// A non-zero count means the column has a default, such as a serial's nextval, or is an
        /// identity column (attidentity is empty otherwise).
        /// </summary>
        protected override string IdGeneratedSql => "SELECT COUNT(*) FROM pg_attribute WHERE attrelid = to_regclass(@p0) AND attname = @p1 AND (atthasdef OR attidentity <> '')";

        protected override string CreateTempTableSql(string name, string selectList, string table)
        {
            // ON COMMIT DROP removes the table when the transaction ends, so filling and using it
            // have to happen inside one transaction.
            return $"CREATE TEMP TABLE {name} ON COMMIT DROP AS SELECT {selectList} FROM {table} WITH NO DATA";
        }

        protected override string UpdateFromSql(string table, string source, string id, string setList)
        {
            // Target rows with no matching id in the source are left unchanged.
            return $"UPDATE {table} AS t SET {setList} FROM {source} AS u WHERE t.{id} = u.{id}";
        }

        /// <summary>
        /// Multi-part or single-part as the column's declared type asks (ArcGIS writes lines and polygons as multi-part WKB).
        /// </summary>
        protected override string EditGeometrySql(GISquirrelTableInfo tableInfo, string parameter)
        {
            // The column's declared type is looked up in geometry_columns on every call.
            string geometry = $"ST_GeomFromWKB({parameter}, {tableInfo.Srid})";
            // A MULTI column always gets ST_Multi. A LINESTRING or POLYGON column unwraps a
            // one-part multi geometry to its single part, so a MultiLineString of one line becomes
            // a LineString, and leaves other input as it is. Any other type, or no
            // geometry_columns row, keeps the geometry unchanged.
            return GeometryColumnDetails(tableInfo.DataSourceSchema!, tableInfo.DataSource!, tableInfo.GeometryColumn!)?.Type switch
            {
                string type when type.StartsWith("MULTI", StringComparison.Ordinal) => $"ST_Multi({geometry})",
                string type when type.StartsWith("LINESTRING", StringComparison.Ordinal) || type.StartsWith("POLYGON", StringComparison.Ordinal)
                    => $"CASE ST_NumGeometries({geometry}) WHEN 1 THEN ST_GeometryN({geometry}, 1) ELSE {geometry} END",
                _ => geometry
            };
        }

        #endregion Editing

        #region Plug-in datasource

        protected override string WkbSql(string column)
        {
            return $"ST_AsBinary({column})";
        }

        protected override string IntersectsEnvelopeSql(string column, int srid)
        {
            // @p0 to @p3 bind in ST_MakeEnvelope's order: xmin, ymin, xmax, ymax; the SRID is
            // written into the SQL text.
            return $"ST_Intersects({column}, ST_MakeEnvelope(@p0, @p1, @p2, @p3, {srid}))";
        }

        #endregion Plug-in datasource
    }
}
