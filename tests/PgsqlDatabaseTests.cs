/*
 * Runs the PostgreSQL IDatabase against a live server, with each test working in its own schema.
 * The constructor runs before every test. It creates roads, a LineString table in SRID 28992 with
 * two rows. It also creates mixed, an untyped geometry column holding a point and a multipoint in
 * 4326, a polygon in 28992 and a null. It then requires the metadata table check to pass. The
 * tests take a feature class registration through find, rename, count and delete, and roll back a
 * transaction. They also read the catalog and naming rules, toggle computed view keys, and derive
 * geometry types, SRIDs, counts and extents.
 */
using System.Data;
using ArcGIS.Core.Geometry;
using Seldanix.GISquirrel.Pro.Db;
using Xunit;

namespace Seldanix.GISquirrel.Pro.Tests
{
    using Settings = Seldanix.GISquirrel.Pro.Db.Properties.Settings;

    /// <summary>
    /// The PostgreSQL data layer against the server of GISQUIRREL_TEST_PG; each test works in a schema of its own.
    /// </summary>
    public sealed class PgsqlDatabaseTests : PgsqlTest
    {
        public PgsqlDatabaseTests()
        {
            Sql($@"CREATE TABLE {_schema}.roads (id serial PRIMARY KEY, code integer, name text, geom geometry(LineString, 28992));
                INSERT INTO {_schema}.roads (code, name, geom) VALUES
                    (1, 'a', ST_GeomFromText('LINESTRING(0 0, 10 5)', 28992)), (2, 'b', ST_GeomFromText('LINESTRING(-2 1, 4 8)', 28992));
                CREATE TABLE {_schema}.mixed (gid integer, geom geometry);
                INSERT INTO {_schema}.mixed VALUES (1, ST_GeomFromText('POINT(1 1)', 4326)), (2, ST_GeomFromText('MULTIPOINT(1 1, 2 2)', 4326)),
                    (3, ST_GeomFromText('POLYGON((0 0, 1 0, 1 1, 0 0))', 28992)), (4, NULL);");
            // Registration calls such as InsertFeatureClass and DatasetDetails work on the
            // metadata table, so every test starts only after this check has passed.
            Assert.True(_db.CheckMetadataTable(false));
        }

        [Fact]
        public async Task FeatureClass_RegisteredFoundRenamedCountedDeleted()
        {
            GISquirrelTableInfo info = new()
            {
                Name = $"{_schema}_roads", DataSourceSchema = _schema, DataSource = "roads", IdColumn = "id", GeometryColumn = "geom",
                GeometryType = GeometryType.Polyline, Srid = 28992, HasZ = true, DataSourceType = DataSourceType.FeatureClass, Metadata = "<metadata/>"
            };
            Assert.True(_db.InsertFeatureClass(info));

            // The lookup is by Name. EditingGroup was never set, so it comes back null, and HasM
            // defaults to false.
            GISquirrelTableInfo found = _db.DatasetDetails(info.Name)!;
            Assert.Equal((_schema, "roads", "id", "geom", GeometryType.Polyline, 28992, true, false, DataSourceType.FeatureClass, "<metadata/>", (string?)null),
                (found.DataSourceSchema, found.DataSource, found.IdColumn, found.GeometryColumn, found.GeometryType, found.Srid, found.HasZ, found.HasM,
                found.DataSourceType, found.Metadata, found.EditingGroup));
            Assert.Contains(await _db.GetFeatureClasses(), fc => fc.Name == info.Name);
            Assert.Equal(DataSourceType.FeatureClass, _db.GetDataSourceType(found));

            found.Name = $"{_schema}_renamed";
            // UpdateFeatureClass finds the registration by the old name passed in, and afterwards
            // that old name no longer resolves.
            Assert.True(_db.UpdateFeatureClass(found, info.Name));
            Assert.Null(_db.DatasetDetails(info.Name));
            // Counting with the old info gives 0 and with the renamed info gives 1, although roads
            // holds two rows. The count follows the registered name, not the table's rows.
            Assert.Equal(0, _db.CountFeatureClass(info));
            Assert.Equal(1, _db.CountFeatureClass(found));

            Assert.True(_db.DeleteFeatureClass(found));
            Assert.Equal(0, _db.CountFeatureClass(found));
            // Deleting or updating a registration that no longer exists returns false instead of
            // throwing.
            Assert.False(_db.DeleteFeatureClass(found));
            Assert.False(_db.UpdateFeatureClass(found, "no such feature class"));

            found.DataSource = "missing";
            // A data source with no table or view behind it reports Unknown.
            Assert.Equal(DataSourceType.Unknown, _db.GetDataSourceType(found));
        }

        [Fact]
        public void Transaction_RolledBack_LeavesNoFeatureClass()
        {
            _db.OpenConnection();
            _db.BeginTransaction(IsolationLevel.Serializable);
            GISquirrelTableInfo info = new() { Name = $"{_schema}_tx", DataSourceSchema = _schema, DataSource = "roads" };
            // Inside the open transaction, the count already sees the uncommitted registration.
            Assert.True(_db.InsertFeatureClass(info));
            Assert.Equal(1, _db.CountFeatureClass(info));
            _db.RollbackTransaction();
            // Rolling back leaves the connection open, and only CloseConnection closes it.
            Assert.Equal(ConnectionState.Open, _db.ConnectionState);
            Assert.Equal(0, _db.CountFeatureClass(info));
            _db.CloseConnection();
            Assert.Equal(ConnectionState.Closed, _db.ConnectionState);
            // UserName is the login of the test connection.
            Assert.Equal("postgres", _db.UserName);
        }

        [Fact]
        public void Catalog_ListsSchemasTablesColumns_AndNames()
        {
            Assert.Contains(_schema, _db.GetSchemas());
            // System schemas such as pg_catalog are left out of the list.
            Assert.DoesNotContain("pg_catalog", _db.GetSchemas());
            // Tables come back sorted by name.
            Assert.Equal(["mixed", "roads"], _db.GetTables(_schema));
            // Columns keep table order, with the serial key flagged Identity and the geometry
            // column flagged Geometry.
            Assert.Equal(new[] { ("id", SpecialColumn.Identity), ("code", SpecialColumn.None), ("name", SpecialColumn.None), ("geom", SpecialColumn.Geometry) },
                _db.GetColumns(_schema, "roads").Select(c => (c.ColumnName, c.SpecialColumn)));
            // An unknown table gives an empty list rather than an error.
            Assert.Empty(_db.GetColumns(_schema, "missing"));
            Assert.True(_db.ObjectExists(ObjectTypes.Table, _schema, "roads"));
            Assert.False(_db.ObjectExists(ObjectTypes.Table, _schema, "missing"));

            // The PostgreSQL defaults are lower case, while the SQL Server tests expect OBJECTID
            // and Shape.
            Assert.Equal(("public", "public", "objectid", "shape"), (_db.UserDefaultSchema, _db.GlobalDefaultSchema, _db.IdColumnName, _db.GeometryColumnName));
            Assert.Equal("my_roads_2", _db.FormatTableName("My Roads-2", true));
            // Embedded double quotes are doubled and case is kept, so My "S" becomes "My ""S""".
            Assert.Equal("\"My \"\"S\"\"\".\"t\"", _db.QualifyTableName("My \"S\"", "t", true));

            Assert.True(_db.IsUpdatable(_schema, "roads", out string message));
            Assert.Empty(message);
            Sql($"CREATE VIEW {_schema}.road_count AS SELECT count(*) AS n FROM {_schema}.roads");
            // An aggregate view cannot be updated. The out message explains why, and it is empty
            // when the object is updatable.
            Assert.False(_db.IsUpdatable(_schema, "road_count", out message));
            Assert.NotEmpty(message);
            Assert.False(_db.IsUpdatable(_schema, "missing", out message));
        }

        [Fact]
        public void ViewIntegerColumns_AreIdCandidates_OnlyWhileComputedViewKeysAreAllowed()
        {
            Sql($"CREATE VIEW {_schema}.road_view AS SELECT id, code, geom FROM {_schema}.roads");
            bool allow = Settings.Default.AllowComputedViewKeys;
            try
            {
                Settings.Default.AllowComputedViewKeys = false;
                // With the setting off, no view column is offered as a key. With it on, both
                // integer columns id and code become Identity candidates.
                Assert.Equal([SpecialColumn.None, SpecialColumn.None, SpecialColumn.Geometry], _db.GetColumns(_schema, "road_view").Select(c => c.SpecialColumn));
                Settings.Default.AllowComputedViewKeys = true;
                Assert.Equal([SpecialColumn.Identity, SpecialColumn.Identity, SpecialColumn.Geometry], _db.GetColumns(_schema, "road_view").Select(c => c.SpecialColumn));
                // The setting affects only views, so the plain table's code column stays None.
                Assert.Equal(SpecialColumn.None, _db.GetColumns(_schema, "roads").Single(c => c.ColumnName == "code").SpecialColumn);
            }
            finally
            {
                // Settings.Default is shared, so the old value is restored even if an assertion
                // fails.
                Settings.Default.AllowComputedViewKeys = allow;
            }
        }

        [Fact]
        public void Geometry_TypeSridCountsAndExtent()
        {
            // An empty column argument is filled with the geometry column that was found, here
            // geom, and TableSrid then reuses it.
            string column = string.Empty;
            Assert.Equal(GeometryType.Polyline, _db.TableGeometryType("roads", ref column, _schema));
            Assert.Equal("geom", column);
            Assert.Equal(28992, _db.TableSrid("roads", ref column, _schema));
            column = string.Empty;
            // An untyped column holding several geometry types yields Unknown.
            Assert.Equal(GeometryType.Unknown, _db.TableGeometryType("mixed", ref column, _schema));
            column = "nope";
            // A column name that does not exist also yields Unknown, and a missing table makes
            // TableSrid return null.
            Assert.Equal(GeometryType.Unknown, _db.TableGeometryType("roads", ref column, _schema));
            Assert.Null(_db.TableSrid("missing", ref column, _schema));

            GISquirrelTableInfo mixed = new() { DataSourceSchema = _schema, DataSource = "mixed", GeometryColumn = "geom" };
            // Type counts cover all four rows, with the null geometry counted under Unknown. The
            // SRID counts total 3: two in 4326 and one in 28992, so the null row is left out
            // there.
            Assert.Equal(new Dictionary<GeometryType, int> { [GeometryType.Point] = 1, [GeometryType.Multipoint] = 1, [GeometryType.Polygon] = 1, [GeometryType.Unknown] = 1 },
                _db.FeatureCountByGeometryType(mixed));
            Assert.Equal(new Dictionary<int, int> { [4326] = 2, [28992] = 1 }, _db.FeatureCountBySrid(mixed));

            Envelope extent = _db.Extent(new GISquirrelTableInfo { DataSourceSchema = _schema, DataSource = "roads", GeometryColumn = "geom", Srid = 28992 });
            // The extent spans both lines: x from -2 to 10 and y from 0 to 8.
            Assert.Equal((-2d, 0d, 10d, 8d), (extent.XMin, extent.YMin, extent.XMax, extent.YMax));
            Sql($"DELETE FROM {_schema}.roads");
            // Once the rows are deleted, the extent is empty, here with no Srid set on the info.
            Assert.True(_db.Extent(new GISquirrelTableInfo { DataSourceSchema = _schema, DataSource = "roads", GeometryColumn = "geom" }).IsEmpty);
        }
    }
}
