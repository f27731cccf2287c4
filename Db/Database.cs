using System.Data;
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using ArcGIS.Core.Geometry;
using Seldanix.GISquirrel.Pro.Db.Properties;

namespace Seldanix.GISquirrel.Pro.Db
{
    /// <summary>
    /// What the database implementations share: the connection and transaction, commands, naming and the metadata table.
    /// </summary>
    internal abstract class Database(ConnectionFile connectionFile) : IDatabase
    {
        #region Private Fields

        /// <summary>
        /// The metadata table's name; it lives in the <see cref="GlobalDefaultSchema"/>.
        /// </summary>
        protected const string MetadataTableName = "gisquirrel_feature_classes";

        private static readonly string[] _metadataColumns = ["name", "data_source_catalog", "data_source_schema", "data_source", "data_source_type",
            "editing_group", "id_column", "geometry_column", "geometry_type", "srid", "has_z", "has_m", "metadata"];

        private DbConnection? _connection;
        private DbTransaction? _transaction;
        private string? _userName;

        #endregion Private Fields

        #region Properties

        protected ConnectionFile ConnectionFile { get; } = connectionFile;

        protected string MetadataTable => QualifyTableName(GlobalDefaultSchema, MetadataTableName, true);

        /// <summary>
        /// CREATE TABLE for the metadata table, with the columns of <see cref="_metadataColumns"/>.
        /// </summary>
        protected abstract string CreateMetadataTableSql { get; }

        /// <summary>
        /// A query of the connection's user name.
        /// </summary>
        protected virtual string UserNameSql => "SELECT CURRENT_USER";

        public ConnectionState ConnectionState => _connection?.State ?? ConnectionState.Closed;

        public string UserName => _userName ??= (string)Scalar(UserNameSql)!;

        public string GeometryColumnName => FormatColumnName("Shape", false);

        public string IdColumnName => FormatColumnName("OBJECTID", false);

        public abstract string UserDefaultSchema { get; }

        public abstract string GlobalDefaultSchema { get; }

        #endregion Properties

        #region Connection and transaction

        public void OpenConnection()
        {
            _connection ??= CreateConnection();
            if (_connection.State != ConnectionState.Open)
            {
                _connection.Open();
            }
        }

        public void CloseConnection()
        {
            _transaction?.Dispose();
            _transaction = null;
            _connection?.Close();
        }

        public void BeginTransaction(IsolationLevel isolationLevel, bool openConnection = true)
        {
            if (openConnection)
            {
                OpenConnection();
            }
            _transaction ??= _connection!.BeginTransaction(isolationLevel);
        }

        public void CommitTransaction()
        {
            using DbTransaction? transaction = _transaction;
            _transaction = null;
            transaction?.Commit();
        }

        public void RollbackTransaction()
        {
            using DbTransaction? transaction = _transaction;
            _transaction = null;
            transaction?.Rollback();
        }

        public bool CheckMetadataTable(bool prompt)
        {
            if (ObjectExists(ObjectTypes.Table, GlobalDefaultSchema, MetadataTableName))
            {
                return true;
            }
            if (prompt && !ConfirmCreateMetadataTable())
            {
                return false;
            }
            NonQuery(CreateMetadataTableSql);
            return true;
        }

        #endregion Connection and transaction

        #region Catalog and naming

        public abstract List<string> GetSchemas();

        public List<string> GetTables(string schema)
        {
            return Query("SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = @p0 ORDER BY TABLE_NAME", r => r.GetString(0), schema);
        }

        public abstract List<ColumnInfo> GetColumns(string schema, string table);

        /// <summary>
        /// Whether a table or view of that name exists.
        /// </summary>
        public bool ObjectExists(ObjectTypes type, string schema, string name)
        {
            return Convert.ToInt32(Scalar("SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = @p0 AND TABLE_NAME = @p1", schema, name)) > 0;
        }

        public string FormatTableName(string name, bool replaceInvalidCharacters)
        {
            return FormatIdentifier(replaceInvalidCharacters ? Regex.Replace(name, @"\W", "_") : name);
        }

        public string FormatColumnName(string name, bool replaceInvalidCharacters)
        {
            return FormatTableName(name, replaceInvalidCharacters);
        }

