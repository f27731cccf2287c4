/*
 * A dialog view model for creating or editing an SQL Server connection file. It wraps one
 * ConnectionFile object and exposes its server, authentication mode, credentials, database and
 * file path as bindable properties that raise change notifications. The parameterless constructor
 * starts from the last-used connection file when that file is of the Mssql type, and otherwise
 * from a fresh one. LoadServers lists server instances on a background task. OkCommand test-opens
 * the connection, may ask before overwriting, saves settings, writes the file and raises
 * CloseWindowEvent with it, while CancelCommand raises the same event with null.
 */
using ArcGIS.Desktop.Catalog;
using ArcGIS.Desktop.Core;
using Seldanix.GISquirrel.Pro.Db;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Seldanix.GISquirrel.Pro
{
    internal partial class ConnectionViewModelMssql : ViewModelBase
    {

        #region Members

        /// <summary>
        /// The object being edited; most property setters dereference it without a null check, and
        /// only the Server setter creates it when it is missing.
        /// </summary>
        private ConnectionFile _connectionFile;
        /// <summary>
        /// True only when the current path came from the save dialog, which already asked about
        /// overwriting; the ConnectionFile setter resets it.
        /// </summary>
        private bool _browsedFile;
        /// <summary>
        /// Used as the save dialog's starting folder while no file path is set.
        /// </summary>
        private String _parentDirectory;

        #endregion

        #region Event Handlers

        /// <summary>
        /// The argument is the saved connection file, or null when the dialog was cancelled.
        /// </summary>
        public delegate void CloseWindowEventHandler(ConnectionFile connectionFile);

        public event CloseWindowEventHandler CloseWindowEvent;

        #endregion

        #region Constructors

        /// <summary>
        /// The parent directory may be null, in which case the save dialog opens without a preset
        /// folder.
        /// </summary>
        public ConnectionViewModelMssql(String parentDirectory = null)
        {
            SetDefaults(parentDirectory);
        }

        /// <summary>
        /// Takes the given file as is, without loading settings or applying defaults, and leaves
        /// _parentDirectory null.
        /// </summary>
        public ConnectionViewModelMssql(ConnectionFile file)
        {
            this._connectionFile = file;
        }

        #endregion

        #region Properties

        private String _displayName = Db.Properties.Resources.WindowTitleMssqlConnection;
        public override String DisplayName
        {
            get { return _displayName; }
            protected set { SetProperty(ref _displayName, value, nameof(DisplayName)); }
        }

        public override String WindowTitle
        {
            get { return DisplayName; }
        }

        /// <summary>
        /// Copies the connection file's per-property errors onto this view model, joining several
        /// messages for one property with newlines. An error list returned as any type other than
        /// List&lt;String&gt; is skipped.
        /// </summary>
        protected override void PerformValidation()
        {
            List<String> serverErrors = _connectionFile.GetErrors(nameof(Server)) as List<String>;
            if (serverErrors is not null)
                AddError(String.Join("\n", serverErrors.ToArray()), nameof(Server));

            List<String> databaseErrors = _connectionFile.GetErrors(nameof(Database)) as List<String>;
            if (databaseErrors is not null)
                AddError(String.Join("\n", databaseErrors.ToArray()), nameof(Database));

            // An empty or null path is an error, so OkCommand stays disabled until a file is
            // chosen.
            if (String.IsNullOrEmpty(ConnectionFile))
                AddError(Db.Properties.Resources.ErrorConnectionFilePath, nameof(ConnectionFile));
        }

        public String Server
        {
            get { return _connectionFile?.Server; }
            set 
            {
                // Null or empty input is ignored, so the server can be changed but never cleared
                // through this setter.
                if (String.IsNullOrEmpty(value) is false)
                {
                    if (_connectionFile is null || value != _connectionFile.Server)
                    {
                        // With no file yet, one is created on the first server entry and Windows
                        // authentication is chosen as the default mode.
                        if (_connectionFile is null)
                        {
                            _connectionFile = new ConnectionFile();
                            _connectionFile.Server = value;
                            WindowsAuthentication = true;

                            OnPropertyChanged(nameof(Server));
                            OnPropertyChanged(nameof(Password));
                            OnPropertyChanged(nameof(Database));
                        }
                        else
                        {
                            _connectionFile.Server = value;
                            // Changing the server clears the database, so a name picked on the
                            // previous server is not kept.
                            _connectionFile.Database = null;

                            OnPropertyChanged(nameof(Server));
                            OnPropertyChanged(nameof(Database));
                        }
                    }
                }
            }
        }

        private List<String> _servers = new List<String>();
        public String[] Servers
        {
            get
            {
                return _servers.ToArray();
            }
        }

        public ICommand LoadServersCommand
        {
            get
            {
                // Each read of the property builds a new command instance.
                return new RelayCommand(async o =>
                {
                    await LoadServers();
                });
            }
        }

        private async Task LoadServers()
        {
            // Runs only while the list is empty, so the first successful lookup is reused
            // afterwards.
            if (_servers is null || _servers.Any() == false)
            {
                try
                {
                    this.WindowCursor = Cursors.Wait;
                    if (_servers is null)
                        _servers = new List<String>();

                    SqlBrowserClient client = new SqlBrowserClient();
                    // Exceptions from GetInstances are swallowed inside the task, so a failed
                    // lookup ends with whatever Instances holds rather than reaching the catch
                    // below.
                    await Task.Run(() => 
                    {
                        try
                        {
                            client.GetInstances();
                        }
                        catch { }
                    })
                    .ContinueWith(t =>
                    {
                        if (t.IsCompletedSuccessfully)
                        {
                            lock (_servers)
                            {
                                // Each entry is formatted as server and instance joined by a
                                // backslash, for example server HOST with instance SQLEXPRESS
                                // gives "HOST\SQLEXPRESS".
                                _servers = client.Instances?.Select(si => si.ServerName + "\\" + si.InstanceName).ToList();
                            }
                        }
                    });

                    // Raised after the list is replaced so bindings read the new array.
                    OnPropertyChanged(nameof(Servers));
                }
                catch (Exception exc)
                {
                    if (_window is not null)
                        _window.Cursor = Cursors.Arrow;
                    MapHelpers.ShowMessageBox("SQL Server responded with an error:\n" + exc.Message, null, MessageBoxButton.OK, MessageBoxImage.Error);
                    _servers = new List<string>();
                }
                finally
                {
                    // The wait cursor is reset and the window brought back to the front only when
                    // a window is attached.
                    if (_window is not null)
                    {
                        WindowCursor = Cursors.Arrow;
                        _window.Activate();
                    }
                }
            }
        }

        public Boolean TrustServerCertificate
        {
            get
            {
                // Reads false while no connection file exists; the setter, by contrast, requires
                // one.
                return (_connectionFile?.TrustServerCertificate ?? false);
            }
            set
            {
                if (value != _connectionFile.TrustServerCertificate)
                {
                    _connectionFile.TrustServerCertificate = value;
                    OnPropertyChanged(nameof(TrustServerCertificate));
                }
            }
        }

        public Boolean WindowsAuthentication
        {
            get
            {
                // Reports true when no file exists or for any authentication type other than
                // SqlServer, so it is the exact complement of SqlServerAuthentication.
                return (_connectionFile is null || _connectionFile.AuthenticationType != AuthenticationType.SqlServer);
            }
            set
            {
                if (value)
                    _connectionFile.AuthenticationType = AuthenticationType.OperatingSystem;
                else
                    _connectionFile.AuthenticationType = AuthenticationType.SqlServer;
                // Both mode flags and Username are raised, so bindings on the credential fields
                // refresh whenever the mode changes.
                OnPropertyChanged(nameof(WindowsAuthentication));
                OnPropertyChanged(nameof(SqlServerAuthentication));
                OnPropertyChanged(nameof(Username));
            }
        }

        public Boolean SqlServerAuthentication
        {
            get
            {
                return (_connectionFile is not null && _connectionFile.AuthenticationType == AuthenticationType.SqlServer);
            }
            set
            {
                // Delegates to WindowsAuthentication, so both flags always stay in sync through
                // one stored value.
                WindowsAuthentication = !value;
                OnPropertyChanged(nameof(SqlServerAuthentication));
                OnPropertyChanged(nameof(WindowsAuthentication));
                OnPropertyChanged(nameof(Username));
            }
        }

        public String Username
        {
            get
            {
                return _connectionFile?.Username;
            }
            set
            {
                if (value != _connectionFile.Username)
                {
                    _connectionFile.Username = value;
                    OnPropertyChanged(nameof(Username));
                }
            }
        }

        public String Password
        {
            get
            {
                return _connectionFile?.Password;
            }
            set
            {
                if (value != _connectionFile.Password)
                {
                    _connectionFile.Password = value;
                    OnPropertyChanged(nameof(Password));
                }
            }
        }

        public String Database
        {
            get
            {
                return _connectionFile?.Database;
            }
            set
            {
                // Null or empty names are ignored, just as in the Server setter.
                if (String.IsNullOrEmpty(value) is false && value != _connectionFile.Database)
                {
                    _connectionFile.Database = value;
                    OnPropertyChanged(nameof(Database));
                }
            }
        }

        private List<String> _databases = new List<String>();
        public String[] Databases
        {
            get
            {
                return _databases.ToArray();
            }
        }

        public ICommand LoadDatabasesCommand
        {
            get
            {
                // Unlike LoadServersCommand, this command calls LoadDatabases without awaiting
                // anything.
                return new RelayCommand(param =>
                {
                    LoadDatabases();
                });
            }
        }

        public String ConnectionFile
        {
            get
            {
                return _connectionFile?.File;
            }
            set
            {
                // Any assignment, typed or browsed, first marks the path as not browsed;
                // FileCommand restores the flag after assigning.
                _browsedFile = false;
                try
                {
                    // Relative paths are resolved against the current directory, for example
                    // "conn.asq" becomes a full path under it. A path that GetFullPath rejects is
                    // stored as null, which PerformValidation then reports.
                    _connectionFile.File = String.IsNullOrEmpty(value) ? value : Path.GetFullPath(value);
                    OnPropertyChanged(nameof(ConnectionFile));
                }
                catch
                {
                    _connectionFile.File = null;
                    OnPropertyChanged(nameof(ConnectionFile));
                }
            }
        }

        public ICommand FileCommand
        {
            get
            {
                return new RelayCommand(param =>
                {
                    BrowseProjectFilter filter = new BrowseProjectFilter();
                    filter.BrowsingFilesMode = true;
                    filter.FileExtension = ".asq";
                    // The filter name is the resource text followed by " (*.asq)".
                    filter.Name = Db.Properties.Resources.FileTypeConnectionFile + " (*" + filter.FileExtension + ")";

                    SaveItemDialog dialog = new SaveItemDialog()
                    {
                        Title = Db.Properties.Resources.WindowTitleBrowseConnectionFileSave,
                        BrowseFilter = filter,
                        OverwritePrompt = true,
                        DefaultExt = filter.FileExtension
                    };
                    // Opens at the current file when one is set, and otherwise at the parent
                    // directory.
                    if (String.IsNullOrEmpty(_connectionFile?.File))
                        dialog.InitialLocation = _parentDirectory;
                    else
                        dialog.InitialLocation = _connectionFile.File;

                    if (dialog.ShowDialog() is true && String.IsNullOrEmpty(dialog.FilePath) is false)
                    {
                        ConnectionFile = dialog.FilePath;
                        // Set after the assignment, because the ConnectionFile setter clears this
                        // flag.
                        _browsedFile = true;
                    }
                });
            }
        }

        public ICommand OkCommand
        {
            get
            {
                return new RelayCommand(param =>
                {
                    try
                    {
                        using DbConnection conn = new SqlConnection(_connectionFile.ConnectionString);
                        // Opening and closing the connection checks that the settings work; a
                        // failure skips all saving and goes to the error message below.
                        conn.Open();
                        conn.Close();
                        _connectionFile.DatabaseType = DatabaseType.Mssql;

                        // A path that was not chosen through the save dialog can trigger an
                        // overwrite prompt. Answering No runs CancelCommand, so the window closes
                        // with null and nothing is written.
                        if (_browsedFile is false && _connectionFile.Equals(_connectionFile.File) == false &&
                            MapHelpers.ShowMessageBox(String.Format(Db.Properties.Resources.PromptOverwriteFile, _connectionFile.File),
                            null, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                        {
                            CancelCommand?.Execute(null);
                        }
                        else
                        {
                            // The type and path are stored in settings, so the next parameterless
                            // construction starts from this file.
                            Db.Properties.Settings.Default.LastUsedDatabaseType = Enum.GetName(typeof(DatabaseType), _connectionFile.DatabaseType);
                            Db.Properties.Settings.Default.LastUsedConnectionFile = _connectionFile.File;
                            Db.Properties.Settings.Default.Save();

                            _connectionFile.WriteConnectionFile();
                            CloseWindowEvent?.Invoke(_connectionFile);
                        }
                    }
                    catch (Exception exc)
                    {
                        MapHelpers.ShowErrorMessage(exc);
                    }
                    finally { }
                },
                param =>
                {
                    // Enabled only when both the connection file and this view model report no
                    // errors. A null file makes the comparison false, which disables the command.
                    return _connectionFile?.HasErrors == false && !HasErrors;
                });
            }
        }

        public ICommand CancelCommand
        {
            get
            {
                return new RelayCommand(param =>
                {
                    CloseWindowEvent?.Invoke(null);
                });
            }
        }

        #endregion

        #region Methods

        private void SetDefaults(String parentDirectory)
        {
            try
            {
                this._parentDirectory = parentDirectory;
                // A missing settings file leaves _connectionFile null, and a file of another
                // database type falls back to a fresh object.
                if (File.Exists(Db.Properties.Settings.Default.LastUsedConnectionFile))
                {
                    ConnectionFile connectionFile = new ConnectionFile(Db.Properties.Settings.Default.LastUsedConnectionFile, false);
                    if (connectionFile.DatabaseType == DatabaseType.Mssql)
                        _connectionFile = connectionFile;
                    else
                        InitializeConnectionFile();
                }
            }
            catch (Exception) { }
            // Runs even after an exception while reading the last-used file, so the view model
            // always ends up with a connection file.
            InitializeConnectionFile();
        }

        private void InitializeConnectionFile()
        {
            // Keeps any file already loaded and creates a new Mssql file with operating-system
            // authentication only when none exists.
            if (_connectionFile is null)
            {
                _connectionFile = new ConnectionFile();
                _connectionFile.DatabaseType = DatabaseType.Mssql;
                _connectionFile.AuthenticationType = AuthenticationType.OperatingSystem;
            }
        }

        #endregion

    }
}
