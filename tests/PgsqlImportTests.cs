/*
 * Tests the import round trip against PostgreSQL. Roads() builds a fresh file geodatabase with two
 * domains and three features, then deletes the second, so object IDs 1 and 3 remain. The main test
 * creates the table, domains, rows and spatial index in the test schema and checks them with SQL.
 * It restores the domains into another geodatabase, clones and exports the layer into it, and
 * checks the copies. Other tests cover an unreachable server, a clone into a file geodatabase
 * path, and dropping a table together with its domains.
 */
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.DDL;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Mapping;
using Npgsql;
using Seldanix.GISquirrel.Pro.Db;
using Xunit;

namespace Seldanix.GISquirrel.Pro.Tests
{
    /// <summary>
    /// Importing an in-memory feature class into PostgreSQL, restoring its domains and copying it into an edit geodatabase.
    /// </summary>
    public sealed class PgsqlImportTests : PgsqlTest
    {
        /// <summary>
        /// Shared by every feature Roads() builds; its code 28992 is the SRID that _info and the
        /// SQL checks expect back.
        /// </summary>
        private static readonly SpatialReference _sr = SpatialReferenceBuilder.CreateSpatialReference(28992);

        private readonly GISquirrelTableInfo _info;

        public PgsqlImportTests()
        {
            // The name carries the per-test schema so metadata rows of different tests never
            // collide, while the table itself is plain "roads" inside that schema.
            _info = new GISquirrelTableInfo
            {
                Name = $"{_schema}_roads", DataSourceSchema = _schema, DataSource = "roads", IdColumn = "objectid", GeometryColumn = "shape",
                GeometryType = GeometryType.Polyline, Srid = 28992
            };
        }

