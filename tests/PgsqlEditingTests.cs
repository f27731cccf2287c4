/*
 * Tests locking and saving edits on PostgreSQL. The constructor creates roads, with a NOT NULL
 * name, a positive code check, lock and last-edited columns, and a MultiLineString column. It also
 * creates parcels with a view over pids above 100. It creates a login role allowed to read and
 * update roads, so a second IDatabase can compete for locks. Features to save are built in a new
 * file geodatabase whose roads and parcels classes carry only name and code, or only name. Dispose
 * runs the base cleanup first and then drops the role.
 */
using System.Data;
using System.Data.Common;
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.DDL;
using ArcGIS.Core.Geometry;
using Seldanix.GISquirrel.Pro.Db;
using Xunit;

namespace Seldanix.GISquirrel.Pro.Tests
{
    /// <summary>
    /// Locks and saving edits on PostgreSQL: features of an in-memory edit geodatabase written row by row and through the bulk-update tables.
    /// </summary>
    public sealed class PgsqlEditingTests : PgsqlTest
    {
        private static readonly SpatialReference _sr = SpatialReferenceBuilder.CreateSpatialReference(28992);

        /// <summary>
        /// Roles belong to the whole PostgreSQL cluster rather than the schema, so each test needs
        /// a unique name and its own DROP ROLE.
        /// </summary>
        private readonly string _role = $"gisq_{Guid.NewGuid():N}";
        private readonly IDatabase _other;
        private readonly GISquirrelTableInfo _roads;
        private readonly FeatureClass _roadsEdit;
        private readonly FeatureClass _parcelsEdit;

