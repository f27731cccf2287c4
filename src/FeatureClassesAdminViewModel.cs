/*
 * Provides the view model for a dialog that lists the feature classes registered in a GISquirrel
 * database and lets the user create, edit, delete, report on, integrity-check and add them to the
 * active map. A database is opened by TryOpenDatabase from a connection file, which sets the
 * shared _connectionFile that nearly every command checks before it runs. Each data operation asks
 * DbFactory for a fresh database object, changes the database, and then calls
 * LoadFeatureClassesAsync to rebuild FeatureClasses. Map layer lookups run on the ArcGIS Pro
 * queued thread and collect GISquirrel layer names into _gisquirrelMapLayers. UI selection arrives
 * through Selection and is mirrored into SelectedFeatureClasses, which drives command
 * availability.
 */
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Catalog;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using Seldanix.GISquirrel.Pro.Db;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Seldanix.GISquirrel.Pro
{
    internal class FeatureClassesAdminViewModel : ViewModelBase
    {
        #region Fields

        private string _displayName;
        /// <summary>
        /// Connection file of the open database; null when none could be opened, which disables
        /// every command whose predicate checks it.
        /// </summary>
        private ConnectionFile _connectionFile;
        /// <summary>
        /// Set together with _connectionFile by TryOpenDatabase, but the commands here build a
        /// fresh database object through DbFactory for each operation instead of reusing this one.
        /// </summary>
        private IDatabase _db;
        private ObservableCollection<object> _selection;
        /// <summary>
        /// List copy of the UI selection, rebuilt by SelectionCollectionChanged on every change to
        /// Selection.
        /// </summary>
        private List<GISquirrelTableInfo> _selectedFeatureClasses;
        /// <summary>
        /// Names of the feature classes behind GISquirrel layers found in any map of the current
        /// project; it holds names only, with no connection, and matching against it uses the set's
        /// default case-sensitive string comparison.
        /// </summary>
        private HashSet<string> _gisquirrelMapLayers;
        /// <summary>
        /// Becomes true after a successful update or delete, and is reset to false by
        /// PopulateMapLayerList and when a new database is created.
        /// </summary>
        private bool _editsMade;

        #endregion

        #region Events

        public delegate void CloseWindowEventHandler();
        /// <summary>
        /// Raised only by OkCommand; closing the window is left to whoever subscribes.
        /// </summary>
        public event CloseWindowEventHandler CloseWindowEvent;

        #endregion

        #region Constructors

        /// <summary>
        /// Tries the passed connection file first and falls back to the last used one from
        /// settings; if neither opens, _connectionFile stays null and the commands stay disabled.
        /// Loading then starts without being awaited, and the map layer scan is chained to run
        /// after the load task ends, whether or not it succeeded.
        /// </summary>
        public FeatureClassesAdminViewModel(ConnectionFile connFile = null)
        {
            _displayName = "GISquirrel database feature class administration";
            _gisquirrelMapLayers = new HashSet<string>();
            FeatureClasses = new ObservableCollection<GISquirrelTableInfo>();

            // A null connFile gives a null path, and TryOpenDatabase returns false for it because
            // File.Exists is false for null, so the fallback runs.
            if(!TryOpenDatabase(connFile?.File))
            {
                TryOpenDatabase(Db.Properties.Settings.Default.LastUsedConnectionFile);
            }

            // Do not await.
            _initialization = LoadFeatureClassesAsync().ContinueWith(t => PopulateMapLayerList());
        }

        #endregion

        #region Properties

        public override string DisplayName { get => _displayName; protected set => SetProperty(ref _displayName, value); }

        public override string WindowTitle => DisplayName;

        #region Validation

        protected override void PerformValidation() { }

        #endregion
        
        /// <summary>
        /// Path of the open connection file, or null when no database is open; the open-database
        /// commands raise a change for it by name after switching.
        /// </summary>
        public string Database => _connectionFile?.File;

        public ObservableCollection<GISquirrelTableInfo> FeatureClasses { get; }

        /// <summary>
        /// Replaced as a whole list, never changed in place, so the equality check in SetProperty
        /// sees every new selection.
        /// </summary>
        public List<GISquirrelTableInfo> SelectedFeatureClasses
        {
            get { return _selectedFeatureClasses; }
            set
            {
                // The command properties build a new RelayCommand on each read, so raising their
                // change makes bindings fetch a fresh command and re-evaluate whether it can run
                // for the new selection.
                if (SetProperty(ref _selectedFeatureClasses, value))
                {
                    OnPropertyChanged("SelectedEditingGroup");
                    OnPropertyChanged("AddToMapCommand");
                    OnPropertyChanged("AddEditingGroupToMapCommand");
                }
            }
        }

        /// <summary>
        /// Bound to the UI's selected items; the setter keeps exactly one CollectionChanged
        /// subscription, on the current collection.
        /// </summary>
        public ObservableCollection<object> Selection
        {
            get => _selection;
            set
            {
                var hookupCollectionChanged = false;
                // Only a different collection instance leads to a resubscribe; assigning the same
                // instance again changes nothing.
                if (!ReferenceEquals(value, _selection))
                {
                    if (_selection != null)
                    {
                        _selection.CollectionChanged -= SelectionCollectionChanged;
                    }

                    hookupCollectionChanged = true;
                }

                // With a null value the old handler is removed but nothing is hooked up, and
                // SelectedFeatureClasses keeps its last list.
                if (SetProperty(ref _selection, value) && hookupCollectionChanged && _selection != null)
                {
                    _selection.CollectionChanged += SelectionCollectionChanged;
                    // A synthetic Reset syncs SelectedFeatureClasses at once; for example a new
                    // collection that already holds two items yields a two-item list without
                    // waiting for a change event.
                    SelectionCollectionChanged(_selection, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                }
            }
        }

        /// <summary>
        /// Editing group of the single selected feature class; null when zero or more than one are
        /// selected.
        /// </summary>
        public string SelectedEditingGroup
        {
            get
            {
                if (SelectedFeatureClasses?.Count == 1)
                { 
                    return SelectedFeatureClasses[0].EditingGroup;
                }

                return null;
            }
        }

        #endregion

        #region Command Properties

        /// <summary>
        /// Opens the feature class window modally in new-class mode and, when it closes with a
        /// result, inserts that class unless the name is already taken, then reloads the list.
        /// </summary>
        public ICommand NewCommand => new RelayCommand((param) =>
        {
            try
            {
                ShowWaitCursor();

                var window = new FeatureClassWindow()
                {
                    Owner = Window ?? Application.Current.MainWindow
                };

                var viewModel = new FeatureClassViewModel(WindowType.NewFeatureClass, _connectionFile);
                window.DataContext = viewModel;

                FeatureClassViewModel.CloseEditWindowEventHandler handler = null;
                // The handler removes itself first, so it runs once per window even though it is
                // created per command run.
                handler = new FeatureClassViewModel.CloseEditWindowEventHandler(async (originalFeatureClassName, tbi) =>
                {
                    viewModel.CloseFeatureClassEditWindow -= handler;

                    window.Close();
                    window = null;
                    viewModel.Dispose();
                    viewModel = null;

                    try
                    {
                        // A null result skips the insert, but the list is still reloaded after the
                        // try block.
                        if (tbi != null)
                        {
                            var db = DbFactory.CreateDb(_connectionFile);

                            if (db != null)
                            {
                                // Any existing class with this name blocks the insert; the user
                                // gets an informational message and the database is left as it
                                // was.
                                if (db.CountFeatureClass(tbi) > 0)
                                {
                                    _ = MapHelpers.ShowMessageBox(string.Format(Db.Properties.Resources.MessageDuplicateFeatureClassName, tbi.Name), Db.Properties.Resources.ApplicationName,
                                        MessageBoxButton.OK, MessageBoxImage.Information);
                                }
                                else
                                {
                                    db.InsertFeatureClass(tbi);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        MapHelpers.ShowErrorMessage(e);
                    }
                    
                    // The reload runs even after an error message, so the list shows the database
                    // as it is after the attempt.
                    await LoadFeatureClassesAsync();
                });

                viewModel.CloseFeatureClassEditWindow += handler;
                _ = window.ShowDialog();
            }
            catch (Exception e)
            {
                MapHelpers.ShowErrorMessage(e);
            }
            finally
            {
                RestoreCursor();
            }
        }, (param) => _connectionFile != null);

        /// <summary>
        /// Edits the single selected feature class; if it is shown in any map of the project the
        /// user must confirm with Yes before the edit window opens.
        /// </summary>
        public ICommand EditCommand => new RelayCommand(async (param) =>
        {
            if (_connectionFile != null && SelectedFeatureClasses?.Count == 1)
            {
                // IsInMap rescans the project's maps first, which also resets _editsMade before
                // any new edit.
                if (!await IsInMap(SelectedFeatureClasses[0]) || MapHelpers.ShowMessageBox(string.Format(Db.Properties.Resources.PromptEditFeatureClassInProject, SelectedFeatureClasses[0].Name),
                    Db.Properties.Resources.ApplicationName, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    try
                    {
                        ShowWaitCursor();

                        var window = new FeatureClassWindow()
                        {
                            Owner = Window ?? Application.Current.MainWindow
                        };

                        var viewModel = new FeatureClassViewModel(_connectionFile, SelectedFeatureClasses[0]);
                        window.DataContext = viewModel;

                        FeatureClassViewModel.CloseEditWindowEventHandler handler = null;
                        handler = new FeatureClassViewModel.CloseEditWindowEventHandler(async (originalFeatureClassName, tbi) =>
                        {
                            viewModel.CloseFeatureClassEditWindow -= handler;

                            window.Close();
                            window = null;
                            viewModel.Dispose();
                            viewModel = null;

                            try
                            {
                                if (tbi != null)
                                {
                                    var db = DbFactory.CreateDb(_connectionFile);

                                    if (db != null)
                                    {
                                        // The duplicate check skips a class that keeps its own
                                        // name; editing "Roads" and keeping "Roads" finds a count
                                        // above zero but matches the original name, so the update
                                        // proceeds, while renaming it to an existing "Rivers"
                                        // shows the message.
                                        if (db.CountFeatureClass(tbi) > 0 && tbi.Name != originalFeatureClassName)
                                        {
                                            _ = MapHelpers.ShowMessageBox(string.Format(Db.Properties.Resources.MessageDuplicateFeatureClassName, tbi.Name),
                                                null, MessageBoxButton.OK, MessageBoxImage.Information);
                                        }
                                        else
                                        {
                                            db.UpdateFeatureClass(tbi, originalFeatureClassName);
                                            // Only a completed update marks edits; a rejected
                                            // duplicate or a cancelled window leaves the flag as
                                            // it was.
                                            _editsMade = true;
                                        }
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                MapHelpers.ShowErrorMessage(e);
                            }

                            // Reloading replaces every item in FeatureClasses, so the UI selection
                            // and SelectedFeatureClasses follow whatever the bound list control
                            // does with the new items.
                            await LoadFeatureClassesAsync();
                        });

                        viewModel.CloseFeatureClassEditWindow += handler;
                        _ = window.ShowDialog();
                    }
                    catch (Exception e)
                    {
                        MapHelpers.ShowErrorMessage(e);
                    }
                    finally
                    {
                        RestoreCursor();
                    }
                }
            }
        }, (param) => _connectionFile != null && SelectedFeatureClasses?.Count == 1);

        /// <summary>
        /// Deletes the selected feature class after a confirmation that names every map layer in
        /// the project that shows it.
        /// </summary>
        public ICommand DeleteCommand => new RelayCommand(async (param) =>
        {
            try
            {
                if (SelectedFeatureClasses?.Count == 1)
                {
                    var db = DbFactory.CreateDb(_connectionFile);

                    if (db != null)
                    {
                        ShowWaitCursor();

                        var affectedLayers = new List<string>();

                        try
                        {
                            // Layer and feature class access must run on the queued thread, so the
                            // scan for affected layers runs in QueuedTask.Run before the prompt is
                            // shown.
                            await QueuedTask.Run(async () =>
                            {
                                var connectionString = _connectionFile.FeatureClassConnectionString;
                                var fClassName = SelectedFeatureClasses[0].Name;

                                foreach (var mapItem in Project.Current.GetItems<MapProjectItem>())
                                {
                                    var map = mapItem.GetMap();

                                    foreach (var fl in map.GetLayersAsFlattenedList().OfType<FeatureLayer>())
                                    {
                                        if (await Db.GISquirrelHelpers.IsGISquirrelLayer(fl))
                                        {
                                            var fClass = fl.GetFeatureClass();

                                            // A layer counts as affected only when both its
                                            // datastore connection string and its feature class
                                            // name match, compared without regard to case, so a
                                            // class of the same name in another database is not
                                            // listed.
                                            if (fClass != null && string.Equals(connectionString, fClass.GetDatastore().GetConnectionString(), StringComparison.OrdinalIgnoreCase)
                                                && string.Equals(fClassName, fClass.GetName(), StringComparison.OrdinalIgnoreCase))
                                            {
                                                affectedLayers.Add($"'{fl.Name}'");
                                            }
                                        }
                                    }
                                }
                            });
                        }
                        finally
                        {
                            RestoreCursor();
                        }

                        var sb = new StringBuilder(string.Format(Db.Properties.Resources.PromptDeleteFeatureClass,
                            SelectedFeatureClasses.First().Name));

                        // Zero layers adds nothing, one layer uses the singular warning, and more
                        // than one joins the quoted names with commas, for example 'Roads','Roads
                        // copy'.
                        switch (affectedLayers.Count)
                        {
                            case 0: break;
                            case 1: _ = sb.AppendLine().AppendLine().AppendFormat(Db.Properties.Resources.WarningDeleteFeatureClassOneLayer, affectedLayers.First());
                                break;
                            default: _ = sb.AppendLine().AppendLine().AppendFormat(Db.Properties.Resources.WarningDeleteFeatureClassMultipleLayers, string.Join(",", affectedLayers.ToArray()));
                                break;
                        }

                        if (MapHelpers.ShowMessageBox(sb.ToString(), Db.Properties.Resources.ApplicationName, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
                        {
                            // The loop runs over the whole selection, which holds exactly one item
                            // here because the command only runs when one class is selected.
                            foreach (var fClass in _selectedFeatureClasses)
                            {
                                if (db.DeleteFeatureClass(fClass))
                                {
                                    _editsMade = true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MapHelpers.ShowErrorMessage(e);
            }
            finally
            {
                // Placed in finally so the list is rebuilt even when the scan, the prompt or the
                // delete throws, or when the user answers No.
                await LoadFeatureClassesAsync();
            }
        }, (param) => _selectedFeatureClasses?.Count == 1);

        /// <summary>
        /// Shows the report window for the single selected feature class; its handler closes the
        /// window when the report view model asks.
        /// </summary>
        public ICommand ReportCommand => new RelayCommand((param) =>
        {
            try
            {
                ShowWaitCursor();

                var window = new FeatureClassReportWindow()
                {
                    Owner = Window ?? Application.Current.MainWindow
                };

                // Safe to index only because the predicate requires exactly one selected item and
                // an open connection.
                var viewModel = new FeatureClassReportViewModel(_connectionFile, _selectedFeatureClasses[0]);
                window.DataContext = viewModel;

                FeatureClassReportViewModel.CloseWindowEventHandler handler = null;
                handler = new FeatureClassReportViewModel.CloseWindowEventHandler(() =>
                {
                    viewModel.CloseWindow -= handler;
                    window.Close();
                });

                viewModel.CloseWindow += handler;
                _ = window.ShowDialog();
            }
            catch (Exception e)
            {
                MapHelpers.ShowErrorMessage(e);
            }
            finally
            {
                RestoreCursor();
            }
        }, (param) => _connectionFile != null && _selectedFeatureClasses?.Count == 1);

        /// <summary>
        /// Adds every selected feature class as a layer of the active map view.
        /// </summary>
        public ICommand AddToMapCommand => new RelayCommand(async (param) =>
        {
            if (_connectionFile != null && _selectedFeatureClasses?.Any() == true && MapView.Active != null)
            {
                // Each add is awaited before the next starts, so layers are added in selection
                // order.
                foreach (var fClass in _selectedFeatureClasses)
                {
                    await Db.GISquirrelHelpers.AddLayerToActiveMap(fClass, _connectionFile);
                }
            }
        }, (param) => _connectionFile != null && _selectedFeatureClasses?.Any() == true && MapView.Active != null);

        /// <summary>
        /// Builds a group layer for the selected class's editing group and fills it with every
        /// listed feature class in that group.
        /// </summary>
        public ICommand AddEditingGroupToMapCommand => new RelayCommand(async (param) =>
        {
            if (_connectionFile != null && _selectedFeatureClasses?.Count == 1 && !string.IsNullOrEmpty(_selectedFeatureClasses[0].EditingGroup) && MapView.Active != null)
            {
                await QueuedTask.Run(async () =>
                {
                    // The group is inserted at index 0 of the active map and named after the
                    // editing group.
                    var group = LayerFactory.Instance.CreateGroupLayer(MapView.Active.Map, 0, _selectedFeatureClasses[0].EditingGroup);
                    group.SetExpanded(true);

                    // Group membership is matched without regard to case, so with a selected group
                    // of "Water", a class in "water" is added too, along with the selected class
                    // itself.
                    var fClasses = FeatureClasses.Where(tbi => string.Equals(_selectedFeatureClasses[0].EditingGroup, tbi.EditingGroup, StringComparison.OrdinalIgnoreCase)).ToList();

                    foreach (var fClass in fClasses)
                    {
                        await Db.GISquirrelHelpers.AddLayerToActiveMap(fClass, _connectionFile, group);
                    }

                    // The zoom waits until all layers of the group are added, so the extent covers
                    // all of them.
                    await MapView.Active.ZoomToAsync(group, false);
                });
            }

        }, (param) => _connectionFile != null && _selectedFeatureClasses?.Count == 1 && !string.IsNullOrEmpty(_selectedFeatureClasses[0].EditingGroup) && MapView.Active != null);

        /// <summary>
        /// Checks the selected feature classes, or the whole list when nothing is selected, while
        /// showing a wait cursor that is restored afterwards.
        /// </summary>
        public ICommand IntegrityCheckCommand => new RelayCommand(async (param) =>
        {
            var previousCursor = WindowCursor;
            WindowCursor = Cursors.Wait;

            var ic = new IntegrityCheck();

            try
            {
                // An empty or null selection falls through to the full FeatureClasses list.
                if (_selectedFeatureClasses?.Count > 0)
                {
                    await ic.PerformIntegrityCheck(_connectionFile, _selectedFeatureClasses);
                }
                else
                {
                    await ic.PerformIntegrityCheck(_connectionFile, FeatureClasses);
                }
            }
            catch (Exception e)
            {
                // Failures appear as a toast with the exception message rather than a modal
                // dialog.
                MapHelpers.ShowErrorToast(e.Message, "GISquirrel");
            }
            finally
            {
                WindowCursor = previousCursor;
            }
        }, (param) => _connectionFile != null);

        public ICommand MigrateQueryLayersCommand => new RelayCommand((param) =>
        {
        }, (param) => _connectionFile != null);

        /// <summary>
        /// Lets the user pick one .asq connection file and switches the dialog to that database
        /// when it opens.
        /// </summary>
        public ICommand OpenDatabaseCommand => new RelayCommand(async (param) =>
        {
            var browseFilter = new BrowseProjectFilter()
            {
                BrowsingFilesMode = true,
                FileExtension = ".asq",
                Name = $"{Db.Properties.Resources.FileTypeConnectionFile} (*.asq)"
            };

            var openItemDialog = new OpenItemDialog()
            {
                Title = Db.Properties.Resources.WindowTitleBrowseConnectionFileOpen,
                BrowseFilter = browseFilter,
                MultiSelect = false
            };

            if (openItemDialog.ShowDialog() == true)
            {
                // Only a single item with a non-empty path is tried; any other result of the
                // dialog does nothing.
                if (openItemDialog.Items.Count == 1 && !string.IsNullOrEmpty(openItemDialog.Items.First().Path))
                {
                    if (TryOpenDatabase(openItemDialog.Items.First().Path))
                    {
                        // The database type and file path are saved to settings so that the next
                        // opening of the dialog falls back to this database.
                        Db.Properties.Settings.Default.LastUsedDatabaseType = Enum.GetName(typeof(DatabaseType), _connectionFile.DatabaseType);
                        Db.Properties.Settings.Default.LastUsedConnectionFile = _connectionFile.File;
                        Db.Properties.Settings.Default.Save();

                        // The list is reloaded before the layer scan, and the scan resets
                        // _editsMade for the new database.
                        await LoadFeatureClassesAsync();
                        await PopulateMapLayerList();

                        OnPropertyChanged("Database");
                        OnPropertyChanged("WindowTitle");
                    }
                    else
                    {
                        _ = MapHelpers.ShowMessageBox(string.Format(Db.Properties.Resources.ErrorConnectionFile, openItemDialog.Items.First().Path),
                            Db.Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None, Window);
                    }
                }
            }
        });

        /// <summary>
        /// Creates or selects a database connection through SelectDatabase and switches to it like
        /// OpenDatabaseCommand does.
        /// </summary>
        public ICommand NewDatabaseCommand => new RelayCommand(async (param) =>
        {
            try
            {
                var connFile = SelectDatabase.GetDatabaseConnection(Window);

                if (connFile != null)
                {
                    if (TryOpenDatabase(connFile.File))
                    {
                        // Replaces the connection that TryOpenDatabase built from the file path
                        // with the object returned by the selection dialog.
                        _connectionFile = connFile;
                        _editsMade = false;

                        Db.Properties.Settings.Default.LastUsedDatabaseType = Enum.GetName(typeof(DatabaseType), _connectionFile.DatabaseType);
                        Db.Properties.Settings.Default.LastUsedConnectionFile = _connectionFile.File;
                        Db.Properties.Settings.Default.Save();

                        await LoadFeatureClassesAsync();
                        await PopulateMapLayerList();

                        OnPropertyChanged("Database");
                        OnPropertyChanged("WindowTitle");
                    }
                    else
                    {
                        _ = MapHelpers.ShowMessageBox(string.Format(Db.Properties.Resources.ErrorConnectionFile, connFile.File),
                            Db.Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None, Window);
                    }
                }
            }
            catch(Exception e)
            {
                MapHelpers.ShowErrorMessage(e);
            }
            finally
            {
                // Hides the progress dialog in every case, including a cancelled dialog and a
                // failure.
                MapHelpers.HideProgressDialog();
            }
        });

        /// <summary>
        /// Signals the view to close through CloseWindowEvent; nothing is saved here, since every
        /// change was already written by the other commands.
        /// </summary>
        public ICommand OkCommand => new RelayCommand((param) =>
        {
            CloseWindowEvent?.Invoke();
        });

        #endregion

        #region Private Methods

        /// <summary>
        /// Opens a connection file and adopts it only when a database object can be created and
        /// CheckMetadataTable succeeds. On plain failure the previous _db and _connectionFile stay
        /// in place; only an exception clears both.
        /// </summary>
        private bool TryOpenDatabase(string path)
        {
            // A missing file or a null path returns false without changing any state.
            if(File.Exists(path))
            {
                try
                {
                    var connFile = new ConnectionFile(path, false);
                    var db = DbFactory.CreateDb(connFile);

                    // Both fields are set together, so a non-null _connectionFile always comes
                    // with the database object it was checked with.
                    if (db != null && db.CheckMetadataTable(true))
                    {
                        _db = db;
                        _connectionFile = connFile;
                        return true;
                    }
                }
                catch(Exception e)
                {
                    // After an exception no database is open, so the commands guarded by
                    // _connectionFile become unavailable until another file opens.
                    _db = null;
                    _connectionFile = null;
                    MapHelpers.ShowErrorMessage(e);
                }
            }

            return false;
        }

        /// <summary>
        /// Rebuilds FeatureClasses from the database on the queued thread, showing a progressor and
        /// a wait cursor; without an open connection the list is left as it is.
        /// </summary>
        private async Task LoadFeatureClassesAsync()
        {
            if (_connectionFile != null)
            {
                var ps = new ProgressorSource(Db.Properties.Resources.ProgressMessageScanningDatabase, false);

                await QueuedTask.Run(async () =>
                {
                    var db = DbFactory.CreateDb(_connectionFile);

                    if (db != null)
                    {
                        var previousCursor = WindowCursor;
                        WindowCursor = Cursors.Wait;

                        try
                        {
                            // The collection is bound to the UI, so the clear and the adds are
                            // sent to the dispatcher thread, while the query itself runs on the
                            // queued thread.
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                FeatureClasses.Clear();
                            });
                            
                            // The list is cleared before this await, so if the query throws the
                            // dialog shows an empty list.
                            var fClasses = await db.GetFeatureClasses();

                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                foreach (var fClass in fClasses)
                                {
                                    FeatureClasses.Add(fClass);
                                }

                                OnPropertyChanged("FeatureClasses");
                                WindowCursor = previousCursor;
                            });
                        }
                        finally
                        {
                            // Restores the cursor even when the query throws; on success the
                            // dispatcher block above has already restored it.
                            Application.Current.Dispatcher.Invoke(() => WindowCursor = previousCursor);
                        }
                    }
                }, ps.Progressor);
            }
        }

        /// <summary>
        /// Collects the names of every GISquirrel feature layer in all maps of the project into
        /// _gisquirrelMapLayers, and resets _editsMade each time it runs.
        /// </summary>
        private async Task PopulateMapLayerList()
        {
            // Runs before the connection check, so the flag is cleared even when no database is
            // open.
            _editsMade = false;

            if (_connectionFile != null)
            {
                var ps = new ProgressorSource(Db.Properties.Resources.ProgressMessageCollectingLayerInformation, false);

                await QueuedTask.Run(async () =>
                {
                    // The set is cleared and refilled on the queued thread, so every call replaces
                    // the previous scan instead of adding to it.
                    _gisquirrelMapLayers.Clear();
                    
                    foreach(var mapItem in Project.Current.GetItems<MapProjectItem>())
                    {
                        var map = mapItem.GetMap();

                        foreach(var fl in map.GetLayersAsFlattenedList().OfType<FeatureLayer>())
                        {
                            if(await Db.GISquirrelHelpers.IsGISquirrelLayer(fl))
                            {
                                // Only the feature class name is stored, so layers from different
                                // databases that share a name collapse into one entry.
                                _gisquirrelMapLayers.Add(fl.GetFeatureClass().GetName());
                            }
                        }
                    }
                }, ps.Progressor);
            }
            else
            {
                _gisquirrelMapLayers = new HashSet<string>();
            }
        }

        /// <summary>
        /// Rescans the project's maps, then checks whether the given feature class name appears
        /// among the GISquirrel layers; a null argument returns false.
        /// </summary>
        private async Task<bool> IsInMap(GISquirrelTableInfo tableInfo)
        {
            await PopulateMapLayerList();

            // The lookup is by name only and case-sensitive, so a layer from another database with
            // the same name also counts as being in the map.
            return tableInfo != null && _gisquirrelMapLayers?.Contains(tableInfo.Name) == true;
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Every change rebuilds the whole list from the current selection, and the Cast throws if
        /// the selection holds anything other than GISquirrelTableInfo items.
        /// </summary>
        private void SelectionCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            SelectedFeatureClasses = _selection.Cast<GISquirrelTableInfo>().ToList();
        }

        #endregion
    }
}
