/*
 * Edits a single PostgreSQL ConnectionFile instance through bound properties. Host and port share
 * its Server value as host:port. Validation copies the file's errors onto the view's property
 * names. OK opens a test connection, then stores the last-used settings, writes the file and
 * raises CloseWindowEvent with it. Cancel raises the event with null.
 */
using ArcGIS.Desktop.Catalog;
using ArcGIS.Desktop.Core;
using Npgsql;
using Seldanix.GISquirrel.Pro.Db;
using System.IO;
using System.Windows;
using System.Windows.Input;
using DbResources = Seldanix.GISquirrel.Pro.Db.Properties.Resources;

namespace Seldanix.GISquirrel.Pro
{
    /// <summary>
    /// View model of the PostgreSQL connection window: host, port, user name, password, database and the connection file to save.
    /// </summary>
    internal class ConnectionViewModelPgsql : ViewModelBase
    {
        #region Members

        /// <summary>
        /// Holds every unsaved value of the window; each bound property reads and writes it
        /// directly.
        /// </summary>
        private readonly ConnectionFile _connectionFile;
        /// <summary>
        /// Is true only while the path comes from the save dialog, which has already asked about
        /// overwriting. Typing a path resets it, so OK asks again.
        /// </summary>
        private bool _browsedFile;
        private string _displayName = DbResources.WindowTitlePgsqlConnection;

        #endregion

        #region Event Handlers

        /// <summary>
        /// Uses the SQL Server view model's delegate type. The argument is the saved connection, or
        /// null on cancel.
        /// </summary>
        public event ConnectionViewModelMssql.CloseWindowEventHandler? CloseWindowEvent;

        #endregion

        #region Constructors

        /// <param name="file">The connection to edit; null for a new one, which starts from the last used PostgreSQL connection.</param>
        public ConnectionViewModelPgsql(ConnectionFile? file = null)
        {
            // A new connection starts from the last used connection file; a missing or unreadable
            // file is ignored.
            if (file is null)
            {
                try
                {
                    file = new ConnectionFile(Db.Properties.Settings.Default.LastUsedConnectionFile, false);
                }
                catch { }
            }
            // A file of another type, such as a last-used SQL Server connection, is replaced by an
            // empty PostgreSQL connection, so this window never edits a file of another type.
            _connectionFile = file?.DatabaseType == DatabaseType.Pgsql ? file : new ConnectionFile { DatabaseType = DatabaseType.Pgsql };
        }

        #endregion

        #region Properties

        public override string DisplayName
        {
            get => _displayName;
            protected set => SetProperty(ref _displayName, value);
        }

        public override string WindowTitle => DisplayName;

        protected override void PerformValidation()
        {
            // The connection file validates Server, and its errors are shown on Host because the
            // view has no Server field.
            if (_connectionFile.GetErrors(nameof(Db.ConnectionFile.Server)) is List<string> serverErrors)
                AddError(string.Join("\n", serverErrors), nameof(Host));

            // nameof(Database) gives the string "Database", which is also the connection file's
            // property name.
            if (_connectionFile.GetErrors(nameof(Database)) is List<string> databaseErrors)
                AddError(string.Join("\n", databaseErrors), nameof(Database));

            if (string.IsNullOrEmpty(ConnectionFile))
                AddError(DbResources.ErrorConnectionFilePath, nameof(ConnectionFile));
        }

        /// <summary>
        /// The host; the connection file keeps it with the port as <c>host:port</c>.
        /// </summary>
        public string? Host
        {
            // "pg:5433" gives "pg"; a server without a colon is returned whole.
            get => _connectionFile.Server?.Split(':')[0];
            set
            {
                // Writes back with the current port, so changing the host keeps the port.
                SetServer(value, Port);
                OnPropertyChanged(nameof(Host));
            }
        }

        public string? Port
        {
            // ElementAtOrDefault yields null when there is no colon, so "pg" has no port.
            get => _connectionFile.Server?.Split(':').ElementAtOrDefault(1);
            set
            {
                SetServer(Host, value);
                OnPropertyChanged(nameof(Port));
            }
        }

        /// <summary>
        /// Npgsql's SSL modes.
        /// </summary>
        public SslMode[] SslModes => Enum.GetValues<SslMode>();

