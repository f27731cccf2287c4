using System.Data;
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.DDL;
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
        /// The extent of the feature class's geometries; empty if it has none.
        /// </summary>
        Envelope Extent(GISquirrelTableInfo tableInfo);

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

        #region Import and DDL

        /// <summary>
        /// Creates the table of a feature class: an auto-increment integer id column, a column for each editable attribute field of
        /// <paramref name="source"/> and a geometry column of the feature class's geometry type and SRID.
        /// </summary>
        /// <returns>False if the table couldn't be created and the error was shown (<paramref name="showMsg"/>); else the error is thrown.</returns>
        Task<bool> CreateSpatialTable(GISquirrelTableInfo tableInfo, FeatureClass source, bool createSpatialIndex, bool showMsg);

        /// <summary>
        /// Keeps the coded value and range domains of the source's fields in the domain table, replacing the table's earlier ones.
        /// </summary>
        Task<bool> CreateDomains(GISquirrelTableInfo tableInfo, FeatureClass source, bool showMsg);

        /// <summary>
        /// Creates the domains kept for the feature class's table in <paramref name="gdb"/>.
        /// </summary>
        /// <returns>The domains by field name (case-insensitive).</returns>
        Task<Dictionary<string, DomainDescription>> RestoreDomains(GISquirrelTableInfo tableInfo, Geodatabase gdb);

        Task CreateSpatialIndex(GISquirrelTableInfo tableInfo);

        /// <summary>
        /// True before inserting rows with given ids; false after, so new ids continue after the highest.
        /// </summary>
        void AutoIncrementPk(GISquirrelTableInfo tableInfo, bool insertGivenIds);

        /// <summary>
        /// Copies the rows of <paramref name="source"/> matching <paramref name="filter"/> (all if null), with their object ids, into the feature class's table.
        /// </summary>
        Task<(bool ok, string errorMsg)> BulkImport(GISquirrelTableInfo tableInfo, FeatureClass source, QueryFilter? filter);

        /// <summary>
        /// Drops a table and, if asked, its domains.
        /// </summary>
        void DeleteTable(string schema, string table, bool deleteDomains);

        #endregion Import and DDL

        #region Editing

        /// <summary>
        /// Whether edits can be saved through <see cref="CreateBulkUpdateTables"/> and <see cref="BulkUpdate"/>.
        /// </summary>
        bool CanBulkUpdate { get; }

        /// <summary>
        /// Locks the rows no other user holds for this user: their locked-by column gets the <see cref="UserName"/>.
        /// </summary>
        /// <returns>The number of rows this user holds now.</returns>
        int LockAllFeatures(GISquirrelTableInfo tableInfo);

        /// <summary>
        /// Locks the rows of the ids, as <see cref="LockAllFeatures"/> does.
        /// </summary>
        /// <returns>The number of those rows this user holds now.</returns>
        int LockSelectedFeatures(GISquirrelTableInfo tableInfo, IReadOnlyList<long> oids);

        /// <summary>
        /// Releases the rows this user holds.
        /// </summary>
        void UnlockUsersFeatures(GISquirrelTableInfo tableInfo);

        /// <summary>
        /// Inserts a row from a feature: the shape into the geometry column, its length and area into the columns named so, the user and the time into
        /// the last-edited columns if asked, and the editable attribute fields into the columns of the same (formatted) name; columns the table hasn't are left out.
        /// </summary>
        /// <param name="tempTable">A table of <see cref="CreateBulkUpdateTables"/>, or null for the feature class's table.</param>
        /// <param name="useGivenOid">True to write the id: <paramref name="oid"/>, or the feature's object id if null; false to leave it to the database.</param>
        /// <param name="lengthField">The column of the shape's length, or null.</param>
        /// <param name="areaField">The column of the shape's area, or null.</param>
        /// <param name="densify">True to replace the shape's curves by straight segments.</param>
        /// <returns>True if the row was inserted; a database error is thrown.</returns>
        Task<bool> InsertFeature(GISquirrelTableInfo tableInfo, string? tempTable, Feature feature, bool useGivenOid, long? oid, string? lengthField, string? areaField,
            bool setLastEditedBy, bool setLastEditedDate, bool densify);

        /// <summary>
        /// Updates the row of an id from a feature, with the columns <see cref="InsertFeature"/> writes.
        /// </summary>
        /// <returns>False if there is no row of that id.</returns>
        Task<bool> UpdateFeature(GISquirrelTableInfo tableInfo, string? tempTable, long oid, Feature feature, string? lengthField, string? areaField,
            bool setLastEditedBy, bool setLastEditedDate);

        /// <returns>False if there is no row of that id.</returns>
        bool DeleteFeature(GISquirrelTableInfo tableInfo, long oid);

        /// <summary>
        /// Creates empty temporary tables for the inserted and updated rows (the feature class's columns, the id nullable) and the deleted ids,
        /// to be filled by <see cref="InsertFeature"/> and applied by <see cref="BulkUpdate"/> in the same transaction.
        /// </summary>
        bool CreateBulkUpdateTables(GISquirrelTableInfo tableInfo, out string insertTable, out string updateTable, out string deleteTable);

        /// <summary>
        /// Applies the tables of <see cref="CreateBulkUpdateTables"/> to the feature class's table: deletes the rows of the deleted ids, updates the rows
        /// of the updated ids (and releases them if <paramref name="hasLockedBy"/>), and inserts the new rows, with their ids if they were given. The columns
        /// are those <see cref="InsertFeature"/> writes for <paramref name="template"/> with the same columns asked.
        /// </summary>
        /// <param name="baseTableInfo">Not needed: the rows go through the feature class's table or view.</param>
        /// <returns>True; a database error is thrown.</returns>
        Task<bool> BulkUpdate(GISquirrelTableInfo tableInfo, GISquirrelTableInfo? baseTableInfo, string insertTable, string updateTable, string deleteTable, Feature template,
            string? lengthField, string? areaField, bool hasLockedBy, bool hasLastEditedBy, bool hasLastEditedDate);

        /// <summary>
        /// The base table of the feature class (the one table its view shows, else its own) and the next id of it: null where the database makes
        /// the ids (identity, serial or default), else one past the highest.
        /// </summary>
        Task<(long? nextPk, GISquirrelTableInfo baseTableInfo)> NextOid(GISquirrelTableInfo tableInfo);

        /// <summary>
        /// Makes the spatial indexes cover the extent of the edits where the database needs it (SQL Server's bounding box).
        /// </summary>
        /// <param name="showMsg">True to show an error; it is not thrown.</param>
        Task RebuildSpatialIndexAfterEditing(GISquirrelTableInfo tableInfo, Envelope? extent, bool showMsg);

        /// <summary>
        /// A readable message for a database error that breaks a constraint (unique, not null, check, foreign key); other messages are returned as they are.
        /// </summary>
        string MakeValidMessage(string errorMessage);

        #endregion Editing

        #region Plug-in datasource

        /// <summary>
        /// The names and .NET types of the columns <see cref="ReadRows"/> reads.
        /// </summary>
        List<(string Name, Type Type)> GetColumnTypes(GISquirrelTableInfo tableInfo);

        /// <summary>
        /// Reads a feature class's rows, ordered by id: every column, the geometry columns as WKB, nulls as null.
        /// </summary>
        /// <param name="whereClause">A SQL condition, or null.</param>
        /// <param name="oids">The ids of the rows; null or empty for any.</param>
        /// <param name="extent">An envelope the geometry intersects, or null.</param>
        List<object?[]> ReadRows(GISquirrelTableInfo tableInfo, string? whereClause, IReadOnlyList<long>? oids, Envelope? extent);

        #endregion Plug-in datasource
    }
}
