using System.Data.Common;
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

        protected override string CreateMetadataTableSql => $"CREATE TABLE IF NOT EXISTS {MetadataTable} (name varchar(128) NOT NULL, " +
            "data_source_catalog varchar(128), data_source_schema varchar(128), data_source varchar(128), data_source_type varchar(32), " +
            "editing_group varchar(128), id_column varchar(128), geometry_column varchar(128), geometry_type varchar(32), " +
            "srid integer NOT NULL, has_z boolean NOT NULL, has_m boolean NOT NULL, metadata text)";

        public override string UserDefaultSchema => (string)Scalar("SELECT current_schema()")!;

        public override string GlobalDefaultSchema => "public";

        #endregion Properties

        #region Catalog

        public override List<string> GetSchemas()
        {
            return Query(@"SELECT nspname FROM pg_namespace WHERE nspname NOT LIKE 'pg\_%' AND nspname <> 'information_schema'
                AND has_schema_privilege(oid, 'USAGE') ORDER BY nspname", r => r.GetString(0));
        }

        /// <summary>
        /// Geometry columns are marked Geometry; integer columns are marked Identity when unique or an identity (any integer column of a view).
        /// </summary>
        public override List<ColumnInfo> GetColumns(string schema, string table)
        {
            return Query(@"SELECT a.attname, CASE WHEN t.typname = 'geometry' THEN 2
                    WHEN t.typname IN ('int2', 'int4', 'int8') AND (c.relkind NOT IN ('r', 'p') OR a.attidentity IN ('a', 'd') OR EXISTS
                        (SELECT 1 FROM pg_index i WHERE i.indrelid = c.oid AND i.indisunique AND i.indnkeyatts = 1 AND i.indkey[0] = a.attnum)) THEN 1
                    ELSE 0 END
                FROM pg_attribute a JOIN pg_class c ON c.oid = a.attrelid JOIN pg_namespace n ON n.oid = c.relnamespace JOIN pg_type t ON t.oid = a.atttypid
                WHERE n.nspname = @p0 AND c.relname = @p1 AND a.attnum > 0 AND NOT a.attisdropped ORDER BY a.attnum",
                r => new ColumnInfo(r.GetString(0), (SpecialColumn)r.GetInt32(1)), schema, table);
        }

        #endregion Catalog

        #region Protected Methods

        protected override DbConnection CreateConnection()
        {
            return new NpgsqlConnection(ConnectionFile.ConnectionString);
        }

        protected override string QuoteIdentifier(string name)
        {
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
            bool any = string.IsNullOrEmpty(geometryColumn);
            return Query("SELECT f_geometry_column, type, srid FROM geometry_columns WHERE f_table_schema = @p0 AND f_table_name = @p1" +
                (any ? string.Empty : " AND f_geometry_column = @p2") + " ORDER BY f_geometry_column LIMIT 1",
                r => ((string, string, int)?)(r.GetString(0), r.GetString(1), r.GetInt32(2)), any ? [schema, table] : [schema, table, geometryColumn]).FirstOrDefault();
        }

        protected override (bool Updatable, bool Privileged)? UpdatableState(string schema, string table)
        {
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
            return $"SELECT ST_XMin(e), ST_YMin(e), ST_XMax(e), ST_YMax(e) FROM (SELECT ST_Extent({column}) AS e FROM {dataSource}) x";
        }

        #endregion Protected Methods
    }
}
