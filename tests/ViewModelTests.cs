/*
 * Tests the SQL script window against PostgreSQL on a one-row roads table in the test schema.
 * VerifyQuery must check SQL without running it. OkCommand must create a view from the script on
 * first use and replace it on second use, pointing the table info at the view.
 */
using Seldanix.GISquirrel.Pro.Db;
using Xunit;

namespace Seldanix.GISquirrel.Pro.Tests
{
    /// <summary>
    /// The SQL script window's view against the server of GISQUIRREL_TEST_PG, in a schema of its own.
    /// </summary>
    public sealed class SqlScriptViewModelTests : PgsqlTest
    {
        public SqlScriptViewModelTests()
        {
            Sql($@"CREATE TABLE {_schema}.roads (id serial PRIMARY KEY, name text, geom geometry(LineString, 28992));
                INSERT INTO {_schema}.roads (name, geom) VALUES ('a', ST_GeomFromText('LINESTRING(0 0, 10 5)', 28992));");
        }

        [Fact]
        public void VerifyQuery_CompilesWithoutRunning()
        {
            // The nonexistent column makes verification fail with a non-empty message.
            Assert.False(_db.VerifyQuery($"SELECT nothing FROM {_schema}.roads", out string message));
            Assert.NotEmpty(message);
            // The DELETE passes with an empty message. The count of 1 that follows shows it was
            // checked only, never run.
            Assert.True(_db.VerifyQuery($"DELETE FROM {_schema}.roads", out message));
            Assert.Equal(string.Empty, message);
            Assert.Equal(1, _db.FeatureCountBySrid(new GISquirrelTableInfo { DataSourceSchema = _schema, DataSource = "roads", GeometryColumn = "geom" })[28992]);
        }

        [Fact]
        public void Ok_CreatesThenReplacesTheView_AsDataSource()
        {
            GISquirrelTableInfo info = new() { DataSourceSchema = _schema, DataSource = "roads" };
            // The trailing semicolon in the script is accepted, and the view name "Road View"
            // becomes "road_view".
            SqlScriptViewModel viewModel = new(_db, info) { Sql = $"SELECT id, geom FROM {_schema}.roads;", ViewName = "Road View" };
            GISquirrelTableInfo? closed = null;
            viewModel.CloseWindowEvent += tableInfo => closed = tableInfo;
            viewModel.OkCommand.Execute(null);
            // The window closes with the same table info object it was given, now updated to point
            // at the new view.
            Assert.Same(info, closed);
            Assert.True(viewModel.IsNewView);
            Assert.Equal((_schema, "road_view"), (info.DataSourceSchema, info.DataSource));

            // The info now names road_view, so this run replaces that view rather than creating a
            // new one; the replacement adds the name column.
            viewModel = new(_db, info) { Sql = $"SELECT id, name, geom FROM {_schema}.roads", ViewName = "road_view" };
            viewModel.OkCommand.Execute(null);
            Assert.False(viewModel.IsNewView);
            Assert.Equal(["id", "name", "geom"], _db.GetColumns(_schema, "road_view").Select(c => c.ColumnName));
        }
    }
}