        public string QualifyTableName(string schema, string table, bool quote)
        {
            return quote ? $"{QuoteIdentifier(schema)}.{QuoteIdentifier(table)}" : $"{schema}.{table}";
        }

        public GeometryType TableGeometryType(string table, ref string geometryColumn, string schema)
        {
            if (GeometryColumnDetails(schema, table, geometryColumn) is not var (column, type, _))
            {
                return GeometryType.Unknown;
            }
            geometryColumn = column;
            string quoted = QuoteIdentifier(column);
            List<string> types = type.StartsWith("GEOMETRY", StringComparison.Ordinal)
                ? Query($"SELECT DISTINCT {GeometryTypeSql(quoted)} FROM {QualifyTableName(schema, table, true)} WHERE {quoted} IS NOT NULL", r => r.GetString(0))
                : [type];
            List<GeometryType> geometryTypes = types.Select(ToGeometryType).Distinct().ToList();
            return geometryTypes.Count == 1 ? geometryTypes[0] : GeometryType.Unknown;
        }

        public int? TableSrid(string table, ref string geometryColumn, string schema)
        {
            if (GeometryColumnDetails(schema, table, geometryColumn) is not var (column, _, srid))
            {
                return null;
            }
            geometryColumn = column;
            return srid != 0 ? srid
                : Convert.ToInt32(Scalar($"SELECT COALESCE(MAX({SridSql(QuoteIdentifier(column))}), 0) FROM {QualifyTableName(schema, table, true)}"));
        }

        public bool IsUpdatable(string schema, string table, out string message)
        {
            string name = QualifyTableName(schema, table, true);
            message = UpdatableState(schema, table) switch
            {
                null => $"{name} doesn't exist.",
                { Updatable: false } => $"{name} isn't updatable.",
                { Privileged: false } => $"You may not insert, update and delete rows of {name}.",
                _ => string.Empty
            };
            return message.Length == 0;
        }

        #endregion Catalog and naming

        #region Feature classes

        public GISquirrelTableInfo? DatasetDetails(string featureClassName)
        {
            return SelectFeatureClasses("WHERE name = @p0", featureClassName).FirstOrDefault();
        }

        public Task<IEnumerable<GISquirrelTableInfo>> GetFeatureClasses()
        {
            return Task.FromResult<IEnumerable<GISquirrelTableInfo>>(SelectFeatureClasses("ORDER BY name"));
        }

        public int CountFeatureClass(GISquirrelTableInfo tableInfo)
        {
            return Convert.ToInt32(Scalar($"SELECT COUNT(*) FROM {MetadataTable} WHERE name = @p0", tableInfo.Name));
        }

        public bool InsertFeatureClass(GISquirrelTableInfo tableInfo)
        {
            return NonQuery($"INSERT INTO {MetadataTable} ({string.Join(", ", _metadataColumns)}) VALUES ({string.Join(", ", _metadataColumns.Select((c, i) => $"@p{i}"))})",
                Values(tableInfo)) == 1;
        }

        public bool UpdateFeatureClass(GISquirrelTableInfo tableInfo, string originalName)
        {
            return NonQuery($"UPDATE {MetadataTable} SET {string.Join(", ", _metadataColumns.Select((c, i) => $"{c} = @p{i}"))} WHERE name = @p{_metadataColumns.Length}",
                [.. Values(tableInfo), originalName]) > 0;
        }

        public bool DeleteFeatureClass(GISquirrelTableInfo tableInfo)
        {
            return NonQuery($"DELETE FROM {MetadataTable} WHERE name = @p0", tableInfo.Name) > 0;
        }

        /// <summary>
        /// Unknown if the table or view is missing; otherwise FeatureClass for a table GISquirrel created, else Table.
        /// </summary>
        public DataSourceType GetDataSourceType(GISquirrelTableInfo tableInfo)
        {
            if (!ObjectExists(ObjectTypes.Table, tableInfo.DataSourceSchema!, tableInfo.DataSource!))
            {
                return DataSourceType.Unknown;
            }
            return tableInfo.DataSourceType == DataSourceType.FeatureClass ? DataSourceType.FeatureClass : DataSourceType.Table;
        }

        #endregion Feature classes

        #region Report

