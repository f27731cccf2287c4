using System.Data;
using ArcGIS.Core.Geometry;

namespace Seldanix.GISquirrel.Pro.Db
{
    /// <summary>
    /// Access to one GISquirrel database: its connection, its catalog and its feature classes.
    /// A method called while the connection is closed opens it for the call only.
    /// </summary>
    public interface IDatabase
    {
        #region Connection and transaction

        ConnectionState ConnectionState { get; }

        /// <summary>
        /// The database user name of the connection.
        /// </summary>
        string UserName { get; }

        /// <summary>
        /// Opens the connection, if it isn't open, and keeps it open until <see cref="CloseConnection"/>.
        /// </summary>
        void OpenConnection();

        void CloseConnection();

        /// <summary>
        /// Begins a transaction that every later command joins until it is committed or rolled back; joins the open one if there is one.
        /// </summary>
        /// <param name="isolationLevel">The isolation level.</param>
        /// <param name="openConnection">True to open the connection first if it is closed.</param>
        void BeginTransaction(IsolationLevel isolationLevel, bool openConnection = true);

        void CommitTransaction();

        void RollbackTransaction();

        /// <summary>
        /// Creates the metadata table if it is missing.
        /// </summary>
        /// <param name="prompt">True to ask the user before creating it.</param>
        /// <returns>True if the metadata table exists now.</returns>
        bool CheckMetadataTable(bool prompt);

        #endregion Connection and transaction

        #region Catalog and naming

        /// <summary>
        /// The geometry column name a new table gets.
        /// </summary>
        string GeometryColumnName { get; }

        /// <summary>
        /// The id column name a new table gets.
        /// </summary>
        string IdColumnName { get; }

        /// <summary>
        /// The schema the user's unqualified names resolve to.
        /// </summary>
        string UserDefaultSchema { get; }

        /// <summary>
        /// The database system's default schema.
        /// </summary>
        string GlobalDefaultSchema { get; }

        List<string> GetSchemas();

        /// <summary>
        /// The tables and views of a schema.
        /// </summary>
        List<string> GetTables(string schema);

        /// <summary>
        /// The columns of a table or view, with the candidate id columns and the geometry columns marked.
        /// </summary>
        List<ColumnInfo> GetColumns(string schema, string table);

        bool ObjectExists(ObjectTypes type, string schema, string name);

        /// <summary>
        /// Makes a table name from a name: in the database's identifier case and, if asked, with only letters, digits and underscores.
        /// </summary>
        string FormatTableName(string name, bool replaceInvalidCharacters);

        /// <summary>
        /// Makes a column name from a name, as <see cref="FormatTableName"/> does.
        /// </summary>
        string FormatColumnName(string name, bool replaceInvalidCharacters);

        /// <summary>
        /// The schema-qualified table name, with both parts quoted if asked.
        /// </summary>
        string QualifyTableName(string schema, string table, bool quote);

        /// <summary>
        /// The geometry type of a geometry column; an empty <paramref name="geometryColumn"/> is set to the table's first one.
        /// </summary>
        /// <returns>The type, or Unknown if there is no such column or its rows mix types.</returns>
        GeometryType TableGeometryType(string table, ref string geometryColumn, string schema);

        /// <summary>
        /// The SRID of a geometry column; an empty <paramref name="geometryColumn"/> is set to the table's first one.
        /// </summary>
        /// <returns>The SRID, or null if there is no such column.</returns>
        int? TableSrid(string table, ref string geometryColumn, string schema);

        /// <summary>
        /// Whether the user can insert, update and delete rows of a table or view.
        /// </summary>
        bool IsUpdatable(string schema, string table, out string message);

        #endregion Catalog and naming

        #region Feature classes

        /// <summary>
        /// The feature class of that name, or null.
        /// </summary>
        GISquirrelTableInfo? DatasetDetails(string featureClassName);

        Task<IEnumerable<GISquirrelTableInfo>> GetFeatureClasses();

        /// <summary>
        /// The number of feature classes with the name of <paramref name="tableInfo"/>.
        /// </summary>
        int CountFeatureClass(GISquirrelTableInfo tableInfo);

        bool InsertFeatureClass(GISquirrelTableInfo tableInfo);

        /// <summary>
        /// Replaces the feature class named <paramref name="originalName"/> by <paramref name="tableInfo"/>.
        /// </summary>
        bool UpdateFeatureClass(GISquirrelTableInfo tableInfo, string originalName);

        /// <summary>
        /// Deletes the feature class (the metadata only; its table stays).
        /// </summary>
        bool DeleteFeatureClass(GISquirrelTableInfo tableInfo);

        /// <summary>
        /// The data source type of a feature class; Unknown if its table or view doesn't exist.
        /// </summary>
        DataSourceType GetDataSourceType(GISquirrelTableInfo tableInfo);

        #endregion Feature classes

        #region Report

        /// <summary>
        /// The number of rows by geometry type (Unknown for rows without geometry).
        /// </summary>
        IDictionary<GeometryType, int> FeatureCountByGeometryType(GISquirrelTableInfo tableInfo);

        /// <summary>
        /// The number of rows with geometry by SRID.
        /// </summary>
        IDictionary<int, int> FeatureCountBySrid(GISquirrelTableInfo tableInfo);

        /// <summary>
        /// The extent of the feature class's geometries; null if it has none.
        /// </summary>
        Envelope? Extent(GISquirrelTableInfo tableInfo);

        #endregion Report

        #region Views

        /// <summary>
        /// Whether a query compiles on the database.
        /// </summary>
        /// <param name="message">The database's error message, or empty.</param>
        bool VerifyQuery(string query, out string message);

        /// <summary>
        /// Creates a view of a query, replacing the view of that name if there is one.
        /// </summary>
        void CreateView(string schema, string name, string query);

        #endregion Views
    }
}
