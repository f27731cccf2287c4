using System.Data.Common;
using Microsoft.Data.SqlClient;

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
        /// Geometry columns are marked Geometry; integer columns are marked Identity when unique or an identity (any integer column of a view).
        /// </summary>
        public override List<ColumnInfo> GetColumns(string schema, string table)
        {
            return Query(@"SELECT c.name, CASE WHEN TYPE_NAME(c.user_type_id) = 'geometry' THEN 2
                    WHEN TYPE_NAME(c.user_type_id) IN ('smallint', 'int', 'bigint') AND (OBJECTPROPERTY(c.object_id, 'IsView') = 1 OR c.is_identity = 1 OR EXISTS
                        (SELECT 1 FROM sys.indexes i JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id
                        WHERE i.object_id = c.object_id AND i.is_unique = 1 AND ic.key_ordinal > 0
                        GROUP BY i.index_id HAVING COUNT(*) = 1 AND MAX(ic.column_id) = c.column_id)) THEN 1
                    ELSE 0 END
                FROM sys.columns c WHERE c.object_id = OBJECT_ID(@p0) ORDER BY c.column_id",
                r => new ColumnInfo(r.GetString(0), (SpecialColumn)r.GetInt32(1)), QualifyTableName(schema, table, true));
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
    }
}