        public IDictionary<GeometryType, int> FeatureCountByGeometryType(GISquirrelTableInfo tableInfo)
        {
            string type = GeometryTypeSql(QuoteIdentifier(tableInfo.GeometryColumn!));
            return Query($"SELECT {type}, COUNT(*) FROM {DataSource(tableInfo)} GROUP BY {type}",
                    r => (Type: ToGeometryType(r[0] as string), Count: Convert.ToInt32(r[1])))
                .GroupBy(tc => tc.Type).ToDictionary(g => g.Key, g => g.Sum(tc => tc.Count));
        }

        public IDictionary<int, int> FeatureCountBySrid(GISquirrelTableInfo tableInfo)
        {
            string column = QuoteIdentifier(tableInfo.GeometryColumn!);
            string srid = SridSql(column);
            return Query($"SELECT {srid}, COUNT(*) FROM {DataSource(tableInfo)} WHERE {column} IS NOT NULL GROUP BY {srid}",
                r => (Srid: r.GetInt32(0), Count: Convert.ToInt32(r[1]))).ToDictionary(sc => sc.Srid, sc => sc.Count);
        }

        public Envelope? Extent(GISquirrelTableInfo tableInfo)
        {
            return Query(ExtentSql(QuoteIdentifier(tableInfo.GeometryColumn!), DataSource(tableInfo)),
                r => r.IsDBNull(0) ? null : EnvelopeBuilderEx.CreateEnvelope(r.GetDouble(0), r.GetDouble(1), r.GetDouble(2), r.GetDouble(3),
                    tableInfo.Srid > 0 ? SpatialReferenceBuilder.CreateSpatialReference(tableInfo.Srid) : null)).Single();
        }

        #endregion Report

        #region Protected Methods

        protected abstract DbConnection CreateConnection();

        protected abstract string QuoteIdentifier(string name);

        /// <summary>
        /// A geometry column's name, declared type (GEOMETRY… if any type) and declared SRID (0 if any), or null if there is no such column;
        /// an empty <paramref name="geometryColumn"/> asks for the table's first one.
        /// </summary>
        protected abstract (string Column, string Type, int Srid)? GeometryColumnDetails(string schema, string table, string geometryColumn);

        /// <summary>
        /// Whether a table or view is updatable, and whether the user may insert, update and delete its rows; null if it doesn't exist.
        /// </summary>
        protected abstract (bool Updatable, bool Privileged)? UpdatableState(string schema, string table);

        /// <summary>
        /// The SQL expression of a geometry's type name (Point, MultiPolygon…) for a quoted column.
        /// </summary>
        protected abstract string GeometryTypeSql(string column);

        /// <summary>
        /// The SQL expression of a geometry's SRID for a quoted column.
        /// </summary>
        protected abstract string SridSql(string column);

        /// <summary>
        /// A query of one row: the minimum x and y and the maximum x and y of a quoted geometry column, nulls if it has no geometry.
        /// </summary>
        protected abstract string ExtentSql(string column, string dataSource);

        /// <summary>
        /// Puts a new identifier in the database's case.
        /// </summary>
        protected virtual string FormatIdentifier(string name)
        {
            return name;
        }

        /// <summary>
        /// Runs a command with the parameters @p0, @p1… in the current transaction; opens the connection for the call if it is closed.
        /// </summary>
        protected T Execute<T>(string sql, Func<DbCommand, T> run, object?[] values)
        {
            bool close = ConnectionState != ConnectionState.Open;
            OpenConnection();
            try
            {
                using DbCommand command = _connection!.CreateCommand();
                command.CommandText = sql;
                command.Transaction = _transaction;
                command.CommandTimeout = Settings.Default.CommandTimeout;
                for (int i = 0; i < values.Length; i++)
                {
                    DbParameter parameter = command.CreateParameter();
                    parameter.ParameterName = $"@p{i}";
                    parameter.Value = values[i] ?? DBNull.Value;
                    command.Parameters.Add(parameter);
                }
                return run(command);
            }
            finally
            {
                if (close)
                {
                    CloseConnection();
                }
            }
        }

        protected List<T> Query<T>(string sql, Func<DbDataReader, T> read, params object?[] values)
        {
            return Execute(sql, command =>
            {
                using DbDataReader reader = command.ExecuteReader();
                List<T> rows = [];
                while (reader.Read())
                {
                    rows.Add(read(reader));
                }
                return rows;
            }, values);
        }

