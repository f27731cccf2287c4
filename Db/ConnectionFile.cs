using System.Text.Json;
using Microsoft.Data.SqlClient;
using Npgsql;
using Seldanix.GISquirrel.Pro.Db.Properties;

namespace Seldanix.GISquirrel.Pro.Db
{
    /// <summary>
    /// A connection to one database, kept in a <c>.asq</c> file (JSON; the password is stored as typed).
    /// </summary>
    public class ConnectionFile : ObservableObject
    {
        #region Private Fields

        private string? _file;
        private DatabaseType _databaseType;
        private string? _server;
        private string? _database;
        private AuthenticationType _authenticationType;
        private string? _username;
        private string? _password;
        private bool _trustServerCertificate;
        private SslMode _sslMode = SslMode.Prefer;

        #endregion Private Fields

        #region Constructors

        public ConnectionFile()
        {
        }

        /// <summary>
        /// Reads a connection file.
        /// </summary>
        /// <param name="path">The connection file.</param>
        /// <param name="showErrors">True to show a failure to read the file and keep an empty connection; false to throw.</param>
        public ConnectionFile(string path, bool showErrors = true)
        {
            try
            {
                File = System.IO.Path.GetFullPath(path);
                Content content = JsonSerializer.Deserialize<Content>(System.IO.File.ReadAllText(path))!;
                DatabaseType = content.DatabaseType;
                Server = content.Server;
                Database = content.Database;
                AuthenticationType = content.AuthenticationType;
                Username = content.Username;
                Password = content.Password;
                TrustServerCertificate = content.TrustServerCertificate;
                SslMode = content.SslMode;
            }
            catch (Exception ex) when (showErrors)
            {
                ex.ShowErrorMessage();
            }
        }

        #endregion Constructors

        #region Public Properties

        /// <summary>
        /// The full names of the database types, as shown to the user.
        /// </summary>
        public static IDictionary<DatabaseType, string> DatabaseTypeFullnames { get; } = new Dictionary<DatabaseType, string>
        {
            [DatabaseType.Mssql] = "Microsoft SQL Server",
            [DatabaseType.Pgsql] = "PostgreSQL"
        };

        public static IDictionary<string, DatabaseType> DatabaseTypeFullnamesReverseLookup { get; } = DatabaseTypeFullnames.ToDictionary(kv => kv.Value, kv => kv.Key);

        /// <summary>
        /// The path of the connection file.
        /// </summary>
        public string? File { get => _file; set => SetProperty(ref _file, value); }

        public DatabaseType DatabaseType { get => _databaseType; set => SetProperty(ref _databaseType, value); }

        /// <summary>
        /// The server: SQL Server's <c>server\instance</c> or <c>server,port</c>; PostgreSQL's <c>host</c> or <c>host:port</c>.
        /// </summary>
        public string? Server { get => _server; set => SetProperty(ref _server, value); }

        public string? Database { get => _database; set => SetProperty(ref _database, value); }

        public AuthenticationType AuthenticationType { get => _authenticationType; set => SetProperty(ref _authenticationType, value); }

        public string? Username { get => _username; set => SetProperty(ref _username, value); }

        public string? Password { get => _password; set => SetProperty(ref _password, value); }

        public bool TrustServerCertificate { get => _trustServerCertificate; set => SetProperty(ref _trustServerCertificate, value); }

        /// <summary>
        /// PostgreSQL's SSL mode.
        /// </summary>
        public SslMode SslMode { get => _sslMode; set => SetProperty(ref _sslMode, value); }

        /// <summary>
        /// The ADO.NET connection string (Npgsql for PostgreSQL, SqlClient for SQL Server).
        /// </summary>
        public string ConnectionString
        {
            get
            {
                if (DatabaseType == DatabaseType.Pgsql)
                {
                    return new NpgsqlConnectionStringBuilder { Host = Server, Database = Database, Username = Username, Password = Password, SslMode = SslMode,
                        ["Trust Server Certificate"] = TrustServerCertificate }.ConnectionString;
                }
                SqlConnectionStringBuilder builder = new()
                {
                    DataSource = Server ?? string.Empty,
                    InitialCatalog = Database ?? string.Empty,
                    IntegratedSecurity = AuthenticationType == AuthenticationType.OperatingSystem,
                    TrustServerCertificate = TrustServerCertificate
                };
                if (AuthenticationType == AuthenticationType.SqlServer)
                {
                    builder.UserID = Username ?? string.Empty;
                    builder.Password = Password ?? string.Empty;
                }
                return builder.ConnectionString;
            }
        }

        /// <summary>
        /// The connection string of the plug-in datastore serving this connection's feature classes: the connection file's path.
        /// </summary>
        public string? FeatureClassConnectionString => File;

        #endregion Public Properties

        #region Public Methods

        public void WriteConnectionFile()
        {
            System.IO.File.WriteAllText(File!, JsonSerializer.Serialize(new Content(DatabaseType, Server, Database, AuthenticationType, Username, Password, TrustServerCertificate, SslMode)));
        }

        #endregion Public Methods

        #region Protected Methods

        protected override void PerformValidation()
        {
            if (string.IsNullOrEmpty(Server))
            {
                AddError(Resources.ErrorNoServer, nameof(Server));
            }
            if (string.IsNullOrEmpty(Database))
            {
                AddError(Resources.ErrorNoDatabase, nameof(Database));
            }
        }

        #endregion Protected Methods

        #region Private Types

        private record Content(DatabaseType DatabaseType, string? Server, string? Database, AuthenticationType AuthenticationType, string? Username, string? Password, bool TrustServerCertificate,
            SslMode SslMode = SslMode.Prefer);

        #endregion Private Types
    }
}
