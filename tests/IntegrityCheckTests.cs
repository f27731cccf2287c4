using ArcGIS.Core.Geometry;
using Npgsql;
using Seldanix.GISquirrel.Pro.Db;
using Xunit;

namespace Seldanix.GISquirrel.Pro.Tests
{
    /// <summary>
    /// The integrity check against the server of GISQUIRREL_TEST_PG: a sound feature class and one with a wrong SRID.
    /// </summary>
    public sealed class IntegrityCheckTests : IDisposable
    {
        private static readonly string _connectionString = Environment.GetEnvironmentVariable("GISQUIRREL_TEST_PG")
            ?? throw new InvalidOperationException("GISQUIRREL_TEST_PG is not set (run tests/run.sh).");

        private readonly string _schema = $"gisq_{Guid.NewGuid():N}";

        public void Dispose()
        {
            Sql($"DROP SCHEMA IF EXISTS {_schema} CASCADE");
        }

        [Fact]
        public void Check_NamesTheBrokenFeatureClassOnly()
        {
            Sql($"CREATE SCHEMA {_schema}; CREATE TABLE {_schema}.roads (id serial PRIMARY KEY, geom geometry(LineString, 28992));");
            NpgsqlConnectionStringBuilder builder = new(_connectionString);
            ConnectionFile cf = new()
            {
                DatabaseType = DatabaseType.Pgsql,
                Server = $"{builder.Host}:{builder.Port}",
                Database = builder.Database,
                Username = builder.Username,
                Password = builder.Password
            };
            GISquirrelTableInfo sound = new()
            {
                Name = "sound", DataSourceSchema = _schema, DataSource = "roads", IdColumn = "id", GeometryColumn = "geom",
                GeometryType = GeometryType.Polyline, Srid = 28992
            };
            GISquirrelTableInfo broken = new(sound) { Name = "broken", Srid = 4326 };

            string finding = Assert.Single(IntegrityCheck.Check(cf, [sound, broken]));
            Assert.StartsWith("broken:", finding);
            Assert.Contains("4326", finding);
        }

        private static void Sql(string sql)
        {
            using NpgsqlConnection connection = new(_connectionString);
            connection.Open();
            using NpgsqlCommand command = new(sql, connection);
            command.ExecuteNonQuery();
        }
    }
}
