using Npgsql;
using Seldanix.GISquirrel.Pro.Db;
using Xunit;

// The test classes share one server, whose catalog queries fail on a schema another class drops: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Seldanix.GISquirrel.Pro.Tests
{
    /// <summary>
    /// A test against the server of GISQUIRREL_TEST_PG in a schema of its own, with a written connection file to it and its database;
    /// the schema, its metadata rows and the file are removed afterwards.
    /// </summary>
    public abstract class PgsqlTest : IDisposable
    {
        /// <summary>
        /// Read once per test run; a missing variable fails every derived test class at type
        /// initialisation.
        /// </summary>
        protected static readonly string _connectionString = Environment.GetEnvironmentVariable("GISQUIRREL_TEST_PG")
            ?? throw new InvalidOperationException("GISQUIRREL_TEST_PG is not set (run tests/run.sh).");

        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own schema.
        /// </summary>
        protected readonly string _schema = $"gisq_{Guid.NewGuid():N}";
        protected readonly ConnectionFile _connectionFile;
        protected readonly IDatabase _db;

        protected PgsqlTest()
        {
            Sql($"CREATE SCHEMA {_schema}");
            _connectionFile = Connection();
            // Named after the schema so that each test's connection file is unique in the temp
            // directory.
            _connectionFile.File = Path.Combine(Path.GetTempPath(), $"{_schema}.asq");
            _connectionFile.WriteConnectionFile();
            _db = DbFactory.CreateDb(_connectionFile)!;
        }

        public virtual void Dispose()
        {
            File.Delete(_connectionFile.File!);
            // The metadata tables exist only once some test has created them; the DO blocks let
            // their absence (undefined_table) pass so the schema drop still counts as success.
            Sql($@"DROP SCHEMA {_schema} CASCADE;
                DO $$ BEGIN DELETE FROM public.gisquirrel_feature_classes WHERE data_source_schema = '{_schema}'; EXCEPTION WHEN undefined_table THEN END $$;
                DO $$ BEGIN DELETE FROM public.gisquirrel_domains WHERE table_schema = '{_schema}'; EXCEPTION WHEN undefined_table THEN END $$");
        }

        /// <summary>
        /// A connection to the server, as its user or another.
        /// </summary>
        protected static ConnectionFile Connection(string? userName = null)
        {
            NpgsqlConnectionStringBuilder builder = new(_connectionString);
            return new ConnectionFile
            {
                DatabaseType = DatabaseType.Pgsql,
                Server = $"{builder.Host}:{builder.Port}",
                Database = builder.Database,
                Username = userName ?? builder.Username,
                Password = builder.Password
            };
        }

        /// <summary>
        /// Opens its own connection on every call, independent of _db and its settings.
        /// </summary>
        protected static List<T> Rows<T>(string sql, Func<NpgsqlDataReader, T> read)
        {
            using NpgsqlConnection connection = new(_connectionString);
            connection.Open();
            using NpgsqlCommand command = new(sql, connection);
            using NpgsqlDataReader reader = command.ExecuteReader();
            List<T> rows = [];
            while (reader.Read())
            {
                rows.Add(read(reader));
            }
            return rows;
        }

        protected static void Sql(string sql)
        {
            using NpgsqlConnection connection = new(_connectionString);
            connection.Open();
            using NpgsqlCommand command = new(sql, connection);
            command.ExecuteNonQuery();
        }
    }
}
