/*
 * Lists every map layer as an ImportDataset row, lets the user pick the target database (the last
 * used connection file, an opened .asq file or a new connection) and, on OK, imports the ticked
 * layers one after another through an ImportViewModel. _connectionFile and _db are set only by
 * SetDatabase, so the commands and validation depend on that call having succeeded. While
 * BulkImport runs, Importing is true and every command is disabled. The layers go in either
 * separately or in one transaction that is committed or rolled back at the end. CloseWindowEvent
 * then tells the owner what was imported and where.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ArcGIS.Desktop.Catalog;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using Seldanix.GISquirrel.Pro.Db;
using Seldanix.GISquirrel.Pro.Db.Properties;

namespace Seldanix.GISquirrel.Pro
{
    /// <summary>
    /// View model of the bulk import window: imports the chosen map layers into the chosen database by bulk copy, optionally in one transaction.
    /// </summary>
    internal class BulkImportViewModel : ViewModelBase
    {
        #region Private Fields

        private string _displayName = Resources.WindowTitleBulkImport;

        /// <summary>
        /// Set together with _db, and only after the database passed the metadata table check, so
        /// both are null or both are set.
        /// </summary>
        private ConnectionFile _connectionFile;

        private IDatabase _db;

        private bool _transactions;

        /// <summary>
        /// Read directly by the CanExecute of every command, so the whole window is locked for the
        /// length of a BulkImport.
        /// </summary>
        private bool _importing;

        #endregion Private Fields

        #region Public Constructors

        /// <param name="connectionFile">The database to import into; null for the last used one.</param>
        public BulkImportViewModel(ConnectionFile connectionFile)
        {
            // Each layer starts unticked, and its feature class name defaults to the layer name;
            // the user can edit that name in the grid.
            ImportDatasets = new(GISquirrelHelpers.GetAllLayers().Select(fl => new ImportDataset { Layer = fl, FeatureClassName = fl.Name }));

            string lastUsed = Db.Properties.Settings.Default.LastUsedConnectionFile;
            // With no connection passed in, the last used file is reopened only if it still exists
            // on disk. Otherwise no database is chosen, OK stays disabled and validation reports
            // the missing database.
            connectionFile ??= File.Exists(lastUsed) ? new ConnectionFile(lastUsed) : null;
            if (connectionFile != null)
            {
                SetDatabase(connectionFile);
            }
        }

        #endregion Public Constructors

        #region Public Events

        /// <param name="importDatasets">The datasets imported, or null if cancelled.</param>
        /// <param name="connFile">The database imported into.</param>
        /// <param name="db">The database imported into.</param>
        public delegate void CloseWindowEventHandler(List<ImportDataset> importDatasets, ConnectionFile? connFile, IDatabase? db);

        /// <summary>
        /// Cancel raises it with three nulls; OK raises it with the ticked datasets even when some
        /// failed to import.
        /// </summary>
        public event CloseWindowEventHandler CloseWindowEvent;

        #endregion Public Events

        #region Public Properties

        public override string DisplayName
        {
            get => _displayName;
            protected set => SetProperty(ref _displayName, value, nameof(DisplayName));
        }

        public override string WindowTitle => DisplayName;

        public ObservableCollection<ImportDataset> ImportDatasets { get; }

        public string Database => _connectionFile?.File;

        /// <summary>
        /// Whether all datasets are imported in one transaction, so that either all or none are.
        /// </summary>
        public bool Transactions
        {
            get => _transactions;
            set => SetProperty(ref _transactions, value, nameof(Transactions));
        }

        public bool Importing
        {
            get => _importing;
            private set => SetProperty(ref _importing, value, nameof(Importing));
        }

        public ICommand OpenConnectionCommand => new RelayCommand(param =>
        {
            var openItemDialog = new OpenItemDialog()
            {
                Title = Resources.WindowTitleBrowseConnectionFileOpen,
                BrowseFilter = new BrowseProjectFilter()
                {
                    BrowsingFilesMode = true,
                    FileExtension = ".asq",
                    Name = $"{Resources.FileTypeConnectionFile} (*.asq)"
                },
                MultiSelect = false
            };

            // Only a single item with a non-empty path is accepted; any other dialog outcome
            // leaves the current database unchanged.
            if (openItemDialog.ShowDialog() == true && openItemDialog.Items.Count == 1 && !string.IsNullOrEmpty(openItemDialog.Items.First().Path))
            {
                SetDatabase(new ConnectionFile(openItemDialog.Items.First().Path));
            }
        }, param => !_importing);

        public ICommand NewConnectionCommand => new RelayCommand(param =>
        {
            var connectionFile = SelectDatabase.GetDatabaseConnection(Window);
            if (connectionFile != null)
            {
                SetDatabase(connectionFile);
            }
        }, param => !_importing);

        /// <summary>
        /// Enabled only when not importing, a database is set, at least one layer is ticked and
        /// every ticked layer has a non-blank feature class name.
        /// </summary>
        public ICommand OkCommand => new RelayCommand(async param =>
        {
            var datasets = ImportDatasets.Where(ds => ds.Import).ToList();
            await BulkImport(datasets);
            CloseWindowEvent?.Invoke(datasets, _connectionFile, _db);
        }, param => !_importing && _db != null && ImportDatasets.Any(ds => ds.Import) && ImportDatasets.All(ds => !ds.Import || !string.IsNullOrWhiteSpace(ds.FeatureClassName)));

        public ICommand CancelCommand => new RelayCommand(param => CloseWindowEvent?.Invoke(null, null, null), param => !_importing);

        #endregion Public Properties

        #region Protected Methods

        protected override void PerformValidation()
        {
            if (_db == null)
            {
                AddError(Resources.ErrorImportNoDatabase, nameof(Database));
            }
        }

        #endregion Protected Methods

        #region Private Methods

        private void SetDatabase(ConnectionFile connectionFile)
        {
            try
            {
                var db = DbFactory.CreateDb(connectionFile);
                // A null database from the factory, or a failed check, shows a toast and keeps the
                // previously chosen database; only exceptions reach the message box below.
                if (db?.CheckMetadataTable(true) == true)
                {
                    _connectionFile = connectionFile;
                    _db = db;
                    // Saved so the constructor can reopen this connection the next time the window
                    // opens.
                    Db.Properties.Settings.Default.LastUsedDatabaseType = Enum.GetName(typeof(DatabaseType), connectionFile.DatabaseType);
                    Db.Properties.Settings.Default.LastUsedConnectionFile = connectionFile.File;
                    Db.Properties.Settings.Default.Save();
                    OnPropertyChanged(nameof(Database));
                }
                else
                {
                    MapHelpers.ShowErrorToast(string.Format(Resources.ErrorConnectionFile, connectionFile.File));
                }
            }
            catch (Exception ex)
            {
                ex.ShowErrorMessage();
            }
        }

        /// <summary>
        /// Imports the datasets by bulk copy, each in a transaction of its own or all in one; shows the errors.
        /// </summary>
        private async Task BulkImport(List<ImportDataset> datasets)
        {
            Importing = true;
            var errors = new List<string>();
            // One importer is reused for every dataset, so its ErrorList and ProgressText are read
            // right after each ImportLayer call; it is disposed in the finally block.
            var importer = new ImportViewModel(_db, null, false);
            // True when the import itself opens the connection. In one-transaction mode the
            // connection is then closed afterwards, and a connection the caller already had open
            // is left open.
            var closeConnection = _db.ConnectionState != ConnectionState.Open;
            MapHelpers.ShowProgressDialog(Resources.ProgressMessageImporting);
            try
            {
                // Falls back to the global default schema (dbo on SQL Server) when the user's
                // default schema is empty.
                var schema = _db.UserDefaultSchema;
                if (string.IsNullOrEmpty(schema))
                {
                    schema = _db.GlobalDefaultSchema;
                }

                foreach (var dataset in datasets)
                {
                    var tableInfo = await CreateTableInfo(dataset, schema);
                    // A dataset counts as failed when ImportLayer returns false or leaves entries
                    // in ErrorList. The message is the joined error list, or else the progress
                    // text.
                    if (!await importer.ImportLayer(_connectionFile, _db, ImportMethod.All, tableInfo, dataset.Layer, null, false, true, false, !_transactions) || importer.ErrorList?.Count > 0)
                    {
                        errors.Add(importer.ErrorList?.Count > 0 ? string.Join("\n", importer.ErrorList) : importer.ProgressText);
                        // In one-transaction mode the first failure stops the loop. For example,
                        // with three datasets where the second fails, the third is never tried and
                        // the rollback below also undoes the first.
                        if (_transactions)
                        {
                            break;
                        }
                    }
                }

                if (_transactions)
                {
                    // Commits only when every dataset went in without an error, so the import
                    // takes effect entirely or not at all.
                    if (errors.Count == 0)
                    {
                        _db.CommitTransaction();
                    }
                    else
                    {
                        _db.RollbackTransaction();
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception also rolls back the shared transaction. Its message joins the
                // others instead of escaping, so the caller still gets CloseWindowEvent.
                if (_transactions)
                {
                    _db.RollbackTransaction();
                }

                errors.Add(ex.Message);
            }
            finally
            {
                if (_transactions && closeConnection)
                {
                    _db.CloseConnection();
                }

                // In the finally block so the progress dialog is hidden and the commands are
                // re-enabled even after an exception.
                MapHelpers.HideProgressDialog();
                importer.Dispose();
                Importing = false;
            }

            // All failures are shown in one box, separated by blank lines, only after the progress
            // dialog is gone.
            if (errors.Count > 0)
            {
                string.Join("\n\n", errors).ShowMessageBox(null, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None, Window);
            }
        }

        /// <summary>
        /// The feature class a dataset becomes, under the name the user gave it.
        /// </summary>
        private Task<GISquirrelTableInfo> CreateTableInfo(ImportDataset dataset, string schema)
        {
            // GetFeatureClass has to run on the ArcGIS Pro main CIM thread, hence QueuedTask.Run.
            // The user's name is trimmed, so surrounding spaces never reach the table name.
            return QueuedTask.Run(() => GISquirrelProjectItem.NewTableInfo(_db, _connectionFile, dataset.Layer.GetFeatureClass(), dataset.FeatureClassName.Trim(), schema));
        }

        #endregion Private Methods

        #region Public Classes

        /// <summary>
        /// A map layer offered for import and the name of the feature class it becomes.
        /// </summary>
        public class ImportDataset
        {
            /// <summary>
            /// Whether the layer is imported.
            /// </summary>
            public bool Import { get; set; }

            public FeatureLayer Layer { get; init; }

            public string Name => Layer.Name;

            public string FeatureClassName { get; set; }
        }

        #endregion Public Classes
    }
}
