/*
 * Imports features from an ArcGIS feature class or feature layer into a GISquirrel database table
 * and exposes progress, errors and window commands to a bound WPF view. Both ImportLayer overloads
 * resolve a source name and feature class, wrap cursor creation in a delegate, and hand off to
 * ImportLayerPrivate. That method opens the connection, begins a serializable transaction and
 * creates the table and domains, then loads data by bulk copy or row by row before building a
 * spatial index and committing or rolling back. Row-by-row loading runs on QueuedTask in
 * InsertFeaturesAction, which checks the shared _stopped flag and the _cps token that StopCommand
 * sets. When commit is false the caller owns the transaction and connection, and this code neither
 * commits, rolls back nor closes the connection.
 */
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Catalog;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using Seldanix.GISquirrel.Pro.Db;
using Seldanix.GISquirrel.Pro.Db.Properties;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Seldanix.GISquirrel.Pro
{
    /// <summary>
    /// View model for the import window; validation depends on the constructor arguments, while
    /// each import run takes its own database, table and add-to-map arguments.
    /// </summary>
    internal class ImportViewModel : ViewModelBase
    {
        #region Private Fields

        private IDatabase _db;

        private GISquirrelTableInfo _dbFeatureClass;

        private bool _addLayerToMap;

        /// <summary>
        /// Reset to false at the start of each ImportLayerPrivate run and set true by StopCommand
        /// or any failure path; it feeds the loop condition, the CloseWindowEvent argument and the
        /// final result.
        /// </summary>
        private bool _stopped ;

        /// <summary>
        /// Created only when InsertFeatures runs with showProgress; while it is null,
        /// InsertFeaturesAction treats the import as not cancelled and StopCommand has no token to
        /// cancel.
        /// </summary>
        private CancelableProgressorSource _cps;

        private string _progressLabel;

        private string _progressText;

        private int _percentageComplete;

        private string _displayName = Resources.WindowTitleImport;

        private bool _importing;

        /// <summary>
        /// Null until the first import, which replaces it with a new list; SaveErrorsCommand's
        /// CanExecute copes with the null case.
        /// </summary>
        private List<string> _errorList;

        /// <summary>
        /// Set to false on the failure paths of ImportLayerPrivate, and raised again in its finally
        /// block.
        /// </summary>
        private bool _importComplete;

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// These values are only checked by PerformValidation; ImportLayer and ImportLayerPrivate
        /// use their own db and tableInfo arguments.
        /// </summary>
        public ImportViewModel(IDatabase db, GISquirrelTableInfo tableInfo,  bool addLayerToMap)
        {
            _db = db;
            _dbFeatureClass = tableInfo;
            _addLayerToMap = addLayerToMap;
        }

        #endregion Public Constructors

        #region Public Properties

        public override string DisplayName
        {
            get => _displayName;
            protected set => SetProperty(ref _displayName, value, nameof(DisplayName));
        }

        public override string WindowTitle => DisplayName;

        #endregion Public Properties

        #region Protected Methods

        /// <summary>
        /// Records an error for each missing constructor argument, keyed by the field name, so the
        /// view can report both problems at once.
        /// </summary>
        protected override void PerformValidation()
        {
            if (_db == null)
            {
                AddError(Resources.ErrorImportNoDatabase, "_db");
            }

            if (_dbFeatureClass == null)
            {
                AddError(Resources.ErrorImportNoDestinationFeatureClass, "_dbFeatureClass");
            }
        }

        /// <summary>
        /// Nothing is started when the window renders; importing begins only through an ImportLayer
        /// call.
        /// </summary>
        protected override void OnWindowContentRendered(object sender, EventArgs e)
        {
        }

        #endregion Protected Methods

        #region Public Events

        /// <summary>
        /// The flag is true when the import was stopped or failed, so the window owner can tell an
        /// aborted run from a finished one.
        /// </summary>
        public delegate void CloseWindowEventHandler(bool stopped);

        public event CloseWindowEventHandler CloseWindowEvent;

        #endregion Public Events

        #region Public Properties

        public List<string> ErrorList { get => _errorList; private set => SetProperty(ref _errorList, value, nameof(ErrorList)); }

        public bool Importing { get => _importing; private set => SetProperty(ref _importing, value, nameof(Importing)); }

        public bool ImportComplete { get => _importComplete; private set => SetProperty(ref _importComplete, value, nameof(ImportComplete)); }

        public string ProgressLabel { get => _progressLabel; private set => SetProperty(ref _progressLabel, value, nameof(ProgressLabel)); }

        public string ProgressText { get => _progressText; private set => SetProperty(ref _progressText, value, nameof(ProgressText)); }

        public int PercentageComplete { get => _percentageComplete; private set => SetProperty(ref _percentageComplete, value, nameof(PercentageComplete)); }

        /// <summary>
        /// Each read returns a new RelayCommand, so CanExecute is re-evaluated; saving is allowed
        /// only when no import is running and at least one error has been collected.
        /// </summary>
        public ICommand SaveErrorsCommand
        {
            get
            {
                return new RelayCommand((param) =>
                {
                    try
                    {
                        BrowseProjectFilter bpf = new() ;
                        bpf.BrowsingFilesMode = true;
                        bpf.FileExtension = ".txt";
                        bpf.Name = Resources.FileTypeTextFile + " (*" + bpf.FileExtension + ")";

                        SaveItemDialog sid = new() ;
                        sid.Title = Resources.WindowTitleBrowseImportErrorFileSave;
                        sid.BrowseFilter = bpf;
                        sid.OverwritePrompt = true;
                        sid.DefaultExt = bpf.FileExtension;
                        // The dialog opens in the user's temp folder and prompts before
                        // overwriting; .txt is both the filter and the default extension.
                        sid.InitialLocation = System.IO.Path.GetTempPath();

                        // ShowDialog returns a nullable bool, and null is treated like Cancel; an
                        // empty path also skips writing.
                        if ((sid.ShowDialog() ?? false) && !string.IsNullOrEmpty(sid.FilePath))
                        {
                            // Create a StreamWriter instance.
                            using StreamWriter sw = new(sid.FilePath);

                            // Write each error to the file.
                            foreach (string error in ErrorList)
                            {
                                // One error per line; since error messages can contain newlines, a
                                // single error may span several lines in the file.
                                sw.WriteLine(error);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure, such as an unwritable path, is reported to the user rather
                        // than thrown back to the command binding.
                        ex.ShowErrorMessage();
                    }
                }, (param) => !Importing && (ErrorList?.Any() ?? false));
            }
        }

        public ICommand CloseCommand
        {
            get
            {
                return new RelayCommand((param) =>
                {
                    // Passes _stopped so the listener knows whether the last run was aborted or
                    // failed.
                    CloseWindowEvent?.Invoke(_stopped);
                }, (param) => !Importing);
            }
        }

        /// <summary>
        /// Enabled only while importing. Setting _stopped ends the row loop at its next condition
        /// check, and cancelling the progressor token covers the dialog case.
        /// </summary>
        public ICommand StopCommand
        {
            get
            {
                return new RelayCommand((param) =>
                {
                    _stopped = true;
                    _cps?.CancellationTokenSource?.Cancel();
                }, (param) => Importing);
            }
        }

        #endregion Public Properties

        #region Internal Methods

        /// <summary>
        /// Func method to create a RowCursor and some meta-data
        /// </summary>
        /// <param name="fCount">[out] The number of features expected from the cursor</param>
        /// <param name="name">[out] The data source name (for use in progress reporting)</param>
        /// <param name="hasOid">[out] Whether the data has an object ID as PK</param>
        /// <returns></returns>
        private delegate RowCursor CreateCursorDelegate(out long fCount, out string name, out bool hasOid);

        /// <summary>
        /// Import a feature class into a GISquirrel database table
        /// </summary>
        /// <param name="connectionFile">The database connection file</param>
        /// <param name="db">The target database</param>
        /// <param name="importMethod">To determine whether we import the full feature class or only the records matching the filter</param>
        /// <param name="tableInfo">The target database feature class</param>
        /// <param name="fClass">The source feature class</param>
        /// <param name="filter">A filter to use to extract a subset of records if required</param>
        /// <param name="addLayerToMap">Whether to add the newly created database table to the active map (or refresh the layer if the table already existed)</param>
        /// <param name="batchMode">Whether to use bulk copy or insert records one by one; default is to insert records one by one (false)</param>
        /// <param name="showProgress">Whether to display a cancelable progress dialog; default is show progress</param>
        /// <param name="commit">Whether to commit the transaction; default is true, false appends to an existing transaction</param>
        /// <returns></returns>
        internal async Task<bool> ImportLayer(ConnectionFile connectionFile, IDatabase db, ImportMethod importMethod, GISquirrelTableInfo tableInfo, FeatureClass fClass, QueryFilter filter, bool addLayerToMap, bool batchMode = false, bool showProgress = true, bool commit = true)
        {
            var result = false;
            if (fClass != null)
            {
                // GetName is an ArcGIS Core call, so it runs on QueuedTask rather than the UI
                // thread.
                var baseLayerName = await QueuedTask.Run(() => fClass.GetName());
                // The lambda reorders the out parameters to fit CreateCursorDelegate; it is
                // invoked later inside QueuedTask by InsertFeaturesAction, so the cursor is
                // created on the worker thread and only in row-by-row mode.
                result = await ImportLayerPrivate(connectionFile, db, importMethod, tableInfo, baseLayerName, fClass, fClass, (out long fCount, out string name, out bool hasOid) => GetSourceLayerFeatureCursor(fClass, filter, importMethod, out name, out hasOid, out fCount), filter, addLayerToMap, batchMode, showProgress, commit);
            }

            return result;
        }

        /// <summary>
        /// Import a feature layer into a GISquirrel database table
        /// </summary>
        /// <param name="connectionFile">The database connection file</param>
        /// <param name="db">The target database</param>
        /// <param name="importMethod">To determine whether we import the full layer from it's feature class or a selection from the source feature layer </param>
        /// <param name="tableInfo">The target database feature class</param>
        /// <param name="fLayer">The source layer</param>
        /// <param name="filter">A filter to use to extract a subset of records if required</param>
        /// <param name="addLayerToMap">Whether to add the newly created database table to the active map (or refresh the layer if the table already existed)</param>
        /// <param name="batchMode">Whether to use bulk copy or insert records one by one; default is to insert records one by one (false)</param>
        /// <param name="showProgress">Whether to display a cancelable progress dialog; default is show progress</param>
        /// <param name="commit">Whether to commit the transaction; default is true, false appends to an existing transaction</param>
        /// <returns></returns>
        internal async Task<bool> ImportLayer(ConnectionFile connectionFile, IDatabase db, ImportMethod importMethod, GISquirrelTableInfo tableInfo, FeatureLayer fLayer, QueryFilter filter, bool addLayerToMap, bool batchMode = false, bool showProgress = true, bool commit = true)
        {
            var result = false;
            if (fLayer != null)
            {
                // The layer name is used in the domain error message; the cursor delegate reads
                // the same name again for progress text.
                var baseLayerName = fLayer.Name;
                // The layer's feature class serves as both the field source and the table source
                // in ImportLayerPrivate.
                var baseFClass = await QueuedTask.Run(() => fLayer.GetFeatureClass());
                result = await ImportLayerPrivate(connectionFile, db, importMethod, tableInfo, baseLayerName, baseFClass, baseFClass, (out long fCount, out string name, out bool hasOid) => GetSourceLayerFeatureCursor(fLayer, importMethod, out name, out hasOid, out fCount), filter, addLayerToMap, batchMode, showProgress, commit);
            }

            return result;
        }

        /// <summary>
        /// Returns true only when every step succeeded and nothing set _stopped; a null argument or
        /// a failed metadata check makes it return false, as does any exception, which is caught
        /// and reported in ProgressText rather than thrown.
        /// </summary>
        private async Task<bool> ImportLayerPrivate(ConnectionFile connectionFile, IDatabase db, ImportMethod importMethod, GISquirrelTableInfo tableInfo, string baseLayerName, FeatureClass baseFClass, FeatureClass fClass, CreateCursorDelegate createCursor, QueryFilter filter, bool addLayerToMap, bool batchMode = false, bool showProgress = true, bool commit = true)
        {
            // Captured before opening so the connection is closed here only if it was closed on
            // entry and this run owns the transaction.
            ConnectionState previousConnectionState = ConnectionState.Closed;
            if (connectionFile != null && db != null && tableInfo != null && fClass != null)
            {
                previousConnectionState = db.ConnectionState;
                try
                {
                    // Table and domain creation may show messages only in row-by-row mode; batch
                    // runs stay silent and record problems in ErrorList.
                    var showMsg = !batchMode;
                    // Each run starts with a fresh error list and a cleared stop flag, and
                    // Importing disables Close and enables Stop.
                    ErrorList = new();
                    Importing = true;
                    _stopped = false;

                    ProgressText = string.Format(Resources.ImportProgress, tableInfo.DataSource);

                    // Open a connection
                    db.OpenConnection();

                    // Import proceeds only when this check returns true; otherwise control falls
                    // through the outer finally to the final return false.
                    if (db.CheckMetadataTable(false))
                    {
                        // Begin transaction
                        db.BeginTransaction(IsolationLevel.Serializable);

                        try
                        {
                            ImportFieldInfo fieldsInfo = null;

                            // Create the database table
                            var ok = await CreateSpatialTable(db, tableInfo, fClass, false, showMsg) &&
                                     await CreateDomains(db, tableInfo, baseLayerName, fClass, showMsg, batchMode) &&
                                     (fieldsInfo = await GetFields(baseFClass, tableInfo)) != null;

                            if (ok)
                            {
                                // If source has an OID we will disable this in the database as our inserting from source already includes valid PKs to use
                                var autoIncPK = fieldsInfo!.HasOid && !batchMode;

                                if (autoIncPK)
                                {
                                    db.AutoIncrementPk(tableInfo, true);
                                }

                                if (batchMode)
                                {
                                    // Use bulk copy
                                    (ok, string errorMsg) = await db.BulkImport(tableInfo, fClass, filter);
                                    if (ok)
                                    {
                                        if (!showProgress)
                                        {
                                            // Without a progress dialog this text is shown in the
                                            // window; trimming trailing newlines keeps one blank
                                            // line, so "Importing X\n" becomes "Importing
                                            // X\n\nCreating spatial index".
                                            ProgressText = ProgressText?.TrimEnd('\n') + "\n\n" + Resources.ImportProgessCreatingSpatialIndex;
                                        }

                                        // The index is built after the rows are loaded and before
                                        // the commit.
                                        await db.CreateSpatialIndex(tableInfo);
                                        if (commit)
                                        {
                                            db.CommitTransaction();
                                        }
                                    }
                                    else
                                    {
                                        if (commit)
                                        {
                                            db.RollbackTransaction();
                                        }

                                        // A failed table is not added to the map; _stopped stays
                                        // false here, so the method can still return true after a
                                        // bulk failure.
                                        addLayerToMap = false;
                                        // Falls back to a generic message when BulkImport gives no
                                        // reason.
                                        if (string.IsNullOrEmpty(errorMsg))
                                        {
                                            ErrorList.Add(string.Format(Resources.MessageBulkImportFailed, tableInfo.Name) +
                                                          "\n" + Resources.UnknownError);
                                        }
                                        else
                                        {
                                            ErrorList.Add(string.Format(Resources.MessageBulkImportFailed, tableInfo.Name) +
                                                          "\n" + errorMsg);
                                        }
                                    }
                                }
                                else
                                {
                                    // InsertFeatures returns false when the run was stopped,
                                    // cancelled, or threw; per-row errors alone do not make it
                                    // fail.
                                    if (await InsertFeatures(db, tableInfo, createCursor, importMethod, showProgress, autoIncPK, fieldsInfo))
                                    {
                                        if (autoIncPK)
                                        {
                                            db.AutoIncrementPk(tableInfo, false);
                                        }

                                        if (!showProgress)
                                        {
                                            ProgressText = ProgressText?.TrimEnd('\n') + "\n\n" + Resources.ImportProgessCreatingSpatialIndex;
                                        }

                                        await db.CreateSpatialIndex(tableInfo);
                                        if (commit)
                                        {
                                            db.CommitTransaction();
                                        }
                                    }
                                    else
                                    {
                                        if (autoIncPK)
                                        {
                                            db.AutoIncrementPk(tableInfo, false);
                                        }

                                        if (commit)
                                        {
                                            db.RollbackTransaction();
                                        }

                                        addLayerToMap = false;
                                        // Marks the run as aborted so the method returns false and
                                        // the final text says so.
                                        _stopped = true;
                                    }
                                }
                            }
                            else
                            {
                                // Setup failed before any data was loaded; the inner finally still
                                // runs before this return.
                                _stopped = true;
                                ImportComplete = false;
                                if (commit)
                                {
                                    db.RollbackTransaction();
                                }

                                return false;
                            }
                        }
                        catch(Exception ex)
                        {
                            _stopped = true;
                            ImportComplete = false;
                            if (commit && db != null)
                            {
                                db.RollbackTransaction();
                            }

                            ProgressText = $"{ProgressText}\n\n{Resources.ImportProgressCompletedWithErrors}\n{ex.Message}";
                            return false;
                        }
                        finally
                        {
                            // Runs on every exit from the inner try, including the early returns,
                            // so the window never stays in the importing state.
                            Importing = false;

                            if (commit && previousConnectionState == ConnectionState.Closed && db != null)
                            {
                                db.CloseConnection();
                            }

                            // The command notifications make the view re-read CloseCommand and
                            // StopCommand, whose getters return new RelayCommands with
                            // re-evaluated CanExecute.
                            OnPropertyChanged("ImportComplete");
                            OnPropertyChanged("Importing");
                            OnPropertyChanged("StopCommand");
                            OnPropertyChanged("CloseCommand");
                        }

                        // Reached only on the paths that did not return early; MapView.Active is
                        // null when no map view is open, in which case adding is skipped.
                        if (addLayerToMap && MapView.Active != null)
                        {
                            _ = await Db.GISquirrelHelpers.AddLayerToActiveMap(tableInfo, connectionFile);
                        }

                        return !_stopped;
                    }
                }
                catch (Exception ex)
                {
                    _stopped = true;
                    ProgressText = $"{ProgressText}\n\n{Resources.ImportProgressCompletedWithErrors}\n{ex.Message}";
                    Importing = false;
                    if (commit && previousConnectionState == ConnectionState.Closed)
                    {
                        db.CloseConnection();
                    }
                }
                finally
                {
                    // Runs after every path past the argument check, including the early returns;
                    // the suffix depends only on _stopped.
                    ProgressText = ProgressText + "\n\n" + (_stopped ? Resources.ImportProgressAborted : Resources.ImportProgressCompleted);
                }
            }

            return false;
        }

        /// <summary>
        /// Runs on QueuedTask. It creates the cursor through the delegate, reports the expected
        /// count through initLayer, then inserts rows while cursorCondition holds and the cursor
        /// advances. A failing row is logged and skipped. The result is cursorCondition after the
        /// loop, so an exhausted cursor or the evaluation limit gives true and a stop gives false.
        /// </summary>
        private async Task<bool> InsertFeaturesAction(IDatabase db, GISquirrelTableInfo tableInfo, ImportMethod importMethod, ImportFieldInfo fieldsInfo, string editedByColumn, string editedColumn,
                                                      string lengthColumn, string areaColumn, bool autoIncPK, CreateCursorDelegate createCursor,
                                                      Func<bool> cursorCondition, Action<uint> initLayer, Action<string, uint, long> reportProgress)

        {
            if (fieldsInfo != null)
            {
                // The cursor is disposed when the method returns, including the early return on
                // cancellation.
                using var cursor = createCursor(out var fCount, out var name, out var hasOid);
                var evaluating = !Licence.Instance.IsLicensed;
                initLayer?.Invoke((uint)fCount);
                var rowCount = (uint)0;
                // Declared outside the try so the catch can name the feature being inserted.
                object fIdValue = null;

                var insertLastEditedBy = !string.IsNullOrEmpty(editedByColumn);
                var insertLastEditedDate = !string.IsNullOrEmpty(editedColumn);

                // A null cursorCondition means the loop runs until the cursor is exhausted.
                while ((cursorCondition?.Invoke() ?? true) && cursor.MoveNext())
                {
                    try
                    {
                        // The count is raised before the limit check: with a limit of 100, row 101
                        // triggers the break after rows 1 to 100 were inserted.
                        rowCount++;
                        reportProgress?.Invoke(name, rowCount, fCount);

                        // _cps is null when no dialog was requested, and then only cursorCondition
                        // can stop the loop.
                        if (_cps == null || !_cps.Progressor.CancellationToken.IsCancellationRequested)
                        {

                            if (evaluating && rowCount > Licence.Instance.EvaluationLimitRecords)
                            {
                                ProgressText = string.Format("{0}\n\n{1}", ProgressText, string.Format(Resources.ProgressMessageImportEvaluationLimitReached, Licence.Instance.EvaluationLimitRecords));
                                // Breaking here keeps the import: the final cursorCondition is
                                // normally still true, so the caller indexes and commits the
                                // truncated data.
                                break;
                            }

                            // Each feature is disposed after its insert, since the cursor is
                            // created with recycling enabled.
                            using var feature = (Feature)cursor.Current;

                            // Sources without an object ID are identified by the value of their
                            // first field in error messages.
                            fIdValue = hasOid ? feature.GetObjectID() : feature.GetOriginalValue(0);

                            await db.InsertFeature(tableInfo, null, feature, autoIncPK, null, lengthColumn, areaColumn, insertLastEditedBy, insertLastEditedDate, true);
                        }
                        else
                        {
                            ProgressText = ProgressText + "\n" + Resources.ProgressCancelledMessage;
                            // Dialog cancellation returns false at once, which makes
                            // ImportLayerPrivate roll back when it owns the transaction.
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are collected and the loop continues, so one bad feature does not
                        // abort the whole import.
                        var msg = string.Format(Resources.ImportProgressFeatureError, fIdValue) + "\n" + ex.Message;
                        ProgressText = ProgressText + "\n" + msg + "\n";
                        ErrorList.Add(msg);
                    }
                }

                return cursorCondition?.Invoke() ?? true;
            }

            return false;
        }

        /// <summary>
        /// Reads the configured audit and shape column names, drops the edited-by and edited-date
        /// columns when the target table lacks them, then runs InsertFeaturesAction on QueuedTask
        /// with either a cancelable dialog or property-based progress.
        /// </summary>
        private async Task<bool> InsertFeatures(IDatabase db, GISquirrelTableInfo tableInfo, CreateCursorDelegate createCursor, ImportMethod importMethod, bool showProgress, bool autoIncPK, ImportFieldInfo fieldsInfo)
        {
            try
            {
                // Extract data from the source and insert into the database table
                var editedByColumn = Seldanix.GISquirrel.Pro.Db.Properties.Settings.Default.LastEditedByColumn;
                var editedColumn = Seldanix.GISquirrel.Pro.Db.Properties.Settings.Default.LastEditedDateColumn;
                var lengthColumn = Seldanix.GISquirrel.Pro.Db.Properties.Settings.Default.ShapeLengthColumn;
                var areaColumn = Seldanix.GISquirrel.Pro.Db.Properties.Settings.Default.ShapeAreaColumn;
                {
                    var columns = db.GetColumns(tableInfo.DataSourceSchema, tableInfo.DataSource);
                    // The match ignores case, so a column named "LAST_EDITED_USER" satisfies a
                    // setting of "last_edited_user"; the length and area columns are passed on
                    // without this check.
                    if (!columns.Any(ci => string.Equals(ci.ColumnName, editedByColumn, StringComparison.OrdinalIgnoreCase)))
                    {
                        editedByColumn = null;
                    }

                    if (!columns.Any(ci => string.Equals(ci.ColumnName, editedColumn, StringComparison.OrdinalIgnoreCase)))
                    {
                        editedColumn = null;
                    }
                }

                if (showProgress)
                {
                    // A new progressor source is created for each run with a dialog, and passing
                    // its Progressor to QueuedTask.Run makes ArcGIS Pro show the cancelable
                    // dialog.
                    _cps = new(Resources.ProgressMessageImporting, Resources.ProgressCancelledMessage);

                    // The loop continues only while neither StopCommand nor the dialog's cancel
                    // button has fired.
                    return await QueuedTask.Run(() => InsertFeaturesAction(db, tableInfo, importMethod, fieldsInfo, editedByColumn, editedColumn, lengthColumn, areaColumn, autoIncPK, createCursor,
                        () => !_stopped && !_cps.CancellationTokenSource.IsCancellationRequested,
                        (uint fc) =>
                        {
                            // The progressor's maximum is the expected feature count from the
                            // cursor delegate.
                            _cps.Progressor.Max = fc;
                            _cps.Progressor.Value = 0;
                        },
                        (string nm, uint rc, long fc) =>
                        {
                            _cps.Progressor.Value = rc;
                            _cps.Progressor.Message = string.Format(Resources.ProgressTemplateImporting, nm, _cps.Progressor.Value, fc);
                        }), _cps.Progressor);
                }
                else
                {
                    return await QueuedTask.Run(() => InsertFeaturesAction(db, tableInfo, importMethod, fieldsInfo, editedByColumn, editedColumn, lengthColumn, areaColumn, autoIncPK, createCursor,
                        () => !_stopped,
                        null,
                        (string nm, uint rc, long fc) =>
                        {
                            // Example: 25 of 200 rows gives 12.5, which Convert.ToInt32 rounds to
                            // even, so the bar shows 12.
                            PercentageComplete = Convert.ToInt32(Convert.ToSingle(rc) / Convert.ToSingle(fc) * 100.0F);
                            ProgressLabel = string.Format(Resources.ProgressLabelTemplateImporting, nm, rc, fc);
                        }));
                }
            }
            catch (Exception ex)
            {
                // Any exception, including the one thrown when no filter is given for SelectedRows
                // on a feature class, is shown to the user and reported as failure.
                ex.ShowErrorMessage();
                return false;
            }
        }

        #endregion Internal Methods

        #region Private Methods

        /// <summary>
        /// Create a RowCursor and return it along with some metadata
        /// </summary>
        /// <param name="fLayer">The feature layer</param>
        /// <param name="importMethod">Whether to use layer selection or the underlying feature class</param>
        /// <param name="fLayerName">[out] The feature layer name as the source name</param>
        /// <param name="hasOid">[out] Whether the layer has an OID field</param>
        /// <param name="fCount">[out] The number of features expected from this cursor</param>
        /// <returns></returns>
        private RowCursor GetSourceLayerFeatureCursor(FeatureLayer fLayer, ImportMethod importMethod, out string fLayerName, out bool hasOid, out long fCount)
        {
            // Must run on the MCT; InsertFeaturesAction calls it through the delegate inside
            // QueuedTask.
            fLayerName = fLayer.Name;
            var fClass = fLayer.GetFeatureClass();
            hasOid = fClass.GetDefinition().HasObjectID();

            // SelectedRows reads only the layer's current selection; otherwise the whole
            // underlying feature class is searched with no filter.
            if (importMethod == ImportMethod.SelectedRows)
            {
                fCount = fLayer.SelectionCount;
                return fLayer.GetSelection().Search(null, true);
            }
            else
            {

                fCount = fClass.GetCount();
                return fClass.Search(null, true);
            }
        }

        /// <summary>
        /// For SelectedRows the filter defines the subset and is required; for any other method the
        /// filter is ignored and every row is read.
        /// </summary>
        private RowCursor GetSourceLayerFeatureCursor(FeatureClass fClass, QueryFilter filter, ImportMethod importMethod, out string fClassName, out bool hasOid, out long fCount)
        {
            fClassName = fClass.GetName(); ;

            if (importMethod == ImportMethod.SelectedRows)
            {
                if (filter != null)
                {
                    hasOid = fClass.GetDefinition().HasObjectID();

                    fCount = fClass.GetCount(filter);
                    return fClass.Search(filter, true);
                }
                else
                {
                    throw new Exception("Failed to create a RowCursor");
                }
            }
            else
            {
                hasOid = fClass.GetDefinition().HasObjectID();
                fCount = fClass.GetCount();
                return fClass.Search(null, true);
            }
        }

        /// <summary>
        /// Reads the source field list and collects the names of fields the database manages
        /// itself: shape, object ID if present, and length and area when named. Returns null only
        /// for a null feature class, which makes ImportLayerPrivate's setup chain fail.
        /// </summary>
        private async Task<ImportFieldInfo> GetFields(FeatureClass fClass, GISquirrelTableInfo tableInfo)
        {
            if (fClass == null)
            {
                return null;
            }

            // A HashSet, so a field name added twice is stored once.
            ImportFieldInfo fieldInfo = new() { SkipFields = new() };

            await QueuedTask.Run(() =>
            {
                var fClassDef = fClass.GetDefinition();


                fieldInfo.HasOid = fClassDef.HasObjectID();
                fieldInfo.SourceFields = fClassDef.GetFields();
                fieldInfo.SkipFields.Add(fClassDef.GetShapeField());

                if (fieldInfo.HasOid)
                {
                    fieldInfo.SkipFields.Add(fClassDef.GetObjectIDField());
                }
                try
                {
                    if (!string.IsNullOrEmpty(fClassDef.GetLengthField()))
                    {
                        fieldInfo.SkipFields.Add(fClassDef.GetLengthField());
                    }

                    if (!string.IsNullOrEmpty(fClassDef.GetAreaField()))
                    {
                        fieldInfo.SkipFields.Add(fClassDef.GetAreaField());
                    }
                }
                catch
                {
                    // Eat it because GetLengthField and GetAreaField are not always guaranteed to work
                }
            });

            return fieldInfo;
        }

        /// <summary>
        /// After the database creates the table, its registration record is made to match: none is
        /// inserted, one is updated, and duplicates are all deleted before a single fresh insert.
        /// Returns false if table creation or registration fails.
        /// </summary>
        private async Task<bool> CreateSpatialTable(IDatabase db, GISquirrelTableInfo tableInfo, FeatureClass fClass, bool createSpatialIndex, bool showMsg)
        {
            try
            {
                if (await db.CreateSpatialTable(tableInfo, fClass, createSpatialIndex, showMsg))
                {
                    // Set before registering so the stored record carries the feature class type.
                    tableInfo.DataSourceType = DataSourceType.FeatureClass;
                    return db.CountFeatureClass(tableInfo) switch
                    {
                        0 => db.InsertFeatureClass(tableInfo),
                        1 => db.UpdateFeatureClass(tableInfo, tableInfo.Name),
                        _ => db.DeleteFeatureClass(tableInfo) && db.InsertFeatureClass(tableInfo),
                    };
                }
            }
            catch (Exception ex)
            {
                // The message is kept for the error file, and the rethrow sends control to
                // ImportLayerPrivate's catch, which rolls back.
                ErrorList.Add(ex.Message);
                throw;
            }

            return false;
        }

        /// <summary>
        /// Returns true when domains were created or the user chose to continue without them. In
        /// batch mode, or when the user answers No (the default), the new table is deleted and
        /// false stops the import.
        /// </summary>
        private async Task<bool> CreateDomains(IDatabase db, GISquirrelTableInfo tableInfo, string baseLayerName, FeatureClass fClass, bool showMsg, bool batchMode)
        {
            try
            {
                if (!await db.CreateDomains(tableInfo, fClass, showMsg))
                {
                    var msg = string.Format(Resources.ErrorMessageCreateDomains, baseLayerName);
                    ErrorList.Add(msg);

                    // In batch mode no question is asked and a domain failure always stops the
                    // import.
                    if (batchMode || MapHelpers.ShowMessageBox(msg + "\n\nProceed with import anyway?", null, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No, Window) == MessageBoxResult.No)
                    {
                        db.DeleteTable(tableInfo.DataSourceSchema, tableInfo.DataSource, true);
                        return false;
                    }
                }

                return true;
            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion Private Methods

        #region Private Classes

        /// <summary>
        /// Built by GetFields; ImportLayerPrivate uses HasOid to decide whether auto-increment is
        /// switched on during row-by-row inserts.
        /// </summary>
        private class ImportFieldInfo
        {
            /// <summary>
            /// Whether the source has an object ID
            /// </summary>
            public bool HasOid { get; set; }

            /// <summary>
            /// The list of fields as provided by the data source
            /// </summary>
            public IReadOnlyList<Field> SourceFields { get; set; }

            /// <summary>
            /// The names of source fields to skip when inserting
            /// </summary>
            public HashSet<string> SkipFields { get; set; }
        }

        #endregion Private Classes
    }
}