        [Fact]
        public async Task Import_BulkCopiesRowsAndDomains_EditCopyClonesAndExports()
        {
            FeatureClass roads = Roads();
            // The first boolean is true only in Errors_Reported_AndDeleteTableDropsDomains, and
            // there a repeated creation throws.
            Assert.True(await _db.CreateSpatialTable(_info, roads, false, false));
            Assert.True(await _db.CreateDomains(_info, roads, false));
            (bool ok, string errorMsg) = await _db.BulkImport(_info, roads, null);
            Assert.True(ok, errorMsg);
            await _db.CreateSpatialIndex(_info);

            // Expects one geometry_columns row in the schema: polylines are stored as
            // MULTILINESTRING with SRID 28992, and CreateSpatialIndex adds exactly one GiST index
            // there.
            Assert.Equal([("MULTILINESTRING", 28992, 1L)], Rows($@"SELECT type, srid, (SELECT count(*) FROM pg_indexes WHERE schemaname = '{_schema}' AND indexdef LIKE '%gist%')
                FROM geometry_columns WHERE f_table_schema = '{_schema}'", r => (r.GetString(0), r.GetInt32(1), r.GetInt64(2))));
            // The deleted feature 2 is absent and the source object IDs 1 and 3 are kept as
            // objectid values, with each line's coordinates unchanged.
            Assert.Equal([(1, 1, 5.5, "a", "MULTILINESTRING((0 0,1 2))", 28992), (3, 1, 7d, "c", "MULTILINESTRING((20 0,21 2))", 28992)],
                Rows($"SELECT objectid, kind, width, name, ST_AsText(shape), ST_SRID(shape) FROM {_schema}.roads ORDER BY objectid",
                    r => (r.GetInt32(0), r.GetInt32(1), r.GetDouble(2), r.GetString(3), r.GetString(4), r.GetInt32(5))));
            // A new row gets id 4, not 2: the id sequence continues past the highest imported id
            // rather than counting the two rows.
            Assert.Equal([4], Rows($"INSERT INTO {_schema}.roads (kind) VALUES (2) RETURNING objectid", r => r.GetInt32(0)));

            Geodatabase edit = NewGeodatabase();
            // Restores into a new geodatabase, separate from the one Roads() built, so the domains
            // must be recreated from PostgreSQL.
            Dictionary<string, DomainDescription> domains = await _db.RestoreDomains(_info, edit);
            // Keys are lower-case field names, yet the next line finds "Kind". The dictionary
            // therefore compares keys without regard to case.
            Assert.Equal(["kind", "width"], domains.Keys.Order());
            Assert.Equal(new SortedList<object, string> { [1] = "Main", [2] = "Side" }, ((CodedValueDomainDescription)domains["Kind"]).CodedValuePairs);
            Assert.Equal((0d, 50d), (((RangeDomainDescription)domains["width"]).MinValue, ((RangeDomainDescription)domains["width"]).MaxValue));

            FeatureLayer layer = LayerFactory.Instance.CreateLayer<FeatureLayer>(new FeatureLayerCreationParams(roads), new Map());
            // The first clone takes the source name, drops the "name" field and attaches the
            // restored domains.
            Assert.Equal("Roads", await GeodatabaseUtilityClass.CloneFeatureClass(layer, edit, ["name"], domains));
            // The name Roads is now taken, so the second clone gets the suffix _1; it keeps no
            // excluded fields and gets no domains.
            Assert.Equal("Roads_1", await GeodatabaseUtilityClass.CloneFeatureClass(layer, edit, [], null));
            FeatureClass clone = edit.OpenDataset<FeatureClass>("Roads");
            // The source's length field isn't cloned nor copied: the geodatabase maintains its own
            Assert.Equal(["OBJECTID", "Kind", "Width", "SHAPE", "Shape_Length"], clone.GetDefinition().GetFields().Select(f => f.Name));
            // Field index 1 is Kind. Its domain comes from the restored coded values, so code 1
            // maps to "Main".
            Assert.Equal("Main", ((CodedValueDomain)clone.GetDefinition().GetFields()[1].GetDomain()).GetCodedValuePairs()[1]);

            // The result maps source object ID to new object ID. The gap left by the deleted
            // feature closes, so 1→1 and 3→2.
            Assert.Equal(new Dictionary<long, long> { [1] = 1, [3] = 2 }, await GeodatabaseUtilityClass.ExportAllFeaturesToFgdb(layer, edit, "Roads", true, true));
            using (RowCursor cursor = clone.Search(new QueryFilter { ObjectIDs = [2] }, false))
            {
                Assert.True(cursor.MoveNext());
                Feature copy = (Feature)cursor.Current;
                // Clone row 2 is source feature 3: kind 1, width 7, and a line starting at x = 20.
                Assert.Equal((1, 7d, 20d), ((int)copy["Kind"], (double)copy["Width"], ((Polyline)copy.GetShape()).Extent.XMin));
            }
            // Only feature 3 is selected, so the selection export copies one row. Roads_1 was
            // empty, so that row becomes object ID 1.
            layer.Select(new QueryFilter { ObjectIDs = [3] });
            Assert.Equal(new Dictionary<long, long> { [3] = 1 }, await GeodatabaseUtilityClass.ExportSelectedFeaturesToFgdb(layer, edit, "Roads_1", true, true));
        }

        [Fact]
        public async Task ImportLayer_UnreachableDatabase_ReportedAndEnded()
        {
            // Port 1 on the loopback address is used as a server with no database behind it.
            ConnectionFile unreachable = Connection();
            unreachable.Server = "127.0.0.1:1";
            IDatabase down = DbFactory.CreateDb(unreachable)!;
            ImportViewModel viewModel = new(down, _info, false);
            // The import is expected to fail and return false rather than throw, and it must leave
            // Importing cleared with the aborted message appended to the progress text.
            Assert.False(await viewModel.ImportLayer(unreachable, down, ImportMethod.All, _info, Roads(), null!, false));
            Assert.False(viewModel.Importing);
            Assert.EndsWith(Db.Properties.Resources.ImportProgressAborted, viewModel.ProgressText);
        }

        [Fact]
        public async Task CloneFeatureClass_ToFileGdbWithoutExtension_ReturnsThePathCreated()
        {
            FeatureLayer layer = LayerFactory.Instance.CreateLayer<FeatureLayer>(new FeatureLayerCreationParams(Roads()), new Map());
            // The folder and the name "edit" are given without an extension; the returned path
            // adds ".gdb" and the feature class name.
            Assert.Equal(Path.Combine(Path.GetTempPath(), "edit.gdb", "Roads"), await FileGdbUtilityClass.CloneFeatureClass(layer, Path.GetTempPath(), "edit"));
        }

        [Fact]
        public async Task Errors_Reported_AndDeleteTableDropsDomains()
        {
            FeatureClass roads = Roads();
            // Before any table exists, the bulk import reports failure through ok instead of
            // throwing.
            Assert.False((await _db.BulkImport(_info, roads, null)).ok);
            Assert.True(await _db.CreateSpatialTable(_info, roads, true, false));
            // Creating the same table again with the first flag false lets PostgreSQL's error
            // escape.
            await Assert.ThrowsAsync<PostgresException>(() => _db.CreateSpatialTable(_info, roads, false, false));
            Assert.True(await _db.CreateDomains(_info, roads, false));

            // The final true is expected to drop the table's domains too, which the empty
            // RestoreDomains result below checks.
            _db.DeleteTable(_schema, "roads", true);
            Assert.False(_db.ObjectExists(ObjectTypes.Table, _schema, "roads"));
            Assert.Empty(await _db.RestoreDomains(_info, NewGeodatabase()));
        }

        /// <summary>
        /// Roads with a coded value and a range domain: three features, the second deleted.
        /// </summary>
        private static FeatureClass Roads()
        {
            // Each call gets its own geodatabase, so the features of one test never leak into
            // another.
            Geodatabase gdb = NewGeodatabase();
            SchemaBuilder builder = new(gdb);
            CodedValueDomainDescription kinds = new("RoadKind", FieldType.Integer, new SortedList<object, string> { [1] = "Main", [2] = "Side" });
            RangeDomainDescription widths = new("RoadWidth", FieldType.Double, 0d, 50d);
            builder.Create(kinds);
            builder.Create(widths);
            FieldDescription kind = new("Kind", FieldType.Integer);
            kind.SetDomainDescription(kinds);
            FieldDescription width = new("Width", FieldType.Double);
            width.SetDomainDescription(widths);
            builder.Create(new FeatureClassDescription("Roads", [kind, width, new FieldDescription("Name", FieldType.String) { Length = 20 }],
                new ShapeDescription(GeometryType.Polyline, _sr)));
            Assert.True(builder.Build());
            FeatureClass roads = gdb.OpenDataset<FeatureClass>("Roads");
            // Each tuple holds kind, width, name and the x where the line starts; every line runs
            // from (x, 0) to (x + 1, 2).
            foreach ((int k, double w, string n, double x) in new[] { (1, 5.5, "a", 0d), (2, 3d, "b", 10d), (1, 7d, "c", 20d) })
            {
                using RowBuffer buffer = roads.CreateRowBuffer();
                (buffer["Kind"], buffer["Width"], buffer["Name"]) = (k, w, n);
                buffer["SHAPE"] = PolylineBuilderEx.CreatePolyline([MapPointBuilderEx.CreateMapPoint(x, 0), MapPointBuilderEx.CreateMapPoint(x + 1, 2)], _sr);
                // The created row is disposed at once; only the stored feature matters.
                roads.CreateRow(buffer).Dispose();
            }
            // Removing feature 2 leaves a gap in the object IDs, which the import and export
            // assertions rely on.
            roads.DeleteRows(new QueryFilter { ObjectIDs = [2] });
            return roads;
        }

        private static Geodatabase NewGeodatabase()
        {
            // A GUID-named path under the temp directory keeps each geodatabase new and unique.
            return SchemaBuilder.CreateGeodatabase(new FileGeodatabaseConnectionPath(new Uri($"file:///tmp/{Guid.NewGuid():N}.gdb")));
        }
    }
}
