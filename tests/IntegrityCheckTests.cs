using ArcGIS.Core.Geometry;
using Seldanix.GISquirrel.Pro.Db;
using Xunit;

namespace Seldanix.GISquirrel.Pro.Tests
{
    /// <summary>
    /// The integrity check against the server of GISQUIRREL_TEST_PG: a sound feature class and one with a wrong SRID.
    /// </summary>
    public sealed class IntegrityCheckTests : PgsqlTest
    {
        /// <summary>
        /// broken points at the same table and column as sound, so it alone should be reported,
        /// with its declared SRID 4326 against the column's 28992.
        /// </summary>
        [Fact]
        public void Check_NamesTheBrokenFeatureClassOnly()
        {
            Sql($"CREATE TABLE {_schema}.roads (id serial PRIMARY KEY, geom geometry(LineString, 28992));");
            GISquirrelTableInfo sound = new()
            {
                Name = "sound", DataSourceSchema = _schema, DataSource = "roads", IdColumn = "id", GeometryColumn = "geom",
                GeometryType = GeometryType.Polyline, Srid = 28992
            };
            GISquirrelTableInfo broken = new(sound) { Name = "broken", Srid = 4326 };

            // Assert.Single requires exactly one finding, so sound must produce none; a finding
            // starts with the feature class name and a colon.
            string finding = Assert.Single(IntegrityCheck.Check(_connectionFile, [sound, broken]));
            Assert.StartsWith("broken:", finding);
            Assert.Contains("4326", finding);
        }
    }
}