        protected object? Scalar(string sql, params object?[] values)
        {
            return Execute(sql, command => command.ExecuteScalar(), values);
        }

        protected int NonQuery(string sql, params object?[] values)
        {
            return Execute(sql, command => command.ExecuteNonQuery(), values);
        }

        #endregion Protected Methods

        #region Private Methods

        /// <summary>
        /// Asks before creating the metadata table (kept apart: it names WPF types).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ConfirmCreateMetadataTable()
        {
            return $"The database {ConnectionFile.Database} has no GISquirrel metadata table. Create it?".ShowMessageBox(null,
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes;
        }

        private List<GISquirrelTableInfo> SelectFeatureClasses(string clause, params object?[] values)
        {
            return Query($"SELECT {string.Join(", ", _metadataColumns)} FROM {MetadataTable} {clause}", r => new GISquirrelTableInfo
            {
                Name = r.GetString(0),
                DataSourceCatalog = r[1] as string,
                DataSourceSchema = r[2] as string,
                DataSource = r[3] as string,
                DataSourceType = Enum.TryParse(r[4] as string, out DataSourceType dataSourceType) ? dataSourceType : DataSourceType.Unknown,
                EditingGroup = r[5] as string,
                IdColumn = r[6] as string,
                GeometryColumn = r[7] as string,
                GeometryType = Enum.TryParse(r[8] as string, out GeometryType geometryType) ? geometryType : GeometryType.Unknown,
                Srid = r.GetInt32(9),
                HasZ = r.GetBoolean(10),
                HasM = r.GetBoolean(11),
                Metadata = r[12] as string
            }, values);
        }

        private string DataSource(GISquirrelTableInfo tableInfo)
        {
            return QualifyTableName(tableInfo.DataSourceSchema!, tableInfo.DataSource!, true);
        }

        /// <summary>
        /// The ArcGIS geometry type of a PostGIS or SQL Server type name (POINT, ST_MultiPolygon, LINESTRINGM, CircularString…).
        /// </summary>
        private static GeometryType ToGeometryType(string? type)
        {
            return type?.ToUpperInvariant().Replace("ST_", string.Empty).TrimEnd('M') switch
            {
                "POINT" => GeometryType.Point,
                "MULTIPOINT" => GeometryType.Multipoint,
                "LINESTRING" or "MULTILINESTRING" or "CIRCULARSTRING" or "COMPOUNDCURVE" or "MULTICURVE" => GeometryType.Polyline,
                "POLYGON" or "MULTIPOLYGON" or "CURVEPOLYGON" or "MULTISURFACE" => GeometryType.Polygon,
                _ => GeometryType.Unknown
            };
        }

        private static object?[] Values(GISquirrelTableInfo tableInfo)
        {
            return [tableInfo.Name, tableInfo.DataSourceCatalog, tableInfo.DataSourceSchema, tableInfo.DataSource, tableInfo.DataSourceType.ToString(),
                tableInfo.EditingGroup, tableInfo.IdColumn, tableInfo.GeometryColumn, tableInfo.GeometryType.ToString(), tableInfo.Srid, tableInfo.HasZ,
                tableInfo.HasM, tableInfo.Metadata];
        }

        #endregion Private Methods

        #region Views

        /// <summary>
        /// Compiles the query without running it.
        /// </summary>
        public bool VerifyQuery(string query, out string message)
        {
            try
            {
                Execute(query, command =>
                {
                    using DbDataReader reader = command.ExecuteReader(CommandBehavior.SchemaOnly);
                    return reader.FieldCount;
                }, []);
                message = string.Empty;
                return true;
            }
            catch (DbException ex)
            {
                message = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Drops the view of that name, if there is one, and creates it, in one transaction.
        /// </summary>
        public void CreateView(string schema, string name, string query)
        {
            bool close = ConnectionState != ConnectionState.Open;
            BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                if (ObjectExists(ObjectTypes.Table, schema, name))
                {
                    NonQuery($"DROP VIEW {QualifyTableName(schema, name, true)}");
                }
                NonQuery($"CREATE VIEW {QualifyTableName(schema, name, true)} AS {query}");
                CommitTransaction();
            }
            catch
            {
                RollbackTransaction();
                throw;
            }
            finally
            {
                if (close)
                {
                    CloseConnection();
                }
            }
        }

        #endregion Views
    }
}
