using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.DDL;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework.Threading.Tasks;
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

        /// <summary>
        /// Queried once per instance and cached.
        /// </summary>
        public string UserName => _userName ??= (string)Scalar(UserNameSql)!;

        public string GeometryColumnName => FormatColumnName("Shape", false);

        public string IdColumnName => FormatColumnName("OBJECTID", false);

        public abstract string UserDefaultSchema { get; }

        public abstract string GlobalDefaultSchema { get; }

        #endregion Properties

        #region Connection and transaction

        public void OpenConnection()
        {
            // One connection per instance, reused and reopened after CloseConnection.
            _connection ??= CreateConnection();
            if (_connection.State != ConnectionState.Open)
            {
                _connection.Open();
            }
        }

        public void CloseConnection()
        {
            // A pending transaction is disposed without a commit.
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
            // An existing transaction is kept, so a nested call joins it and its isolation level
            // is ignored. With openConnection false, the connection must already be open.
            _transaction ??= _connection!.BeginTransaction(isolationLevel);
        }

        public void CommitTransaction()
        {
            using DbTransaction? transaction = _transaction;
            // Cleared before Commit, so a failing commit leaves no transaction behind; the using
            // disposes it either way.
            _transaction = null;
            transaction?.Commit();
        }

        public void RollbackTransaction()
        {
            using DbTransaction? transaction = _transaction;
            // Cleared before Rollback, as in CommitTransaction.
            _transaction = null;
            transaction?.Rollback();
        }

        public bool CheckMetadataTable(bool prompt)
        {
            if (ObjectExists(ObjectTypes.Table, GlobalDefaultSchema, MetadataTableName))
            {
                return true;
            }
            // With prompt false the table is created without asking.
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
            // The type is not used. INFORMATION_SCHEMA.TABLES lists views as well as tables, and
            // the name match follows the database's collation.
            return Convert.ToInt32(Scalar("SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = @p0 AND TABLE_NAME = @p1", schema, name)) > 0;
        }

        public string FormatTableName(string name, bool replaceInvalidCharacters)
        {
            // \W matches every character that is not a letter, digit or underscore, e.g. "Land
            // use-2" becomes "Land_use_2".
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
            // A null result means there is no such column. The column found is passed back, which
            // names the first one when an empty name was given.
            if (GeometryColumnDetails(schema, table, geometryColumn) is not var (column, type, _))
            {
                return GeometryType.Unknown;
            }
            geometryColumn = column;
            string quoted = QuoteIdentifier(column);
            // Only a generic GEOMETRY column needs the row types. Several names map to one type:
            // LineString and MultiLineString rows give Polyline, while Point and Polygon rows give
            // Unknown.
            List<string> types = type.StartsWith("GEOMETRY", StringComparison.Ordinal)
                ? Query($"SELECT DISTINCT {GeometryTypeSql(quoted)} FROM {QualifyTableName(schema, table, true)} WHERE {quoted} IS NOT NULL", r => r.GetString(0))
                : [type];
            List<GeometryType> geometryTypes = types.Select(ToGeometryType).Distinct().ToList();
            // An empty table gives no types, so Unknown.
            return geometryTypes.Count == 1 ? geometryTypes[0] : GeometryType.Unknown;
        }

        public int? TableSrid(string table, ref string geometryColumn, string schema)
        {
            if (GeometryColumnDetails(schema, table, geometryColumn) is not var (column, _, srid))
            {
                return null;
            }
            geometryColumn = column;
            // A declared SRID of 0 accepts any, so the largest SRID in the rows is used, or 0 if
            // there are none.
            return srid != 0 ? srid
                : Convert.ToInt32(Scalar($"SELECT COALESCE(MAX({SridSql(QuoteIdentifier(column))}), 0) FROM {QualifyTableName(schema, table, true)}"));
        }

        public bool IsUpdatable(string schema, string table, out string message)
        {
            string name = QualifyTableName(schema, table, true);
            // Checked in order: missing, then not updatable, then no privileges. An empty message
            // means editable.
            message = UpdatableState(schema, table) switch
            {
                null => string.Format(Resources.ErrorTableNotFound, name),
                { Updatable: false } => string.Format(Resources.ErrorTableNotUpdatable, name),
                { Privileged: false } => string.Format(Resources.ErrorTableNotEditable, name),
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
            // True only when exactly one row was inserted.
            return NonQuery($"INSERT INTO {MetadataTable} ({string.Join(", ", _metadataColumns)}) VALUES ({string.Join(", ", _metadataColumns.Select((c, i) => $"@p{i}"))})",
                Values(tableInfo)) == 1;
        }

        public bool UpdateFeatureClass(GISquirrelTableInfo tableInfo, string originalName)
        {
            // The old name is the last parameter, @p13 for 13 columns, so a rename sets the new
            // name while matching the row by the old one.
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
            // Grouped again because several SQL type names map to one type, e.g. ST_LineString 5
            // and ST_MultiLineString 3 give Polyline 8. Null geometries count under Unknown.
            return Query($"SELECT {type}, COUNT(*) FROM {DataSource(tableInfo)} GROUP BY {type}",
                    r => (Type: ToGeometryType(r[0] as string), Count: Convert.ToInt32(r[1])))
                .GroupBy(tc => tc.Type).ToDictionary(g => g.Key, g => g.Sum(tc => tc.Count));
        }

        public IDictionary<int, int> FeatureCountBySrid(GISquirrelTableInfo tableInfo)
        {
            string column = QuoteIdentifier(tableInfo.GeometryColumn!);
            string srid = SridSql(column);
            // Null geometries are excluded: their SRID would be NULL and GetInt32 would throw.
            return Query($"SELECT {srid}, COUNT(*) FROM {DataSource(tableInfo)} WHERE {column} IS NOT NULL GROUP BY {srid}",
                r => (Srid: r.GetInt32(0), Count: Convert.ToInt32(r[1]))).ToDictionary(sc => sc.Srid, sc => sc.Count);
        }

        public Envelope Extent(GISquirrelTableInfo tableInfo)
        {
            // An SRID of 0 or below gives no spatial reference. ExtentSql must return exactly one
            // row for Single, and a NULL minimum x gives an empty envelope.
            SpatialReference? spatialReference = tableInfo.Srid > 0 ? SpatialReferenceBuilder.CreateSpatialReference(tableInfo.Srid) : null;
            return Query(ExtentSql(QuoteIdentifier(tableInfo.GeometryColumn!), DataSource(tableInfo)),
                r => r.IsDBNull(0) ? new EnvelopeBuilderEx(spatialReference).ToGeometry()
                    : EnvelopeBuilderEx.CreateEnvelope(r.GetDouble(0), r.GetDouble(1), r.GetDouble(2), r.GetDouble(3), spatialReference)).Single();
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
            // The connection is closed only if this call opened it, so calls inside an open
            // connection or transaction leave it as it is.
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
                    // Providers send SQL NULL for DBNull.Value, not for a null Value.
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

        /// <summary>
        /// Every row is read into the list before Execute may close the connection.
        /// </summary>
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
            // Any answer but Yes declines.
            return string.Format(Resources.PromptCreateMetadataTable, ConnectionFile.Database).ShowMessageBox(null,
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes;
        }

        private List<GISquirrelTableInfo> SelectFeatureClasses(string clause, params object?[] values)
        {
            // GetString and GetInt32 at 0 and 9, and GetBoolean at 10 and 11, throw on NULL, so
            // those columns must be filled.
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
            // Examples: "ST_MultiPolygon" becomes "MULTIPOLYGON" and "LINESTRINGM" becomes
            // "LINESTRING". Null gives Unknown.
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
            // Must follow the order of _metadataColumns. Enums are stored by name and read back
            // with Enum.TryParse, so an unknown name becomes Unknown.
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
                // A DbException is reported as the message. Other exceptions propagate.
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
            // Computed before BeginTransaction opens the connection. An existing transaction is
            // joined, so this commits or rolls back the caller's transaction.
            bool close = ConnectionState != ConnectionState.Open;
            BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                // ObjectExists also finds tables, and a table of that name makes DROP VIEW fail
                // and the transaction roll back.
                if (ObjectExists(ObjectTypes.Table, schema, name))
                {
                    NonQuery($"DROP VIEW {QualifyTableName(schema, name, true)}");
                }
                NonQuery($"CREATE VIEW {QualifyTableName(schema, name, true)} AS {query}");
                CommitTransaction();
            }
            catch
            {
                // Rolled back, then rethrown. The finally closes only a connection opened here.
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

        #region Import and DDL

        /// <summary>
        /// The domain table's name; it lives in the <see cref="GlobalDefaultSchema"/>. It has a row for each code of a coded value domain
        /// (code and name) and one for each range domain (minimum in code, maximum in name), keyed by table and field.
        /// </summary>
        private const string DomainTableName = "gisquirrel_domains";

        private string DomainTable => QualifyTableName(GlobalDefaultSchema, DomainTableName, true);

        private string DeleteDomainsSql => $"DELETE FROM {DomainTable} WHERE table_schema = @p0 AND table_name = @p1";

        /// <summary>
        /// The temporary table a bulk import is copied to first, with the geometry as WKB in a last column.
        /// </summary>
        protected abstract string StagingTable { get; }

        /// <summary>
        /// The id column's type: an auto-increment integer primary key.
        /// </summary>
        protected abstract string IdColumnSqlType { get; }

        public async Task<bool> CreateSpatialTable(GISquirrelTableInfo tableInfo, FeatureClass source, bool createSpatialIndex, bool showMsg)
        {
            try
            {
                // The feature class definition is read on the QueuedTask. The DDL runs after the
                // await.
                string columns = await QueuedTask.Run(() => string.Concat(ImportFields(tableInfo, source)
                    .Select(f => $", {QuoteIdentifier(f.Column)} {SqlType(f.Field.FieldType, f.Field.Length)}")));
                NonQuery($"CREATE TABLE {DataSource(tableInfo)} ({QuoteIdentifier(tableInfo.IdColumn!)} {IdColumnSqlType}{columns}, " +
                    $"{QuoteIdentifier(tableInfo.GeometryColumn!)} {GeometrySqlType(tableInfo)})");
                RegisterGeometryColumn(tableInfo);
                if (createSpatialIndex)
                {
                    await CreateSpatialIndex(tableInfo);
                }
                return true;
            }
            catch (Exception ex) when (showMsg)
            {
                ex.ShowErrorMessage();
                return false;
            }
        }

        public async Task<bool> CreateDomains(GISquirrelTableInfo tableInfo, FeatureClass source, bool showMsg)
        {
            try
            {
                // One row per coded value, or one per range domain, for each field. Values are
                // stored as invariant strings, e.g. 1.5 as "1.5", and parsed back the same way.
                List<object?[]> rows = await QueuedTask.Run(() => ImportFields(tableInfo, source).SelectMany(f => DomainValues(f.Field.GetDomain())
                    .Select(v => new object?[] { tableInfo.DataSourceSchema, tableInfo.DataSource, f.Column, v.Domain.GetName(), v.Type,
                        v.Domain.GetFieldType().ToString(), Convert.ToString(v.Code, CultureInfo.InvariantCulture), Convert.ToString(v.Name, CultureInfo.InvariantCulture) }))
                    .ToList());
                if (rows.Count > 0)
                {
                    if (!ObjectExists(ObjectTypes.Table, GlobalDefaultSchema, DomainTableName))
                    {
                        string nameType = SqlType(FieldType.String, 128);
                        NonQuery($"CREATE TABLE {DomainTable} (table_schema {nameType} NOT NULL, table_name {nameType} NOT NULL, field_name {nameType} NOT NULL, " +
                            $"domain_name {nameType} NOT NULL, domain_type {nameType} NOT NULL, field_type {nameType} NOT NULL, code {SqlType(FieldType.String, 0)}, name {SqlType(FieldType.String, 0)})");
                    }
                    // Replaces this table's domain rows. A source without domains leaves existing
                    // rows untouched, because this runs only when there are rows.
                    NonQuery(DeleteDomainsSql, tableInfo.DataSourceSchema, tableInfo.DataSource);
                    foreach (object?[] row in rows)
                    {
                        // No column list, so the values follow the column order of the CREATE
                        // TABLE above.
                        NonQuery($"INSERT INTO {DomainTable} VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)", row);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                if (showMsg)
                {
                    ex.ShowErrorMessage();
                }
                return false;
            }
        }

        public Task<Dictionary<string, DomainDescription>> RestoreDomains(GISquirrelTableInfo tableInfo, Geodatabase gdb)
        {
            var rows = ObjectExists(ObjectTypes.Table, GlobalDefaultSchema, DomainTableName)
                ? Query($"SELECT field_name, domain_name, domain_type, field_type, code, name FROM {DomainTable} WHERE table_schema = @p0 AND table_name = @p1",
                    r => (Field: r.GetString(0), Domain: r.GetString(1), Range: r.GetString(2) == "Range", Type: Enum.Parse<FieldType>(r.GetString(3)),
                        Code: r[4] as string, Name: r[5] as string), tableInfo.DataSourceSchema, tableInfo.DataSource)
                : [];
            return QueuedTask.Run(() =>
            {
                Dictionary<string, DomainDescription> domains = new(StringComparer.OrdinalIgnoreCase);
                SchemaBuilder builder = new(gdb);
                foreach (var group in rows.GroupBy(r => r.Domain))
                {
                    // A domain used by several fields has its rows once per field. Only the first
                    // field's rows build it, since repeated codes would make ToDictionary throw.
                    var values = group.Where(r => r.Field == group.First().Field).ToList();
                    FieldType type = values[0].Type;
                    DomainDescription description;
                    if (values[0].Range)
                    {
                        // A range row holds the minimum in code and the maximum in name.
                        RangeDomainDescription range = new(group.Key, type, DomainValue(type, values[0].Code), DomainValue(type, values[0].Name));
                        builder.Create(range);
                        description = range;
                    }
                    else
                    {
                        // Codes are converted back to the field's type and sorted. A code repeated
                        // for one field makes ToDictionary throw, and a null name becomes empty.
                        CodedValueDomainDescription coded = new(group.Key, type, new SortedList<object, string>(values.ToDictionary(r => DomainValue(type, r.Code)!, r => r.Name ?? string.Empty)));
                        builder.Create(coded);
                        description = coded;
                    }
                    // Every field using the domain maps to it. Keys ignore case.
                    foreach (var row in group)
                    {
                        domains[row.Field] = description;
                    }
                }
                // Throwing here faults the returned task.
                if (!builder.Build())
                {
                    throw new InvalidOperationException(string.Format(Resources.ErrorMessageCreateDomains, tableInfo.Name));
                }
                return domains;
            });
        }

        public abstract Task CreateSpatialIndex(GISquirrelTableInfo tableInfo);

        public abstract void AutoIncrementPk(GISquirrelTableInfo tableInfo, bool insertGivenIds);

        /// <summary>
        /// Copies the rows to the <see cref="StagingTable"/>, then inserts them into the table, the geometry made from its WKB.
        /// </summary>
        public Task<(bool ok, string errorMsg)> BulkImport(GISquirrelTableInfo tableInfo, FeatureClass source, QueryFilter? filter)
        {
            // The whole import runs on the QueuedTask, since the cursor and features are read
            // there.
            return QueuedTask.Run(() =>
            {
                bool close = ConnectionState != ConnectionState.Open;
                try
                {
                    OpenConnection();
                    bool hasOid = source.GetDefinition().HasObjectID();
                    var fields = ImportFields(tableInfo, source);
                    // Each column carries a trailing ", " so the geometry expression can follow,
                    // e.g. "id, name, ". The id is included only when the source has object ids.
                    string columns = string.Concat((hasOid ? [tableInfo.IdColumn!] : Array.Empty<string>()).Concat(fields.Select(f => f.Column)).Select(c => QuoteIdentifier(c) + ", "));
                    // The CAST gives the WKB column a blob type. The staging column order (id,
                    // fields, WKB) is the order StagingRows yields values in.
                    NonQuery(CreateStagingTableSql($"{columns}CAST(NULL AS {SqlType(FieldType.Blob, 0)}) AS gisquirrel_wkb", DataSource(tableInfo)));
                    bool inserted = false;
                    try
                    {
                        WkbExportFlags flags = WkbFlags(tableInfo);
                        using (RowCursor cursor = source.Search(filter, false))
                        {
                            // Rows are streamed to LoadStagingTable, one feature at a time.
                            LoadStagingTable(_connection!, _transaction, StagingRows(cursor, hasOid, fields.Select(f => f.Index).ToList(), flags));
                        }
                        if (hasOid)
                        {
                            // Lets the given ids be inserted. The finally below turns this off
                            // again whether or not the insert ran.
                            AutoIncrementPk(tableInfo, true);
                        }
                        NonQuery($"INSERT INTO {DataSource(tableInfo)} ({columns}{QuoteIdentifier(tableInfo.GeometryColumn!)}) " +
                            $"SELECT {columns}{GeometryFromWkbSql(tableInfo, "gisquirrel_wkb")} FROM {StagingTable}");
                        inserted = true;
                    }
                    finally
                    {
                        // After a successful insert, a cleanup error propagates and the import
                        // reports failure. After a failed one, a cleanup error is dropped.
                        try
                        {
                            if (hasOid)
                            {
                                AutoIncrementPk(tableInfo, false);
                            }
                            NonQuery($"DROP TABLE {StagingTable}");
                        }
                        catch when (!inserted)
                        {
                            // The first error is reported: after it, PostgreSQL refuses every statement until the transaction is rolled back
                        }
                    }
                    return (true, string.Empty);
                }
                catch (Exception ex)
                {
                    return (false, ex.Message);
                }
                finally
                {
                    if (close)
                    {
                        CloseConnection();
                    }
                }
            });
        }

        public void DeleteTable(string schema, string table, bool deleteDomains)
        {
            // The table is dropped first. Domain rows are removed only when the domain table
            // exists.
            NonQuery($"DROP TABLE {QualifyTableName(schema, table, true)}");
            if (deleteDomains && ObjectExists(ObjectTypes.Table, GlobalDefaultSchema, DomainTableName))
            {
                NonQuery(DeleteDomainsSql, schema, table);
            }
        }

        /// <summary>
        /// The column type of a field type; a string field of length 0 has no limit.
        /// </summary>
        protected abstract string SqlType(FieldType fieldType, int length);

        /// <summary>
        /// The geometry column's type for the feature class's geometry type, SRID, z and m.
        /// </summary>
        protected abstract string GeometrySqlType(GISquirrelTableInfo tableInfo);

        /// <summary>
        /// Records a created table's geometry column where the database doesn't itself (PostGIS does).
        /// </summary>
        protected virtual void RegisterGeometryColumn(GISquirrelTableInfo tableInfo)
        {
        }

        /// <summary>
        /// The OGC geometry type name of an ArcGIS geometry type; lines and polygons are multi-part, as ArcGIS's are.
        /// </summary>
        protected static string OgcGeometryType(GeometryType geometryType)
        {
            return geometryType switch
            {
                GeometryType.Point => "Point",
                GeometryType.Multipoint => "MultiPoint",
                GeometryType.Polyline => "MultiLineString",
                GeometryType.Polygon => "MultiPolygon",
                _ => "Geometry"
            };
        }

        /// <summary>
        /// The SQL expression of the feature class's geometry made from a WKB expression (a column or a parameter).
        /// </summary>
        protected abstract string GeometryFromWkbSql(GISquirrelTableInfo tableInfo, string wkb);

        /// <summary>
        /// Creates the <see cref="StagingTable"/> with the columns of a select list from a table.
        /// </summary>
        protected abstract string CreateStagingTableSql(string selectList, string table);

        /// <summary>
        /// Copies the rows, their values in the <see cref="StagingTable"/>'s column order, to it in bulk.
        /// </summary>
        protected abstract void LoadStagingTable(DbConnection connection, DbTransaction? transaction, IEnumerable<object?[]> rows);

        /// <summary>
        /// The WKB of a geometry keeps z and m if the feature class has them.
        /// </summary>
        protected virtual WkbExportFlags WkbFlags(GISquirrelTableInfo tableInfo)
        {
            return (tableInfo.HasZ ? WkbExportFlags.WkbExportDefaults : WkbExportFlags.WkbExportStripZs) |
                (tableInfo.HasM ? WkbExportFlags.WkbExportDefaults : WkbExportFlags.WkbExportStripMs);
        }

        /// <summary>
        /// The source's editable attribute fields but those named as the id or geometry column, with their indexes and column names.
        /// </summary>
        private List<(int Index, Field Field, string Column)> ImportFields(GISquirrelTableInfo tableInfo, FeatureClass source)
        {
            // Index is the field's position among all fields, taken before filtering, so it can be
            // used with feature[i]. Column names are compared ignoring case.
            return source.GetDefinition().GetFields().Select((f, i) => (Index: i, Field: f, Column: FormatColumnName(f.Name, true)))
                .Where(f => f.Field.FieldType is not (FieldType.OID or FieldType.Geometry or FieldType.Raster) && f.Field.IsEditable
                    && !string.Equals(f.Column, tableInfo.IdColumn, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(f.Column, tableInfo.GeometryColumn, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        private static IEnumerable<(Domain Domain, string Type, object? Code, object? Name)> DomainValues(Domain? domain)
        {
            return domain switch
            {
                CodedValueDomain coded => coded.GetCodedValuePairs().Select(p => ((Domain)coded, "CodedValue", (object?)p.Key, (object?)p.Value)),
                RangeDomain range => [(range, "Range", range.GetMinValue(), range.GetMaxValue())],
                _ => []
            };
        }

        private static object? DomainValue(FieldType type, string? text)
        {
            // Null stays null. Text that doesn't parse as the field's type throws. Field types not
            // listed stay strings.
            return text == null ? null : Convert.ChangeType(text, type switch
            {
                FieldType.SmallInteger => typeof(short),
                FieldType.Integer => typeof(int),
                FieldType.Single => typeof(float),
                FieldType.Double => typeof(double),
                FieldType.Date => typeof(DateTime),
                _ => typeof(string)
            }, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The staging values of each feature: the object id (if any), the fields' values and the shape's WKB.
        /// </summary>
        private static IEnumerable<object?[]> StagingRows(RowCursor cursor, bool hasOid, List<int> fields, WkbExportFlags flags)
        {
            while (cursor.MoveNext())
            {
                using Feature feature = (Feature)cursor.Current;
                Geometry? shape = feature.GetShape();
                // The checked cast throws on an object id above int.MaxValue rather than wrapping.
                // A null or empty shape gives a null WKB.
                yield return [.. hasOid ? [checked((int)feature.GetObjectID())] : Array.Empty<object?>(), .. fields.Select(i => feature[i]),
                    shape is null || shape.IsEmpty ? null : GeometryEngine.Instance.ExportToWKB(flags, shape)];
            }
        }

        #endregion Import and DDL

        #region Editing

        /// <summary>
        /// Readable messages of the constraint errors of PostgreSQL and SQL Server, by patterns catching the constraint's or column's name.
        /// </summary>
        private static readonly (Regex Pattern, string Message)[] _constraintMessages =
        [
            (new(@"(?:foreign key|reference) constraint [""']([^""']+)", RegexOptions.IgnoreCase),
                Resources.ErrorConstraintForeignKey),
            (new(@"(?:unique(?: key)?|primary key) (?:constraint|index) [""']([^""']+)", RegexOptions.IgnoreCase),
                Resources.ErrorConstraintUnique),
            (new(@"(?:null value in|value NULL into) column [""']([^""']+)", RegexOptions.IgnoreCase), Resources.ErrorConstraintNotNull),
            (new(@"check constraint [""']([^""']+)", RegexOptions.IgnoreCase), Resources.ErrorConstraintCheck)
        ];

        public bool CanBulkUpdate => true;

        /// <summary>
        /// A query of the tables (schema and name) a view @p0 (a quoted qualified name) selects from; none for a table.
        /// </summary>
        protected abstract string BaseTablesSql { get; }

        /// <summary>
        /// A query of the number of columns @p1 of a table @p0 (a quoted qualified name) whose value the database makes (identity or default).
        /// </summary>
        protected abstract string IdGeneratedSql { get; }

        public int LockAllFeatures(GISquirrelTableInfo tableInfo)
        {
            return Lock(tableInfo, string.Empty);
        }

        public int LockSelectedFeatures(GISquirrelTableInfo tableInfo, IReadOnlyList<long> oids)
        {
            // An empty list returns 0 without a query, since "IN ()" is not valid SQL.
            return oids.Count == 0 ? 0 : Lock(tableInfo, $" AND {QuoteIdentifier(tableInfo.IdColumn!)} IN ({string.Join(", ", oids)})");
        }

        public void UnlockUsersFeatures(GISquirrelTableInfo tableInfo)
        {
            string lockedBy = QuoteIdentifier(Resources.LockedByColumn);
            // Releases only this user's locks.
            NonQuery($"UPDATE {DataSource(tableInfo)} SET {lockedBy} = NULL WHERE {lockedBy} = @p0", UserName);
        }

        public Task<bool> InsertFeature(GISquirrelTableInfo tableInfo, string? tempTable, Feature feature, bool useGivenOid, long? oid, string? lengthField, string? areaField,
            bool setLastEditedBy, bool setLastEditedDate, bool densify)
        {
            string table = tempTable ?? DataSource(tableInfo);
            List<(string Column, object? Value)> values = FeatureValues(tableInfo, table, feature, lengthField, areaField, setLastEditedBy, setLastEditedDate, densify);
            if (useGivenOid)
            {
                // The given oid takes precedence over the feature's object id.
                values.Insert(0, (tableInfo.IdColumn!, oid ?? feature.GetObjectID()));
            }
            (List<string> sql, object?[] parameters) = ValueSql(tableInfo, values);
            return Task.FromResult(NonQuery($"INSERT INTO {table} ({string.Join(", ", values.Select(v => QuoteIdentifier(v.Column)))}) VALUES ({string.Join(", ", sql)})",
                parameters) == 1);
        }

        public Task<bool> UpdateFeature(GISquirrelTableInfo tableInfo, string? tempTable, long oid, Feature feature, string? lengthField, string? areaField,
            bool setLastEditedBy, bool setLastEditedDate)
        {
            string table = tempTable ?? DataSource(tableInfo);
            List<(string Column, object? Value)> values = FeatureValues(tableInfo, table, feature, lengthField, areaField, setLastEditedBy, setLastEditedDate, false);
            (List<string> sql, object?[] parameters) = ValueSql(tableInfo, values);
            // The id parameter follows the value parameters: with 3 values they are @p0 to @p2 and
            // the id is @p3.
            return Task.FromResult(NonQuery($"UPDATE {table} SET {string.Join(", ", values.Select((v, i) => $"{QuoteIdentifier(v.Column)} = {sql[i]}"))} " +
                $"WHERE {QuoteIdentifier(tableInfo.IdColumn!)} = @p{values.Count}", [.. parameters, oid]) > 0);
        }

        public bool DeleteFeature(GISquirrelTableInfo tableInfo, long oid)
        {
            return NonQuery($"DELETE FROM {DataSource(tableInfo)} WHERE {QuoteIdentifier(tableInfo.IdColumn!)} = @p0", oid) > 0;
        }

        /// <summary>
        /// The tables are named #gisquirrel_insert_…, which SQL Server makes temporary; PostgreSQL's are dropped at commit.
        /// </summary>
        public bool CreateBulkUpdateTables(GISquirrelTableInfo tableInfo, out string insertTable, out string updateTable, out string deleteTable)
        {
            // NULLIF(id, id) is always NULL. Selecting it as an expression, not as the column
            // itself, keeps the id's generated-value and NOT NULL properties out of the temporary
            // tables, so rows can carry an id or none.
            string table = DataSource(tableInfo), id = QuoteIdentifier(tableInfo.IdColumn!), nullableId = $"NULLIF({id}, {id}) AS {id}", suffix = $"{Guid.NewGuid():N}";
            string columns = string.Join(", ", TableColumns(table).Select(c => string.Equals(c, tableInfo.IdColumn, StringComparison.OrdinalIgnoreCase) ? nullableId : QuoteIdentifier(c)));
            NonQuery(CreateTempTableSql(insertTable = QuoteIdentifier($"#gisquirrel_insert_{suffix}"), columns, table));
            NonQuery(CreateTempTableSql(updateTable = QuoteIdentifier($"#gisquirrel_update_{suffix}"), columns, table));
            // The delete table needs only the id.
            NonQuery(CreateTempTableSql(deleteTable = QuoteIdentifier($"#gisquirrel_delete_{suffix}"), nullableId, table));
            return true;
        }

        public Task<bool> BulkUpdate(GISquirrelTableInfo tableInfo, GISquirrelTableInfo? baseTableInfo, string insertTable, string updateTable, string deleteTable,
            Feature template, string? lengthField, string? areaField, bool hasLockedBy, bool hasLastEditedBy, bool hasLastEditedDate)
        {
            string table = DataSource(tableInfo), id = QuoteIdentifier(tableInfo.IdColumn!);
            List<string> columns = FeatureValues(tableInfo, updateTable, template, lengthField, areaField, hasLastEditedBy, hasLastEditedDate, false)
                .Select(v => QuoteIdentifier(v.Column)).ToList();
            string list = string.Join(", ", columns);
            // Deletes, then updates, then inserts. An update also clears the locked-by column when
            // the table has one.
            NonQuery($"DELETE FROM {table} WHERE {id} IN (SELECT {id} FROM {deleteTable})");
            NonQuery(UpdateFromSql(table, updateTable, id, string.Join(", ", columns.Select(c => $"{c} = u.{c}")
                .Concat(hasLockedBy ? [$"{QuoteIdentifier(Resources.LockedByColumn)} = NULL"] : []))));
            // COUNT of a column counts only non-null values. If any row to insert has an id, the
            // ids are copied; if none has one, the database makes them.
            string ids = Convert.ToInt32(Scalar($"SELECT COUNT({id}) FROM {insertTable}")) > 0 ? $"{id}, " : string.Empty;
            NonQuery($"INSERT INTO {table} ({ids}{list}) SELECT {ids}{list} FROM {insertTable}");
            return Task.FromResult(true);
        }

        public Task<(long? nextPk, GISquirrelTableInfo baseTableInfo)> NextOid(GISquirrelTableInfo tableInfo)
        {
            // For a view over one table, the id is generated or maximised in that table.
            GISquirrelTableInfo baseTableInfo = BaseTableInfo(tableInfo);
            string table = DataSource(baseTableInfo);
            // Null when the database makes the id. Otherwise MAX + 1, which is 1 for an empty
            // table.
            long? nextPk = Convert.ToInt32(Scalar(IdGeneratedSql, table, tableInfo.IdColumn)) > 0 ? null
                : Convert.ToInt64(Scalar($"SELECT COALESCE(MAX({QuoteIdentifier(tableInfo.IdColumn!)}), 0) + 1 FROM {table}"));
            return Task.FromResult((nextPk, baseTableInfo));
        }

        /// <summary>
        /// Nothing: a GiST index has no bounds.
        /// </summary>
        public virtual Task RebuildSpatialIndexAfterEditing(GISquirrelTableInfo tableInfo, Envelope? extent, bool showMsg)
        {
            return Task.CompletedTask;
        }

        public string MakeValidMessage(string errorMessage)
        {
            foreach ((Regex pattern, string message) in _constraintMessages)
            {
                // The first matching pattern wins. Group 1 is the constraint or column name put
                // into the message.
                if (pattern.Match(errorMessage) is { Success: true } match)
                {
                    return string.Format(message, match.Groups[1].Value);
                }
            }
            return errorMessage;
        }

        /// <summary>
        /// The feature class with its view's table, if the view selects from one table.
        /// </summary>
        protected GISquirrelTableInfo BaseTableInfo(GISquirrelTableInfo tableInfo)
        {
            List<(string Schema, string Table)> tables = Query(BaseTablesSql, r => (r.GetString(0), r.GetString(1)), DataSource(tableInfo));
            // A table, or a view over several tables, is returned unchanged.
            return tables.Count == 1 ? new GISquirrelTableInfo(tableInfo) { DataSourceSchema = tables[0].Schema, DataSource = tables[0].Table } : tableInfo;
        }

        /// <summary>
        /// Creates an empty temporary table of a quoted name with the columns of a select list from a table.
        /// </summary>
        protected abstract string CreateTempTableSql(string name, string selectList, string table);

        /// <summary>
        /// Sets the columns of a set list ("column = u.column, …") of a table's rows from the rows u of the same id (a quoted column) of another table.
        /// </summary>
        protected abstract string UpdateFromSql(string table, string source, string id, string setList);

        /// <summary>
        /// The SQL expression of the geometry of a WKB parameter for the feature class's geometry column.
        /// </summary>
        protected virtual string EditGeometrySql(GISquirrelTableInfo tableInfo, string parameter)
        {
            return GeometryFromWkbSql(tableInfo, parameter);
        }

        /// <summary>
        /// Sets the user's name in the locked-by column of the rows matching a condition that no other user holds; the rows matched are those the user holds.
        /// </summary>
        private int Lock(GISquirrelTableInfo tableInfo, string condition)
        {
            string lockedBy = QuoteIdentifier(Resources.LockedByColumn);
            // The parentheses keep the appended AND outside the OR, e.g. "(locked IS NULL OR
            // locked = @p0) AND id IN (1, 2)". The count returned is the rows the user now holds.
            return NonQuery($"UPDATE {DataSource(tableInfo)} SET {lockedBy} = @p0 WHERE ({lockedBy} IS NULL OR {lockedBy} = @p0){condition}", UserName);
        }

        /// <summary>
        /// The columns of a table a feature's values go to, with the values (the shape as a Geometry): see <see cref="InsertFeature"/>; never the id and locked-by columns.
        /// </summary>
        private List<(string Column, object? Value)> FeatureValues(GISquirrelTableInfo tableInfo, string table, Feature feature, string? lengthField, string? areaField,
            bool setLastEditedBy, bool setLastEditedDate, bool densify)
        {
            bool Same(string column, string? name) => name != null && string.Equals(FormatColumnName(column, true), FormatColumnName(name, true), StringComparison.OrdinalIgnoreCase);
            List<string> columns = TableColumns(table);
            // The id and locked-by columns are never written.
            columns.RemoveAll(c => Same(c, tableInfo.IdColumn) || Same(c, Resources.LockedByColumn));
            List<(string Column, object? Value)> values = [];
            void Add(string? name, object? value)
            {
                // Each column is taken once, by the first Add that names it. The geometry, length,
                // area and last-edited values therefore win over a feature field of the same name.
                if (columns.Find(c => Same(c, name)) is string column)
                {
                    values.Add((column, value));
                    columns.Remove(column);
                }
            }
            Geometry? shape = feature.GetShape();
            Add(tableInfo.GeometryColumn, densify && shape != null ? MapHelpers.DensifyCurves(shape) : shape);
            // Length applies to polylines and polygons, area only to polygons. Other shapes give
            // NULL.
            Add(lengthField, (shape as Multipart)?.Length);
            Add(areaField, (shape as Polygon)?.Area);
            Add(setLastEditedBy ? Settings.Default.LastEditedByColumn : null, UserName);
            Add(setLastEditedDate ? Settings.Default.LastEditedDateColumn : null, DateTime.Now);
            IReadOnlyList<Field> fields = feature.GetFields();
            for (int i = 0; i < fields.Count; i++)
            {
                if (fields[i].FieldType is not (FieldType.OID or FieldType.Geometry) && fields[i].IsEditable)
                {
                    Add(fields[i].Name, feature[i]);
                }
            }
            return values;
        }

        /// <summary>
        /// The SQL expressions (@p0, @p1…; NULL for no value) and parameter values of values, a Geometry as WKB.
        /// </summary>
        private (List<string> Sql, object?[] Parameters) ValueSql(GISquirrelTableInfo tableInfo, List<(string Column, object? Value)> values)
        {
            // A null value becomes a literal NULL, but it keeps its slot in the parameter array so
            // that @p{i} still matches index i.
            return (values.Select((v, i) => v.Value switch { null or DBNull => "NULL", Geometry => EditGeometrySql(tableInfo, $"@p{i}"), _ => $"@p{i}" }).ToList(),
                values.Select(v => v.Value is Geometry g ? GeometryEngine.Instance.ExportToWKB(WkbFlags(tableInfo), g) : v.Value).ToArray());
        }

        /// <summary>
        /// The column names of a table or view (a quoted name).
        /// </summary>
        private List<string> TableColumns(string table)
        {
            // Returns no rows, only the columns.
            return Execute($"SELECT * FROM {table} WHERE 1 = 0", command =>
            {
                using DbDataReader reader = command.ExecuteReader();
                return Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
            }, []);
        }

        #endregion Editing

        #region Plug-in datasource

        public List<(string Name, Type Type)> GetColumnTypes(GISquirrelTableInfo tableInfo)
        {
            return Execute($"SELECT {SelectList(tableInfo)} FROM {DataSource(tableInfo)}", command =>
            {
                using DbDataReader reader = command.ExecuteReader(CommandBehavior.SchemaOnly);
                return Enumerable.Range(0, reader.FieldCount).Select(i => (reader.GetName(i), reader.GetFieldType(i))).ToList();
            }, []);
        }

        public List<object?[]> ReadRows(GISquirrelTableInfo tableInfo, string? whereClause, IReadOnlyList<long>? oids, Envelope? extent)
        {
            string id = QuoteIdentifier(tableInfo.IdColumn!);
            // The parentheses keep an OR in the clause from spreading past the added conditions.
            List<string> conditions = string.IsNullOrWhiteSpace(whereClause) ? [] : [$"({whereClause})"];
            if (oids?.Count > 0)
            {
                conditions.Add($"{id} IN ({string.Join(", ", oids)})");
            }
            if (extent != null)
            {
                // Only this condition uses parameters (@p0 to @p3, passed when there is an
                // extent), so the where clause must use none.
                conditions.Add(IntersectsEnvelopeSql(QuoteIdentifier(tableInfo.GeometryColumn!), tableInfo.Srid));
            }
            string where = conditions.Count > 0 ? $" WHERE {string.Join(" AND ", conditions)}" : string.Empty;
            return Query($"SELECT {SelectList(tableInfo)} FROM {DataSource(tableInfo)}{where} ORDER BY {id}", r =>
            {
                object[] values = new object[r.FieldCount];
                r.GetValues(values);
                // DBNull becomes null.
                return values.Select(v => v is DBNull ? null : v).ToArray();
            }, extent == null ? [] : [extent.XMin, extent.YMin, extent.XMax, extent.YMax]);
        }

        /// <summary>
        /// The SQL expression of a quoted geometry column's WKB.
        /// </summary>
        protected abstract string WkbSql(string column);

        /// <summary>
        /// The SQL condition that a quoted geometry column intersects the envelope @p0 to @p3 (x min, y min, x max, y max) of an SRID.
        /// </summary>
        protected abstract string IntersectsEnvelopeSql(string column, int srid);

        /// <summary>
        /// The columns of a feature class's table or view, the geometry columns as WKB.
        /// </summary>
        private string SelectList(GISquirrelTableInfo tableInfo)
        {
            // Geometry columns keep their names through AS, so the names from GetColumnTypes match
            // ReadRows' values.
            return string.Join(", ", GetColumns(tableInfo.DataSourceSchema!, tableInfo.DataSource!).Select(c => (c.SpecialColumn, Name: QuoteIdentifier(c.ColumnName)))
                .Select(c => c.SpecialColumn == SpecialColumn.Geometry ? $"{WkbSql(c.Name)} AS {c.Name}" : c.Name));
        }

        #endregion Plug-in datasource
    }
}
