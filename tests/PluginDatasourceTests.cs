/*
 * Tests the plug-in datasource against PostgreSQL the way ArcGIS Pro reaches it. The constructor
 * creates a two-line table in the test schema, ensures the metadata table exists, registers the
 * table in it and registers the datasource class under its id. Each test then opens a
 * PluginDatastore by URI. A path of the form "file|name" addresses one feature class, while a bare
 * connection file path addresses the connection.
 */
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.PluginDatastore;
using ArcGIS.Core.Geometry;
using Seldanix.GISquirrel.Pro.Db;
using Xunit;

namespace Seldanix.GISquirrel.Pro.Tests
{
    /// <summary>
    /// The plug-in datasource on the server of GISQUIRREL_TEST_PG, called as ArcGIS Pro calls it: through a PluginDatastore opened with a connection file's path.
    /// </summary>
    public sealed class PluginDatasourceTests : PgsqlTest
    {
        /// <summary>
        /// This id links the Register call in the constructor with the connection path built in
        /// Open.
        /// </summary>
        private const string PluginDatasourceId = "seldanix_GISquirrel_PluginDatasource";

        public PluginDatasourceTests()
        {
            // Two lines in SRID 28992: code 1 "a" from (0,0) to (10,5), and code 2 "b" from
            // (20,20) to (30,30).
            Sql($@"CREATE TABLE {_schema}.roads (id serial PRIMARY KEY, code integer, name text, geom geometry(LineString, 28992));
                INSERT INTO {_schema}.roads (code, name, geom) VALUES
                    (1, 'a', ST_GeomFromText('LINESTRING(0 0, 10 5)', 28992)), (2, 'b', ST_GeomFromText('LINESTRING(20 20, 30 30)', 28992));");
            // Runs before InsertFeatureClass, so the metadata table the row goes into is in place.
            _db.CheckMetadataTable(false);
            _db.InsertFeatureClass(new GISquirrelTableInfo
            {
                Name = $"{_schema}_roads", DataSourceSchema = _schema, DataSource = "roads", IdColumn = "id", GeometryColumn = "geom",
                GeometryType = GeometryType.Polyline, Srid = 28992, DataSourceType = DataSourceType.FeatureClass
            });
            PluginDatastore.Register(PluginDatasourceId, typeof(GISquirrelPluginDatasource));
        }

        [Fact]
        public void OpenTable_ServesFeatureClassWithFields()
        {
            using PluginDatastore datastore = Open($"{_connectionFile.File}|{_schema}_roads");
            // The name in the list is the metadata name, schema prefixed, not the table's own
            // name.
            Assert.Contains($"{_schema}_roads", datastore.GetTableNames());

            FeatureClass featureClass = Assert.IsType<FeatureClass>(datastore.OpenTable($"{_schema}_roads"));
            FeatureClassDefinition definition = featureClass.GetDefinition();
            // The serial primary key id is served as the OID field and the geometry column as the
            // shape, in table column order.
            Assert.Equal([("id", FieldType.OID), ("code", FieldType.Integer), ("name", FieldType.String), ("geom", FieldType.Geometry)],
                definition.GetFields().Select(f => (f.Name, f.FieldType)));
            Assert.Equal((GeometryType.Polyline, 28992), (definition.GetShapeType(), definition.GetSpatialReference().Wkid));

            using PluginDatastore connection = Open(_connectionFile.File!);
            // Opened without a "|name" suffix, the datastore reports the connection file's feature
            // class connection string.
            Assert.Equal(_connectionFile.FeatureClassConnectionString, connection.GetConnectionString());
        }

        [Fact]
        public async Task Search_ByObjectIdsWhereClauseAndExtent_ReturnsRowsWithGeometries()
        {
            using PluginDatastore datastore = Open($"{_connectionFile.File}|{_schema}_roads");
            Table table = datastore.OpenTable($"{_schema}_roads");

            // The filters are an object ID, a where clause and an envelope from (25,25) to
            // (40,40). The envelope reaches only line "b", since line "a" stays within x ≤ 10 and
            // y ≤ 5.
            Assert.Equal([(2L, "b", "LINESTRING (20 20, 30 30)")], Rows(table, new QueryFilter { ObjectIDs = [2] }));
            Assert.Equal([(1L, "a", "LINESTRING (0 0, 10 5)")], Rows(table, new QueryFilter { WhereClause = "code = 1" }));
            Assert.Equal([(2L, "b", "LINESTRING (20 20, 30 30)")],
                Rows(table, new SpatialQueryFilter { FilterGeometry = EnvelopeBuilderEx.CreateEnvelope(25, 25, 40, 40) }));
            // An empty filter returns both rows.
            Assert.Equal(2, Rows(table, new QueryFilter()).Count);

            // the where clause window's LIKE operators comparing with a field: each name begins with, ends with and contains itself
            Field name = table.GetDefinition().GetFields().First(f => f.Name == "name");
            // Only the LIKE operators are picked from the fragment's comparison operators. The
            // fragment is built with nulls because only its operator list is used.
            foreach (SqlOperator like in new WhereClauseFragment(null, null, null, null).ComparisonOperators.Where(o => o.Predicate == SQLPredicate.Like))
            {
                // The expression compares against the field "name" itself, so each of begins with,
                // ends with and contains matches every row, giving a count of 2.
                string expression = await like.Expression(name, table.GetDatastore().GetSQLSyntax(), "name", false);
                Assert.Equal(2, Rows(table, new QueryFilter { WhereClause = $"name {expression}" }).Count);
            }
        }

        private static PluginDatastore Open(string path)
        {
            // The path must be absolute, since the URI is built with UriKind.Absolute.
            return new PluginDatastore(new PluginDatasourceConnectionPath(PluginDatasourceId, new Uri(path, UriKind.Absolute)));
        }

        private static List<(long Oid, object Name, string Wkt)> Rows(Table table, QueryFilter filter)
        {
            using RowCursor cursor = table.Search(filter);
            List<(long, object, string)> rows = [];
            while (cursor.MoveNext())
            {
                Feature feature = (Feature)cursor.Current;
                // Each row gives its object ID, its name value and its shape as WKT, which is how
                // the expected strings above are written.
                rows.Add((feature.GetObjectID(), feature["name"], GeometryEngine.Instance.ExportToWKT(WktExportFlags.WktExportDefaults, feature.GetShape())));
            }
            return rows;
        }
    }
}
