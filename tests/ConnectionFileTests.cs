/*
 * Writes a PostgreSQL connection to a temp file and reads it back, checking the provider
 * connection strings built from it for both PostgreSQL and SQL Server. It also checks that a
 * connection without server and database reports errors, and that a plain text file fails to load.
 * Both tests delete their temp files in finally blocks, so a failed assertion leaves nothing
 * behind.
 */
using Microsoft.Data.SqlClient;
using Npgsql;
using Seldanix.GISquirrel.Pro.Db;
using Xunit;

namespace Seldanix.GISquirrel.Pro.Tests
{
    public class ConnectionFileTests
    {
        [Fact]
        public void WrittenFile_ReadsBack_WithConnectionStrings()
        {
            string path = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.asq");
            try
            {
                // The password holds a semicolon, so it reads back intact only if the connection
                // string builder quotes it.
                new ConnectionFile { File = path, DatabaseType = DatabaseType.Pgsql, Server = "db.example:5433", Database = "gis", Username = "ann", Password = "s;cret",
                    SslMode = SslMode.Require }
                    .WriteConnectionFile();
                ConnectionFile read = new(path, false);

                Assert.False(read.HasErrors);
                Assert.Equal(DatabaseType.Pgsql, read.DatabaseType);
                // For a file opened from disk, FeatureClassConnectionString is that file's path,
                // not a connection string.
                Assert.Equal(path, read.FeatureClassConnectionString);
                NpgsqlConnectionStringBuilder pg = new(read.ConnectionString);
                Assert.Equal(("db.example:5433", "gis", "ann", "s;cret", SslMode.Require), (pg.Host, pg.Database, pg.Username, pg.Password, pg.SslMode));

                // Changing the type on the loaded object rebuilds ConnectionString for SQL Server
                // from the same fields. The host:port text passes into DataSource unchanged, and
                // SqlServer authentication leaves IntegratedSecurity false.
                read.DatabaseType = DatabaseType.Mssql;
                read.AuthenticationType = AuthenticationType.SqlServer;
                read.TrustServerCertificate = true;
                SqlConnectionStringBuilder ms = new(read.ConnectionString);
                Assert.Equal(("db.example:5433", "gis", false, "ann", true), (ms.DataSource, ms.InitialCatalog, ms.IntegratedSecurity, ms.UserID, ms.TrustServerCertificate));
                // The full-name table and its reverse lookup must map Pgsql back to itself.
                Assert.Equal(DatabaseType.Pgsql, ConnectionFile.DatabaseTypeFullnamesReverseLookup[ConnectionFile.DatabaseTypeFullnames[DatabaseType.Pgsql]]);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void InvalidConnection_ReportsErrors_AndUnreadableFileThrows()
        {
            ConnectionFile connectionFile = new() { DatabaseType = DatabaseType.Pgsql };
            Assert.True(connectionFile.HasErrors);
            // GetErrors returns a List<string> per property, and both required fields are flagged.
            Assert.NotEmpty((List<string>)connectionFile.GetErrors("Server"));
            Assert.NotEmpty((List<string>)connectionFile.GetErrors("Database"));

            connectionFile.Server = "server";
            connectionFile.Database = "gis";
            Assert.False(connectionFile.HasErrors);

            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, "not a connection");
                // Text that is not a connection file makes the reading constructor throw, rather
                // than return an object with errors.
                Assert.ThrowsAny<Exception>(() => new ConnectionFile(path, false));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