        public PgsqlEditingTests()
        {
            Sql($@"CREATE TABLE {_schema}.roads (id serial PRIMARY KEY, name text NOT NULL, code integer CHECK (code > 0), locked_by varchar(128),
                    last_edited_user varchar(128), last_edited_date timestamp, shape_length double precision, geom geometry(MultiLineString, 28992));
                INSERT INTO {_schema}.roads (name, code, geom) VALUES ('a', 1, 'SRID=28992;MULTILINESTRING((0 0, 1 1))'), ('b', 2, 'SRID=28992;MULTILINESTRING((1 1, 2 2))');
                CREATE TABLE {_schema}.parcels (pid integer PRIMARY KEY, name text, shape_area double precision, geom geometry(Polygon, 28992));
                INSERT INTO {_schema}.parcels VALUES (7, 'p', 1, 'SRID=28992;POLYGON((0 0, 1 0, 1 1, 0 0))');
                CREATE VIEW {_schema}.parcel_view AS SELECT * FROM {_schema}.parcels WHERE pid > 100;
                CREATE ROLE {_role} LOGIN; GRANT USAGE ON SCHEMA {_schema} TO {_role}; GRANT SELECT, UPDATE ON {_schema}.roads TO {_role};");
            // This IDatabase connects as the new role, and that role's name is what locked_by
            // records for its locks.
            _other = DbFactory.CreateDb(Connection(_role))!;
            _roads = new() { DataSourceSchema = _schema, DataSource = "roads", IdColumn = "id", GeometryColumn = "geom", GeometryType = GeometryType.Polyline, Srid = 28992 };

            Geodatabase edit = SchemaBuilder.CreateGeodatabase(new FileGeodatabaseConnectionPath(new Uri(Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.gdb"))));
            SchemaBuilder builder = new(edit);
            // The edit class is a Polyline while the server column is MultiLineString, so saved
            // lines read back as MULTILINESTRING.
            builder.Create(new FeatureClassDescription("roads", [new("name", FieldType.String), new("code", FieldType.Integer)], new(GeometryType.Polyline, _sr)));
            builder.Create(new FeatureClassDescription("parcels", [new("name", FieldType.String)], new(GeometryType.Polygon, _sr)));
            Assert.True(builder.Build());
            _roadsEdit = edit.OpenDataset<FeatureClass>("roads");
            _parcelsEdit = edit.OpenDataset<FeatureClass>("parcels");
        }

        public override void Dispose()
        {
            base.Dispose();
            Sql($"DROP ROLE {_role}");
        }

        [Fact]
        public void Locks_TakenRefusedToOthersAndReleased()
        {
            // LockAllFeatures returns how many rows it locked. It gives 2 for the free rows, then
            // 0 for the other role while both rows are held.
            Assert.Equal(2, _db.LockAllFeatures(_roads));
            Assert.Equal(0, _other.LockAllFeatures(_roads));
            Assert.Equal(0, _other.LockSelectedFeatures(_roads, [1]));
            // The holder relocks its own rows, and id 9 does not exist, so 2 of the 3 ids count.
            // An empty id list locks nothing.
            Assert.Equal(2, _db.LockSelectedFeatures(_roads, [1, 2, 9]));
            Assert.Equal(0, _db.LockSelectedFeatures(_roads, []));

            _db.UnlockUsersFeatures(_roads);
            // After the release, the other role takes row 1, so the holder's lock-all now gets
            // only row 2.
            Assert.Equal(1, _other.LockSelectedFeatures(_roads, [1]));
            Assert.Equal(1, _db.LockAllFeatures(_roads));
            Assert.Equal([(1, _role), (2, "postgres")], LockedBy());
            _other.UnlockUsersFeatures(_roads);
            // Unlocking clears only the caller's own locks, so row 2 keeps postgres.
            Assert.Equal([(1, (string?)null), (2, "postgres")], LockedBy());
        }

        [Fact]
        public async Task Feature_InsertedUpdatedDeletedDirectly()
        {
            Feature road = Road("c", 3, 0, 0, 3, 4);
            // In the first call the serial assigns id 3, shape_length gets the line's length (a
            // 3-4-5 line, so 5), and the true flags stamp last_edited_user and date. The second
            // call forces id 10; with no length field and all flags false, it writes neither.
            Assert.True(await _db.InsertFeature(_roads, null, road, false, null, "shape_length", null, true, true, false));
            Assert.True(await _db.InsertFeature(_roads, null, road, true, 10, null, null, false, false, false));
            Assert.Equal([(3, "c", 3, "MULTILINESTRING((0 0,3 4))", (double?)5, "postgres", true), (10, "c", 3, "MULTILINESTRING((0 0,3 4))", null, null, false)],
                Roads("id >= 3"));

            road["name"] = "d";
            road.SetShape(PolylineBuilderEx.CreatePolyline([MapPointBuilderEx.CreateMapPoint(0, 0, _sr), MapPointBuilderEx.CreateMapPoint(6, 8, _sr)], _sr));
            // The update recomputes shape_length from the new shape, so the line from 0,0 to 6,8
            // gives 10. An id that does not exist returns false.
            Assert.True(await _db.UpdateFeature(_roads, null, 3, road, "shape_length", null, true, false));
            Assert.False(await _db.UpdateFeature(_roads, null, 99, road, null, null, false, false));
            Assert.Equal([(3, "d", 3, "MULTILINESTRING((0 0,6 8))", (double?)10, "postgres", true)], Roads("id = 3"));

            // The second delete of id 10 finds no row and returns false, leaving ids 1, 2 and 3.
            Assert.True(_db.DeleteFeature(_roads, 10));
            Assert.False(_db.DeleteFeature(_roads, 10));
            Assert.Equal(3, Roads("true").Count);
        }

        [Fact]
        public async Task Features_SavedInBulk_UpdatedRowsReleased_ViewGivenIds()
        {
            Assert.True(_db.CanBulkUpdate);
            Assert.Equal(2, _db.LockAllFeatures(_roads));
            _db.OpenConnection();
            _db.BeginTransaction(IsolationLevel.ReadCommitted, false);
            // CreateBulkUpdateTables returns three staging table names, for inserts, updates and
            // deletes. InsertFeature fills these in place of roads until BulkUpdate applies them.
            Assert.True(_db.CreateBulkUpdateTables(_roads, out string insertTable, out string updateTable, out string deleteTable));
            (long? nextPk, GISquirrelTableInfo baseTableInfo) = await _db.NextOid(_roads);
            // For roads, with its serial key, NextOid gives null, so the staged insert passes no
            // id.
            Assert.Null(nextPk);
            Assert.True(await _db.InsertFeature(_roads, insertTable, Road("new", 4, 5, 5, 8, 9), nextPk.HasValue, nextPk, "shape_length", null, true, true, false));
            Feature modified = Road("a2", 5, 0, 0, 0, 2);
            // Id 1 is staged as an update with new values, and the same feature is staged under id
            // 2 in the delete table.
            Assert.True(await _db.InsertFeature(_roads, updateTable, modified, true, 1, "shape_length", null, true, true, false));
            Assert.True(await _db.InsertFeature(_roads, deleteTable, modified, true, 2, "shape_length", null, true, true, false));
            // After the apply, row 1 is a2 with length 2, row 2 is gone, and the new row has id 3
            // with length 5.
            Assert.True(await _db.BulkUpdate(_roads, baseTableInfo, insertTable, updateTable, deleteTable, modified, "shape_length", null, true, true, true));
            _db.CommitTransaction();
            _db.CloseConnection();
            Assert.Equal([(1, "a2", 5, "MULTILINESTRING((0 0,0 2))", (double?)2, "postgres", true), (3, "new", 4, "MULTILINESTRING((5 5,8 9))", 5, "postgres", true)],
                Roads("true"));
            // The locks taken at the start are gone from updated row 1, and the new row 3 carries
            // none.
            Assert.Equal([(1, (string?)null), (3, null)], LockedBy());

            // Staging against a view: NextOid resolves the base table parcels and gives 8, one
            // past the existing pid 7.
            GISquirrelTableInfo parcels = new() { DataSourceSchema = _schema, DataSource = "parcel_view", IdColumn = "pid", GeometryColumn = "geom", Srid = 28992 };
            _db.OpenConnection();
            _db.BeginTransaction(IsolationLevel.ReadCommitted, false);
            Assert.True(_db.CreateBulkUpdateTables(parcels, out insertTable, out updateTable, out deleteTable));
            (nextPk, baseTableInfo) = await _db.NextOid(parcels);
            Assert.Equal((8L, "parcels"), (nextPk, baseTableInfo.DataSource));
            Feature parcel = NewFeature(_parcelsEdit, PolygonBuilderEx.CreatePolygon([MapPointBuilderEx.CreateMapPoint(0, 0, _sr), MapPointBuilderEx.CreateMapPoint(4, 0, _sr),
                MapPointBuilderEx.CreateMapPoint(4, 3, _sr)], _sr), ("name", "q"));
            // The area goes to shape_area, so the right triangle with legs 4 and 3 gives 6.
            Assert.True(await _db.InsertFeature(parcels, insertTable, parcel, nextPk.HasValue, nextPk, null, "shape_area", false, false, false));
            Assert.True(await _db.BulkUpdate(parcels, baseTableInfo, insertTable, updateTable, deleteTable, parcel, null, "shape_area", false, false, false));
            _db.CommitTransaction();
            _db.CloseConnection();
            // Pid 8 is found in parcels although the view only shows pids above 100, so the insert
            // reached the base table.
            Assert.Equal([(7, "p", 1d, "POLYGON((0 0,1 0,1 1,0 0))"), (8, "q", 6d, "POLYGON((0 0,4 0,4 3,0 0))")],
                Rows($"SELECT pid, name, shape_area, ST_AsText(geom) FROM {_schema}.parcels ORDER BY pid", r => (r.GetInt32(0), r.GetString(1), r.GetDouble(2), r.GetString(3))));
        }

        [Fact]
        public async Task ConstraintErrors_GiveReadableMessages()
        {
            // Inserts directly, expects a DbException and turns its text into the wording a user
            // would see.
            async Task<string> Message(Feature feature, long? oid)
            {
                DbException ex = await Assert.ThrowsAnyAsync<DbException>(() => _db.InsertFeature(_roads, null, feature, oid.HasValue, oid, null, null, false, false, false));
                return _db.MakeValidMessage(ex.Message);
            }

            // A check violation names the rule, a null in a NOT NULL column names the field, and a
            // duplicate id 1 names the primary key constraint.
            Assert.Equal("A value is not allowed by the rule roads_code_check.", await Message(Road("x", -1, 0, 0, 1, 1), null));
            Assert.Equal("The field name must have a value.", await Message(Road(null, 1, 0, 0, 1, 1), null));
            Assert.Equal("Another feature has the same value, which must be unique (constraint roads_pkey).", await Message(Road("x", 1, 0, 0, 1, 1), 1));
            // SQL Server message texts give the same wording as the PostgreSQL ones.
            Assert.Equal("Another feature has the same value, which must be unique (constraint PK_roads).",
                _db.MakeValidMessage("Violation of PRIMARY KEY constraint 'PK_roads'. Cannot insert duplicate key in object 'dbo.roads'. The duplicate key value is (1)."));
            Assert.Equal("The field name must have a value.",
                _db.MakeValidMessage("Cannot insert the value NULL into column 'name', table 'gis.dbo.roads'; column does not allow nulls. INSERT fails."));
            // Text that matches no known pattern comes back unchanged.
            Assert.Equal("timeout", _db.MakeValidMessage("timeout"));
        }

        private Feature Road(string? name, int code, params double[] xy)
        {
            // Chunk(2) pairs the flat coordinates, so 0,0,3,4 gives the points (0,0) and (3,4).
            return NewFeature(_roadsEdit, PolylineBuilderEx.CreatePolyline(xy.Chunk(2).Select(p => MapPointBuilderEx.CreateMapPoint(p[0], p[1], _sr)), _sr),
                ("name", name), ("code", code));
        }

        private static Feature NewFeature(FeatureClass featureClass, Geometry shape, params (string Field, object? Value)[] values)
        {
            RowBuffer buffer = featureClass.CreateRowBuffer();
            foreach ((string field, object? value) in values)
            {
                buffer[field] = value;
            }
            // CreateRow stores the attribute values, then SetShape and Store add the geometry to
            // the same row.
            Feature feature = featureClass.CreateRow(buffer);
            feature.SetShape(shape);
            feature.Store();
            return feature;
        }

        private List<(int, string, int, string, double?, string?, bool)> Roads(string condition)
        {
            // last_edited_date is read only as set or not set, because its value depends on when
            // the test ran. The as-casts turn DBNull into null for the nullable columns.
            return Rows($@"SELECT id, name, code, ST_AsText(geom), shape_length, last_edited_user, last_edited_date IS NOT NULL FROM {_schema}.roads
                WHERE {condition} ORDER BY id", r => (r.GetInt32(0), r.GetString(1), r.GetInt32(2), r.GetString(3), r[4] as double?, r[5] as string, r.GetBoolean(6)));
        }

        private List<(int, string?)> LockedBy()
        {
            // locked_by comes back as null when the row has no lock.
            return Rows($"SELECT id, locked_by FROM {_schema}.roads ORDER BY id", r => (r.GetInt32(0), r[1] as string));
        }
    }
}