        public SslMode SslMode
        {
            get => _connectionFile.SslMode;
            set
            {
                _connectionFile.SslMode = value;
                OnPropertyChanged(nameof(SslMode));
            }
        }

        public bool TrustServerCertificate
        {
            get => _connectionFile.TrustServerCertificate;
            set
            {
                _connectionFile.TrustServerCertificate = value;
                OnPropertyChanged(nameof(TrustServerCertificate));
            }
        }

        public string? Username
        {
            get => _connectionFile.Username;
            set
            {
                _connectionFile.Username = value;
                OnPropertyChanged(nameof(Username));
            }
        }

        public string? Password
        {
            get => _connectionFile.Password;
            set
            {
                _connectionFile.Password = value;
                OnPropertyChanged(nameof(Password));
            }
        }

        public string? Database
        {
            get => _connectionFile.Database;
            set
            {
                _connectionFile.Database = value;
                OnPropertyChanged(nameof(Database));
            }
        }

        public string? ConnectionFile
        {
            get => _connectionFile.File;
            set
            {
                _browsedFile = false;
                // A relative path is made absolute against the process's current directory; null
                // or empty is stored as it is.
                _connectionFile.File = string.IsNullOrEmpty(value) ? value : Path.GetFullPath(value);
                OnPropertyChanged(nameof(ConnectionFile));
            }
        }

        /// <summary>
        /// Each read of the property builds a new command object.
        /// </summary>
        public ICommand FileCommand => new RelayCommand(param =>
        {
            SaveItemDialog dialog = new SaveItemDialog
            {
                Title = DbResources.WindowTitleBrowseConnectionFileSave,
                BrowseFilter = new BrowseProjectFilter { BrowsingFilesMode = true, FileExtension = ".asq", Name = DbResources.FileTypeConnectionFile + " (*.asq)" },
                OverwritePrompt = true,
                DefaultExt = ".asq",
                InitialLocation = _connectionFile.File
            };
            // Cancelling the dialog or getting an empty path leaves the file unchanged.
            if (dialog.ShowDialog() == true && !string.IsNullOrEmpty(dialog.FilePath))
            {
                ConnectionFile = dialog.FilePath;
                // Must follow the assignment, because the ConnectionFile setter clears the flag.
                _browsedFile = true;
            }
        });

        /// <summary>
        /// Tests the connection, then saves the connection file (asking before overwriting a file not chosen by browsing).
        /// </summary>
        public ICommand OkCommand => new RelayCommand(param =>
        {
            // The command can run only when the connection file has no errors and has a path, as
            // its second lambda requires.
            try
            {
                // Opening the connection is the test. A failure goes to the catch, so nothing is
                // saved and the window stays open.
                using (NpgsqlConnection connection = new NpgsqlConnection(_connectionFile.ConnectionString))
                {
                    connection.Open();
                }
                // The prompt appears only for a typed path to an existing file. Answering No
                // leaves the window open with nothing saved.
                if (_browsedFile || !File.Exists(_connectionFile.File) ||
                    MapHelpers.ShowMessageBox(string.Format(DbResources.PromptOverwriteFile, _connectionFile.File), null, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
                {
                    // The settings are saved first; the constructor of a later new window reads
                    // LastUsedConnectionFile.
                    Db.Properties.Settings.Default.LastUsedDatabaseType = nameof(DatabaseType.Pgsql);
                    Db.Properties.Settings.Default.LastUsedConnectionFile = _connectionFile.File!;
                    Db.Properties.Settings.Default.Save();

                    _connectionFile.WriteConnectionFile();
                    CloseWindowEvent?.Invoke(_connectionFile);
                }
            }
            catch (Exception ex)
            {
                ex.ShowErrorMessage();
            }
        }, param => !_connectionFile.HasErrors && !string.IsNullOrEmpty(_connectionFile.File));

        /// <summary>
        /// The null-forgiving operator passes null through the non-nullable parameter to mark a
        /// cancel.
        /// </summary>
        public ICommand CancelCommand => new RelayCommand(param => CloseWindowEvent?.Invoke(null!));

        #endregion

        #region Methods

        private void SetServer(string? host, string? port)
        {
            // ("pg", "") stores "pg", and ("pg", "5433") stores "pg:5433".
            _connectionFile.Server = string.IsNullOrEmpty(port) ? host : $"{host}:{port}";
        }

        #endregion
    }
}
