/*
 * Backs one window that creates a feature class, edits one, or imports a map layer into a new
 * database table, picking the mode from the WindowType passed in. Every bound property reads or
 * writes a working GISquirrelTableInfo, and the IDatabase built from a ConnectionFile answers the
 * schema, table, column, geometry-type and SRID lookups. Picking a layer fills the table info from
 * that layer in the background. Setting DataSource reloads the columns, which picks the id and
 * geometry columns, and the geometry column setter then probes the geometry type and SRID.
 * PerformValidation checks each mode differently. OK raises the close event with the results;
 * Cancel raises it with nulls and sets _isClosed first, which stops validation.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Catalog;
using System.Windows;
using Seldanix.GISquirrel.Pro.Db;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Seldanix.GISquirrel.Pro.Db.Properties;
using CimUnknownCoordinateSystem = ArcGIS.Core.Internal.CIM.UnknownCoordinateSystem;
using CimGeometryHelper = ArcGIS.Core.Internal.CIM.CIMGeomertyHelper;

namespace Seldanix.GISquirrel.Pro
{
    using Settings = Seldanix.GISquirrel.Pro.Db.Properties.Settings;

    /// <summary>
    /// Two constructors set up two groups of modes: one for new feature classes and layer imports,
    /// one for editing an existing feature class. Callers read the outcome only from the two close
    /// events.
    /// </summary>
    internal class FeatureClassViewModel : ViewModelBase
    {
        #region Private members

        /// <summary>
        /// Predefined geographic and projected coordinate systems. PopulateSpatialReferences fills
        /// this list at most once, and SelectedSpatialReference must be one of its entries.
        /// </summary>
        private IReadOnlyList<CoordinateSystemListEntry> _spatialReferences;
        /// <summary>
        /// List entry that mirrors SpatialReference. Setting either one brings the other into line
        /// through Wkid.
        /// </summary>
        private CoordinateSystemListEntry _selectedSpatialReference;
        /// <summary>
        /// Cached result of the SpatialReference getter. It is built lazily from _tableInfo.Srid,
        /// or set directly by the setter.
        /// </summary>
        private SpatialReference _spatialReference;
        private string _displayName;
        private string _selectedLayersError;
        /// <summary>
        /// Feature class name as it was when editing began. Validation allows this name, in any
        /// letter case, without calling it a duplicate, and the edit close event passes it back so
        /// the caller can find the original entry.
        /// </summary>
        private string _originalFeatureClassName;

        /// <summary>
        /// Matches a trailing parenthesised "point", "line" or "poly"/"polygon" suffix, with
        /// optional whitespace around it, at the very end of a name and ignoring case. For example,
        /// " (Line)" in "Roads (Line)".
        /// </summary>
        private readonly Regex _mapLinkGeomSuffixRegex = new Regex(@"\s*\(\s*(point|line|poly(gon)*)\s*\)\s*\z", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        private readonly HashSet<GeometryType> _geomTypes = new HashSet<GeometryType>()
        {
            GeometryType.Point,
            GeometryType.Polyline,
            GeometryType.Polygon,
            GeometryType.Multipoint
        };

        /// <summary>
        /// Geometry types already probed, keyed by BuildGeomColId. This avoids asking the database
        /// again when the same geometry column is chosen a second time. SwitchDatabase clears it.
        /// </summary>
        private readonly Dictionary<string, GeometryType> _checkedGeometryTypes = new Dictionary<string, GeometryType>();
        /// <summary>
        /// SRIDs already probed, under the same schema.table.column keys as _checkedGeometryTypes.
        /// It is also cleared by SwitchDatabase.
        /// </summary>
        private readonly Dictionary<string, SpatialReference> _checkedSrids = new Dictionary<string, SpatialReference>();

        /// <summary>
        /// Working table description. Almost every public property is a view onto one of its
        /// members, and this object is what the close events hand back.
        /// </summary>
        private GISquirrelTableInfo _tableInfo;
        private WindowType _windowType;
        private IDatabase _db;
        private ConnectionFile _connectionFile;
        /// <summary>
        /// Set by CancelCommand before it raises a close event, so that PerformValidation adds no
        /// errors to a window that is going away.
        /// </summary>
        private bool _isClosed;
        private bool _removeAddedLayer = true;
        private bool _addLayerToMap;
        /// <summary>
        /// Chosen import method. The ImportMethods getter resets it to a default each time the list
        /// is read, and the ImportMethod setter changes it.
        /// </summary>
        private ImportMethod _importMethod;

        /// <summary>
        /// Geometry types the target may have. Null means not yet known, and validation then skips
        /// the geometry type check.
        /// </summary>
        private GeometryType[] _geometryTypes;

        /// <summary>
        /// Lazily built list of the active map's feature layers, which the Layers getter shows.
        /// </summary>
        private ObservableCollection<LayerSelection> _fLayers;
        /// <summary>
        /// Holds the selected layer alone, or null when none is selected. ImportMethods and
        /// RefreshTableColumns read the selection from here.
        /// </summary>
        private ObservableCollection<LayerSelection> _fLayersSelected;
        private LayerSelection _selectedLayer;

        /// <summary>
        /// Schema names of the current database, loaded on first read of DbSchemas and cleared by
        /// SwitchDatabase.
        /// </summary>
        private List<string> _dbSchemas;
        private List<string> _dbTables;
        /// <summary>
        /// Every column of the current data source table. RefreshTableColumns splits it into
        /// _idColumns and _geomColumns.
        /// </summary>
        private List<ColumnInfo> _dbColumns;
        private List<string> _idColumns;
        private List<string> _geomColumns;

        /// <summary>
        /// Feature classes already registered in the database, keyed by name, loaded on the first
        /// duplicate-name check and cleared by SwitchDatabase.
        /// </summary>
        private Dictionary<string, GISquirrelTableInfo> _existingFeatureClasses;

        private bool _importClassHasDomains;

        #endregion

        #region Events

        /// <summary>
        /// OK passes the connection, database, table info, selected layer, import method and
        /// add-to-map flag. Cancel passes nulls, ImportMethod.All and false, so a handler must
        /// treat a null table info as a cancel.
        /// </summary>
        internal delegate void CloseImportWindowEventHandler(ConnectionFile connectionFile, IDatabase db, GISquirrelTableInfo tableInfo, FeatureLayer fLayer, ImportMethod importMethod, bool addLayerToMap);
        internal event CloseImportWindowEventHandler CloseFeatureClassImportWindow;

        /// <summary>
        /// OK passes the name the edit began with and the edited table info. Cancel passes two
        /// nulls.
        /// </summary>
        internal delegate void CloseEditWindowEventHandler(string originalFeatureClassName, GISquirrelTableInfo tableInfo);
        internal event CloseEditWindowEventHandler CloseFeatureClassEditWindow;

        #endregion

        #region Constructors

        /// <summary>
        /// Used for the NewFeatureClass and ImportLayer modes. With no connection file it falls
        /// back to the last used one. For a new feature class, the first entry of selectedLayers
        /// supplies the default name.
        /// </summary>
        internal FeatureClassViewModel(WindowType windowType, ConnectionFile connectionFile = null, List<LayerSelection> selectedLayers = null)
        {
            SetDefaults(windowType, connectionFile, selectedLayers);
        }

        /// <summary>
        /// Opens the window in EditFeatureClass mode on a given feature class and connection.
        /// </summary>
        internal FeatureClassViewModel(ConnectionFile connectionFile, GISquirrelTableInfo tableInfo)
        {
            Initialize(connectionFile, tableInfo);
        }

        #endregion

        #region Window title/status

        /// <summary>
        /// Builds the title from the window type the first time it is read and caches it. A value
        /// set through the protected setter takes over, until the value becomes empty again and the
        /// getter rebuilds it.
        /// </summary>
        public override string DisplayName
        {
            get
            {
                if (string.IsNullOrEmpty(_displayName))
                {
                    switch (_windowType)
                    {
                        case WindowType.EditFeatureClass:
                            _displayName = Resources.WindowDisplayNameFeatureClass + " ― " + Resources.FeatureClassEdit;
                            break;
                        case WindowType.ImportLayer:
                            _displayName = Resources.WindowDisplayNameFeatureClass + " ― " + Resources.FeatureClassImport;
                            break;
                        case WindowType.NewFeatureClass:
                            _displayName = Resources.WindowDisplayNameFeatureClass + " ― " + Resources.FeatureClassCreate;
                            break;
                        default:
                            _displayName = Resources.WindowDisplayNameFeatureClass;
                            break;
                    }
                }
                return _displayName;
            }

            protected set
            {
                SetProperty(ref _displayName, value, nameof(DisplayName));
            }
        }

        public override string WindowTitle
        {
            get { return DisplayName; }
        }

        #endregion

        #region Validation

        /// <summary>
        /// Import checks the layer, target schema and table, and that the target table does not
        /// already exist. New checks the spatial reference. Edit skips the database and
        /// geometry-type checks. All three modes need a unique name, an id column and a geometry
        /// column.
        /// </summary>
        protected override void PerformValidation()
        {
            if (!_isClosed)
            {
                switch (_windowType)
                {
                    case WindowType.ImportLayer:
                        if (_db == null)
                        {
                            AddError(Resources.ErrorNoDatabaseConnection, nameof(_db));
                        }
                        if (_selectedLayer == null)
                        {
                            AddError(Resources.ErrorSelectedLayer, nameof(SelectedLayer));
                        }
                        // The table info carries validation of its own, and any error it reports
                        // blocks OK here too.
                        if (_tableInfo.HasErrors)
                        {
                            AddError(Resources.ErrorFeatureClass, nameof(_tableInfo));
                        }
                        // Import has no original name to exempt, so any existing feature class
                        // with this name, in any letter case, is a conflict.
                        if (string.IsNullOrEmpty(FeatureClassName))
                        {
                            AddError(Resources.ErrorNoFeatureClassName, nameof(FeatureClassName));
                        }
                        else if (this.FeatureClassNameExists(FeatureClassName))
                        {
                            AddError(Resources.ErrorDuplicateFeatureClassName, nameof(FeatureClassName));
                        }
                        if (string.IsNullOrEmpty(DataSourceSchema))
                        {
                            AddError(Resources.ErrorDataSourceSchema, nameof(DataSourceSchema));
                        }
                        if (string.IsNullOrEmpty(DataSource))
                        {
                            AddError(Resources.ErrorTableName, nameof(DataSource));
                        }
                        // Import writes to a new table, so a schema.table that already exists is
                        // rejected. The "== true" comparison means that without a database this
                        // check adds no error.
                        if (_db?.ObjectExists(ObjectTypes.Table, DataSourceSchema, DataSource) == true)
                        {
                            AddError(Resources.ErrorDuplicateTableName, nameof(DataSource));
                        }
                        // GeometryTypes holds only the layer's own shape type, or an empty array,
                        // so a type outside it (or any type, when it is empty) is reported as
                        // unsupported.
                        if (GeometryTypes != null && !GeometryTypes.Contains(GeometryType))
                        {
                            AddError(Resources.ErrorUnsupportedGeometryType, nameof(GeometryType));
                        }
                        if (string.IsNullOrEmpty(IdColumn))
                        {
                            AddError(Resources.ErrorNoIdColumn, nameof(IdColumn));
                        }
                        if (string.IsNullOrEmpty(GeometryColumn))
                        {
                            AddError(Resources.ErrorNoGeometryColumn, nameof(GeometryColumn));
                        }
                        break;
                    case WindowType.NewFeatureClass:
                        if (_db == null)
                        {
                            AddError(Resources.ErrorNoDatabaseConnection, nameof(_db));
                        }
                        if (SelectedSpatialReference == null)
                        {
                            AddError(Resources.ErrorSelectedSpatialReference, nameof(SelectedSpatialReference));
                        }
                        if (GeometryTypes != null && !GeometryTypes.Contains(GeometryType))
                        {
                            AddError(Resources.ErrorUnsupportedGeometryType, nameof(GeometryType));
                        }
                        if (string.IsNullOrEmpty(FeatureClassName))
                        {
                            AddError(Resources.ErrorNoFeatureClassName, nameof(FeatureClassName));
                        }
                        else if (!string.Equals(FeatureClassName, _originalFeatureClassName, StringComparison.OrdinalIgnoreCase) && this.FeatureClassNameExists(FeatureClassName))
                        {
                            AddError(Resources.ErrorDuplicateFeatureClassName, nameof(FeatureClassName));
                        }
                        if (_tableInfo.HasErrors)
                        {
                            AddError(Resources.ErrorFeatureClass, nameof(_tableInfo));
                        }
                        if (string.IsNullOrEmpty(IdColumn))
                        {
                            AddError(Resources.ErrorNoIdColumn, nameof(IdColumn));
                        }
                        if (string.IsNullOrEmpty(GeometryColumn))
                        {
                            AddError(Resources.ErrorNoGeometryColumn, nameof(GeometryColumn));
                        }
                        break;
                    // Edit mode does not re-check the connection, the spatial reference or the
                    // geometry type, because these come from the feature class being edited.
                    case WindowType.EditFeatureClass:
                        if (string.IsNullOrEmpty(FeatureClassName))
                        {
                            AddError(Resources.ErrorNoFeatureClassName, nameof(FeatureClassName));
                        }
                        else if (!string.Equals(FeatureClassName, _originalFeatureClassName, StringComparison.OrdinalIgnoreCase) && this.FeatureClassNameExists(FeatureClassName))
                        {
                            AddError(Resources.ErrorDuplicateFeatureClassName, nameof(FeatureClassName));
                        }
                        if (string.IsNullOrEmpty(DataSourceSchema))
                        {
                            AddError(Resources.ErrorDataSourceSchema, nameof(DataSourceSchema));
                        }
                        if (string.IsNullOrEmpty(DataSource))
                        {
                            AddError(Resources.ErrorTableName, nameof(DataSource));
                        }
                        if (string.IsNullOrEmpty(IdColumn))
                        {
                            AddError(Resources.ErrorNoIdColumn, nameof(IdColumn));
                        }
                        if (string.IsNullOrEmpty(GeometryColumn))
                        {
                            AddError(Resources.ErrorNoGeometryColumn, nameof(GeometryColumn));
                        }
                        break;
                }
            }
        }

        #endregion

        #region Feature class layer import properties

        /// <summary>
        /// Error text for the layer selection, bound by the window. Only the private setter changes
        /// it.
        /// </summary>
        public string SelectedLayersError
        {
            get { return _selectedLayersError; }
            private set { SetProperty(ref _selectedLayersError, value, nameof(SelectedLayersError)); }
        }

        #endregion

        #region Public feature class properties

        public bool IsImporting
        {
            get { return _windowType == WindowType.ImportLayer; }
        }

        public bool IsCreating
        {
            get { return _windowType == WindowType.NewFeatureClass; }
        }

        /// <summary>
        /// Tests whether the saved last-used connection file still exists on disk. It does not look
        /// at the database held by this instance.
        /// </summary>
        public bool HasDatabase
        {
            get { return File.Exists(Settings.Default.LastUsedConnectionFile); }
        }

        /// <summary>
        /// Reads and writes _tableInfo.Name directly and raises a change only when the value
        /// differs under ordinal comparison.
        /// </summary>
        public string FeatureClassName
        {
            get { return _tableInfo.Name; }

            set
            {
                if (value != _tableInfo.Name)
                {
                    _tableInfo.Name = value;
                    OnPropertyChanged(nameof(FeatureClassName));
                }
            }
        }

        public string EditingGroup
        {
            get { return _tableInfo.EditingGroup; }

            set
            {
                if (value != _tableInfo.EditingGroup)
                {
                    _tableInfo.EditingGroup = value;
                    OnPropertyChanged(nameof(EditingGroup));
                }
            }
        }

        /// <summary>
        /// Returns true in every case. It is raised again after geometry changes so that bindings
        /// re-read it.
        /// </summary>
        public bool IsIndividualFeatureClass
        {
            get { return true; }
        }

        /// <summary>
        /// Set by GetGeometryType and read by validation. The single-entry or empty array doubles
        /// as the list of choices the window offers.
        /// </summary>
        public GeometryType[] GeometryTypes
        {
            get { return _geometryTypes; }

            private set
            {
                SetProperty(ref _geometryTypes, value, nameof(GeometryTypes));
            }
        }

        /// <summary>
        /// The getter dereferences _tableInfo without a null check. Raising DataSource as well lets
        /// bindings whose display depends on geometry refresh together.
        /// </summary>
        public GeometryType GeometryType
        {
            get { return _tableInfo.GeometryType; }

            set
            {
                if (_tableInfo != null && value != _tableInfo.GeometryType)
                {
                    _tableInfo.GeometryType = value;
                    OnPropertyChanged(nameof(GeometryType));
                    OnPropertyChanged(nameof(IsIndividualFeatureClass));
                    OnPropertyChanged(nameof(LayerSelectionMode));
                    OnPropertyChanged(nameof(DataSource));
                }
            }
        }

        /// <summary>
        /// Built once from the active map's flattened layer list, keeping feature layers only, and
        /// empty when no map is active. When exactly one layer exists, each read selects it. The
        /// SelectedLayer setter reacts only to a real change, so later reads do not start the setup
        /// again.
        /// </summary>
        public ObservableCollection<LayerSelection> Layers
        {
            get
            {
                if (_fLayers == null)
                {
                    if (MapView.Active?.Map != null)
                    {
                        _fLayers = new ObservableCollection<LayerSelection>(MapView.Active.Map.GetLayersAsFlattenedList().OfType<FeatureLayer>().Select(fl => new LayerSelection(fl.Name, fl, null, false)));
                    }
                    else
                    {
                        _fLayers = new ObservableCollection<LayerSelection>();
                    }
                }
                if (_fLayers.Count == 1)
                {
                    SelectedLayer = _fLayers[0];
                }
                return _fLayers;
            }
        }

        public LayerSelection SelectedLayer
        {
            get
            {
                return _selectedLayer;
            }

            set
            {
                // Acts only when the selection really changes. It first narrows _fLayersSelected
                // to the new layer, so that ImportMethods and RefreshTableColumns see it, and then
                // fills the table info from the layer in the background.
                if (SetProperty(ref _selectedLayer, value, nameof(SelectedLayer)))
                {
                    _fLayersSelected = _selectedLayer == null ? null : new ObservableCollection<LayerSelection> { _selectedLayer };
                    if (_selectedLayer != null)
                    {
                        // Runs off the UI thread in this order: pick the spatial reference, read
                        // the layer's id column, geometry type and Z/M on the QueuedTask, set the
                        // name and data source, then raise every affected property. The task is
                        // started but not awaited.
                        Task.Run(async () =>
                        {
                            // Uses the layer's spatial reference, or the map's as a fallback. When
                            // no list entry has the same Wkid, SelectedSpatialReference keeps its
                            // previous value.
                            var spatRef = await GetSpatialReferenceOfLayer(_selectedLayer.Layer) ?? MapView.Active?.Map?.SpatialReference;
                            var cSr = spatRef == null ? null : SpatialReferences?.FirstOrDefault<CoordinateSystemListEntry>(sr => sr.Wkid == spatRef.Wkid);
                            if (cSr != null)
                            {
                                SelectedSpatialReference = cSr;
                            }
                            await QueuedTask.Run(() => InitializeFromSelectedLayer());
                            // The name must be set first, as the data source below is derived from it.
                            if (string.IsNullOrEmpty(FeatureClassName))
                            {
                                _tableInfo.Name = _selectedLayer.Name;
                            }
                            // For a layer that already comes from a GISquirrel table, the target
                            // reuses that table's data source text. For any other layer, or when
                            // no table info is found, the name is formatted as a table name by the
                            // database.
                            if (await _selectedLayer.Layer.IsGISquirrelLayer())
                            {
                                var tableInfo = await (_selectedLayer.Layer.GetTableInfo(_db));
                                if (tableInfo != null)
                                {
                                    _tableInfo.DataSource = tableInfo.DataSource;
                                }
                                else
                                {
                                    _tableInfo.DataSource = GetDataSource(_tableInfo.Name);
                                }
                            }
                            else
                            {
                                _tableInfo.DataSource = GetDataSource(_tableInfo.Name);
                            }
                            // All bindings that depend on the layer are refreshed at the end,
                            // because the fields were written on _tableInfo directly and not
                            // through the property setters.
                            OnPropertyChanged(nameof(ImportMethods));
                            OnPropertyChanged(nameof(GeometryTypes));
                            OnPropertyChanged(nameof(IsIndividualFeatureClass));
                            OnPropertyChanged(nameof(LayerSelectionMode));
                            OnPropertyChanged(nameof(GeometryType));
                            OnPropertyChanged(nameof(SpatialReferences));
                            OnPropertyChanged(nameof(SpatialReference));
                            OnPropertyChanged(nameof(SpatialReferenceEnabled));
                            OnPropertyChanged(nameof(FeatureClassName));
                            OnPropertyChanged(nameof(EditingGroup));
                            OnPropertyChanged(nameof(IdColumn));
                            OnPropertyChanged(nameof(GeometryColumn));
                            OnPropertyChanged(nameof(Database));
                            OnPropertyChanged(nameof(DataSource));
                            OnPropertyChanged(nameof(FeatureClassName));
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Only one layer can be chosen, which matches _fLayersSelected holding at most one entry.
        /// </summary>
        public SelectionMode LayerSelectionMode
        {
            get { return SelectionMode.Single; }
        }

        public bool ImportClassHasDomains
        {
            get { return _importClassHasDomains; }
            set { SetProperty(ref _importClassHasDomains, value, nameof(ImportClassHasDomains)); }
        }

        /// <summary>
        /// Turns a feature class name into table-name text through the database's formatting. An
        /// empty name, or no database, returns the input unchanged, so null stays null.
        /// </summary>
        private string GetDataSource(string fClassName)
        {
            if (string.IsNullOrEmpty(fClassName) || _db == null)
            {
                return fClassName;
            }
            return _db.FormatTableName(fClassName, true);
        }

        /// <summary>
        /// The coordinate system can be changed only while none is set or the current one is
        /// unknown. A known reference, for example one read from the geometry column, locks the
        /// control.
        /// </summary>
        public bool SpatialReferenceEnabled
        {
            get { return SpatialReference == null || SpatialReference.IsUnknown; }
        }

        /// <summary>
        /// Built on first read. A positive Srid becomes that well-known ID's spatial reference.
        /// Zero or less becomes an unknown coordinate system, built on the QueuedTask and waited
        /// for, so this getter blocks until that work finishes.
        /// </summary>
        public SpatialReference SpatialReference
        {
            get
            {
                if (_spatialReference == null && _tableInfo != null)
                {
                    if (_tableInfo.Srid > 0) // If the user chose this srid, then we just show it.
                    {
                        _spatialReference = SpatialReferenceBuilder.CreateSpatialReference(_tableInfo.Srid);
                    }
                    else
                    {
                        QueuedTask.Run(() =>
                        {
                            _spatialReference = CimGeometryHelper.ToCoreSpatialReference(new CimUnknownCoordinateSystem());
                        }).Wait();
                    }
                }
                return _spatialReference;
            }

            // Null sets Srid to 0 and clears the selection; that clearing comes back here once
            // with null and then stops, because the selection is already null. A non-null value
            // that differs from the cached one first syncs the list entry by Wkid. Example:
            // setting WKID 4326 with no selection finds the 4326 entry. Selecting it calls this
            // setter again with a new 4326 reference. That inner call sees a matching selection
            // and stores the value, and the outer call then stores the original value.
            set
            {
                if (value == null)
                {
                    _tableInfo.Srid = 0;
                    if (SelectedSpatialReference != null)
                    {
                        SelectedSpatialReference = null;
                    }
                    OnPropertyChanged(nameof(SpatialReference));
                }
                else if (!value.IsEqual(_spatialReference, false))
                {
                    if (SelectedSpatialReference == null || SelectedSpatialReference.Wkid != value.Wkid)
                    {
                        PopulateSpatialReferences();
                        if (SpatialReferences != null)
                        {
                            var sr = SpatialReferences.FirstOrDefault(cse => cse.Wkid == value.Wkid);
                            if (sr != null)
                            {
                                SelectedSpatialReference = sr;
                            }
                        }
                    }
                    if (_tableInfo != null)
                    {
                        _tableInfo.Srid = value.Wkid;
                        _spatialReference = value;
                    }
                    OnPropertyChanged(nameof(SpatialReference));
                }
            }
        }

        /// <summary>
        /// Set only through PopulateSpatialReferences, so bindings see one change when the list is
        /// first loaded.
        /// </summary>
        public IReadOnlyList<CoordinateSystemListEntry> SpatialReferences
        {
            get { return _spatialReferences; }
            private set { SetProperty(ref _spatialReferences, value, nameof(SpatialReferences)); }
        }

        /// <summary>
        /// Picking an entry rebuilds SpatialReference from its Wkid, and clearing it clears
        /// SpatialReference. Both paths end in the SpatialReference setter, which keeps Srid in
        /// step.
        /// </summary>
        public CoordinateSystemListEntry SelectedSpatialReference
        {
            get { return _selectedSpatialReference; }

            set
            {
                if (SetProperty(ref _selectedSpatialReference, value, nameof(SelectedSpatialReference)))
                {
                    if (_selectedSpatialReference != null)
                    {
                        SpatialReference = SpatialReferenceBuilder.CreateSpatialReference(_selectedSpatialReference.Wkid);
                    }
                    else
                    {
                        SpatialReference = null;
                    }
                }
            }
        }

        /// <summary>
        /// Returns a new command on every read. The coordinate system dialog opens as a modal
        /// window owned by this window, or by the main window when none is set, and starts from the
        /// current SpatialReference.
        /// </summary>
        public ICommand BrowseSpatialReferenceCommand
        {
            get
            {
                return new RelayCommand(param =>
                {
                    // Needs to be run using the UI thread dispatcher.
                    Application.Current.Dispatcher.Invoke(
                        () =>
                        {
                            var window = new CoordinateSystemsWindow();
                            window.Owner = Window ?? Application.Current.MainWindow;
                            var viewModel = new CoordinateSystemsViewModel(SpatialReference, false);
                            window.DataContext = viewModel;

                            // Local function so that it can remove itself from the event it
                            // handles. It closes the dialog and disposes its view model before
                            // applying the result. A null result means the dialog was cancelled
                            // and nothing changes.
                            void handler(SpatialReference sr)
                            {
                                viewModel.CloseWindowEvent -= handler;
                                window.Close();
                                window = null;
                                viewModel.Dispose();
                                viewModel = null;
                                if (sr != null)
                                {
                                    // An unknown coordinate system is not taken over as chosen.
                                    // The user is told, and SpatialReference is reset to a fresh
                                    // unknown system on the QueuedTask without waiting for it.
                                    if (sr.IsUnknown)
                                    {
                                        string message = string.Format(Resources.ErrorMessageUnknownSpatialReference, sr.Name);
                                        MapHelpers.ShowMessageBox(message);
                                        _ = QueuedTask.Run(() =>
                                        {
                                            return SpatialReference = CimGeometryHelper.ToCoreSpatialReference(new CimUnknownCoordinateSystem());
                                        });
                                    }
                                    else
                                    {
                                        SpatialReference = sr;
                                        OnPropertyChanged(nameof(SpatialReference));
                                    }
                                }
                            }
                            viewModel.CloseWindowEvent += handler;
                            window.ShowDialog();
                        });
                });
            }
        }

        /// <summary>
        /// Loads the predefined geographic and projected systems only while the list is still null,
        /// so repeated calls cost nothing.
        /// </summary>
        private void PopulateSpatialReferences()
        {
            if (SpatialReferences == null)
            {
                SpatialReferences = GeometryEngine.Instance.GetPredefinedCoordinateSystemList(CoordinateSystemFilter.GeographicCoordinateSystem | CoordinateSystemFilter.ProjectedCoordinateSystem);
            }
        }

        /// <summary>
        /// Must run on the QueuedTask, because it reads the layer's feature class. It fills the id
        /// column, the geometry type from the layer's shape type, and Z/M support from the feature
        /// class definition when one exists.
        /// </summary>
        private void InitializeFromSelectedLayer()
        {
            _tableInfo.IdColumn = this.FindIdColumnName(null);
            _tableInfo.GeometryType = _selectedLayer.Layer.ShapeType.ToCoreGeometryType();
            FeatureClassDefinition fcDefinition = _selectedLayer.Layer?.GetFeatureClass()?.GetDefinition();
            if (fcDefinition != null)
            {
                _tableInfo.HasZ = fcDefinition.HasZ();
                _tableInfo.HasM = fcDefinition.HasM();
            }
        }

        /// <summary>
        /// Reads the layer's feature class spatial reference on the QueuedTask. When there is none,
        /// it returns an unknown coordinate system, so the returned task's result is not null.
        /// </summary>
        private async Task<SpatialReference> GetSpatialReferenceOfLayer(FeatureLayer geoFeatureLayer)
        {
            SpatialReference spatialReference = null;
            await QueuedTask.Run(() =>
            {
                spatialReference = geoFeatureLayer.GetFeatureClass()?.GetDefinition().GetSpatialReference();
                if (spatialReference == null)
                {
                    spatialReference = CimGeometryHelper.ToCoreSpatialReference(new CimUnknownCoordinateSystem());
                }
            });
            return spatialReference;
        }

        /// <summary>
        /// Takes the active map's spatial reference. Without one it blocks on the QueuedTask to
        /// build an unknown coordinate system.
        /// </summary>
        private SpatialReference GetSpatialReferenceOfMap()
        {
            SpatialReference spatialReference = MapView.Active?.Map?.SpatialReference;
            if (spatialReference == null)
            {
                QueuedTask.Run(() =>
                {
                    return spatialReference = CimGeometryHelper.ToCoreSpatialReference(new CimUnknownCoordinateSystem());
                }).Wait();
            }
            return spatialReference;
        }

        /// <summary>
        /// Reading the list also resets the chosen method. It is set to All, then to Selected when
        /// the selected layer has at least one selected feature, and ImportMethod is raised so the
        /// combo box shows that default. For example, a layer with 3 selected features yields both
        /// entries, with Selected chosen.
        /// </summary>
        public List<string> ImportMethods
        {
            get
            {
                List<string> methods = new List<string>();
                methods.Add(Resources.ImportMethodAllFeatures);
                _importMethod = Db.ImportMethod.All;
                if (_fLayersSelected != null)
                {
                    if (_fLayersSelected.Sum((gfl) => gfl.Layer.SelectionCount) > 0)
                    {
                        methods.Add(Resources.ImportMethodSelectedFeatures);
                        _importMethod = Db.ImportMethod.Selected;
                    }
                }
                OnPropertyChanged(nameof(ImportMethod));
                return methods;
            }
        }

        /// <summary>
        /// Maps the bound display text to the enum. Any text other than the selected-features
        /// string, null included, means All.
        /// </summary>
        public string ImportMethod
        {
            get
            {
                if (_importMethod == Db.ImportMethod.Selected)
                {
                    return Resources.ImportMethodSelectedFeatures;
                }
                else
                {
                    return Resources.ImportMethodAllFeatures;
                }
            }

            set
            {
                if (value == Resources.ImportMethodSelectedFeatures)
                {
                    _importMethod = Db.ImportMethod.Selected;
                }
                else
                {
                    _importMethod = Db.ImportMethod.All;
                }
            }
        }

        /// <summary>
        /// Path of the current connection file, or null when there is none.
        /// </summary>
        public string Database
        {
            get
            {
                return _connectionFile?.File;
            }
        }

        /// <summary>
        /// Lets the user pick one connection file with the .asq extension. A non-empty path
        /// replaces _connectionFile and switches to it without asking to create the metadata table.
        /// </summary>
        public ICommand OpenDatabaseCommand
        {
            get
            {
                return new RelayCommand(param =>
                {
                    var browseProjectFilter = new BrowseProjectFilter
                    {
                        BrowsingFilesMode = true,
                        FileExtension = ".asq",
                        Name = Resources.FileTypeConnectionFile + " (*" + ".asq" + ")"
                    };
                    var openItemDlg = new OpenItemDialog
                    {
                        Title = Resources.WindowTitleBrowseConnectionFileOpen,
                        BrowseFilter = browseProjectFilter,
                        MultiSelect = false
                    };
                    if (openItemDlg.ShowDialog() == true && openItemDlg.Items.Count == 1)
                    {
                        if (!string.IsNullOrEmpty(openItemDlg.Items.First().Path))
                        {
                            _connectionFile = new ConnectionFile(openItemDlg.Items.First().Path);
                            SwitchDatabase(false);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Opens the connection dialog modally. A returned connection file is switched to, with the
        /// metadata table prompt enabled. A null result reports an error naming the current file.
        /// The progress dialog is hidden in the finally block, after the modal dialog has returned.
        /// </summary>
        public ICommand NewDatabaseCommand
        {
            get
            {
                return new RelayCommand(param =>
                {
                    try
                    {
                        MapHelpers.ShowProgressDialog("Working...");
                        ConnectionWindowMssql window = new ConnectionWindowMssql();
                        var viewModel = new ConnectionViewModelMssql();
                        window.DataContext = viewModel;

                        // Local function so that it can detach itself from CloseWindowEvent after
                        // closing and disposing the dialog.
                        void handler(ConnectionFile connectionFile)
                        {
                            viewModel.CloseWindowEvent -= handler;
                            window.Close();
                            window = null;
                            viewModel.Dispose();
                            viewModel = null;
                            if (connectionFile != null)
                            {
                                _connectionFile = connectionFile;
                                SwitchDatabase(true);
                            }
                            else
                            {
                                MapHelpers.ShowErrorToast(string.Format(Resources.ErrorConnectionFile, _connectionFile.File));
                            }
                        }
                        viewModel.CloseWindowEvent += handler;
                        window.ShowDialog();
                    }
                    catch (Exception ex)
                    {
                        MapHelpers.ShowErrorMessage(ex);
                    }
                    finally
                    {
                        MapHelpers.HideProgressDialog();
                    }
                });
            }
        }

        public WindowType FeatureClassWindowType
        {
            get { return _windowType; }
        }

        /// <summary>
        /// Loaded from the database on first read and kept until SwitchDatabase clears it. It stays
        /// null while there is no database.
        /// </summary>
        public List<string> DbSchemas
        {
            get
            {
                if (_dbSchemas == null && _db != null)
                {
                    try
                    {
                        ShowWaitCursor();
                        _dbSchemas = _db.GetSchemas();
                    }
                    finally
                    {
                        RestoreCursor();
                    }
                }
                return _dbSchemas;
            }
        }

        /// <summary>
        /// Queries the tables again on every read, while the wait cursor shows. It returns null
        /// until a schema is set.
        /// </summary>
        public List<string> DbTables
        {
            get
            {
                if (_tableInfo != null && _connectionFile != null && !string.IsNullOrEmpty(DataSourceSchema))
                {
                    try
                    {
                        ShowWaitCursor();
                        _dbTables = _db.GetTables(DataSourceSchema);
                    }
                    finally
                    {
                        RestoreCursor();
                    }
                    return _dbTables;
                }
                return null;
            }
        }

        /// <summary>
        /// Returns an empty list, never null, so bindings always have a source.
        /// </summary>
        public List<string> GeometryColumns
        {
            get { return _geomColumns == null ? new List<string>() : _geomColumns; }
        }

        public List<string> IdColumns
        {
            get { return _idColumns == null ? new List<string>() : _idColumns; }
        }

        /// <summary>
        /// Accepts only a schema in DbSchemas, and stores the list's own string. For example, "dbo"
        /// is kept when the list contains "dbo", while a name that is not listed, or any name when
        /// the list is null, is ignored. DbTables is raised because the table list depends on the
        /// schema.
        /// </summary>
        public string DataSourceSchema
        {
            get
            {
                return _tableInfo?.DataSourceSchema;
            }

            set
            {
                if (_tableInfo != null && (string.IsNullOrEmpty(_tableInfo.DataSourceSchema) || value != _tableInfo.DataSourceSchema))
                {
                    int ix = DbSchemas?.IndexOf(value) ?? -1;
                    if (ix > -1)
                    {
                        _tableInfo.DataSourceSchema = _dbSchemas[ix];
                        OnPropertyChanged(nameof(DataSourceSchema));
                        OnPropertyChanged(nameof(DbTables));
                        if (_windowType == WindowType.ImportLayer)
                        {
                            OnPropertyChanged(nameof(DataSource));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Any change reloads the column lists and re-picks the id and geometry columns. In
        /// ImportLayer mode the schema binding is refreshed as well.
        /// </summary>
        public string DataSource
        {
            get
            {
                return _tableInfo?.DataSource;
            }

            set
            {
                if (_tableInfo != null && _tableInfo.DataSource != value)
                {
                    _tableInfo.DataSource = value;
                    OnPropertyChanged(nameof(DataSource));
                    if (_windowType == WindowType.ImportLayer)
                    {
                        OnPropertyChanged(nameof(DataSourceSchema));
                    }
                    RefreshTableColumns();
                }
            }
        }

        /// <summary>
        /// Plain pass-through to the table info. Changes are raised only when the value differs.
        /// </summary>
        public string IdColumn
        {
            get
            {
                return _tableInfo?.IdColumn;
            }

            set
            {
                if (_tableInfo != null && _tableInfo.IdColumn != value)
                {
                    _tableInfo.IdColumn = value;
                    OnPropertyChanged(nameof(IdColumn));
                }
            }
        }

        /// <summary>
        /// A change probes the new column's geometry type and then its SRID. Both use the caches,
        /// so returning to an earlier column does not query the database again.
        /// </summary>
        public string GeometryColumn
        {
            get
            {
                return _tableInfo?.GeometryColumn;
            }

            set
            {
                if (_tableInfo != null && value != _tableInfo.GeometryColumn)
                {
                    _tableInfo.GeometryColumn = value;
                    OnPropertyChanged(nameof(GeometryColumn));
                    GetGeometryType(value);
                    GetSrid(_tableInfo.GeometryColumn);
                }
            }
        }

        /// <summary>
        /// Opens the SQL script window for the current database and table info. It can run only
        /// while a database is connected. When the dialog returns a table info, the schema, data
        /// source and columns are re-read, plus the table list if a new view was made.
        /// </summary>
        public ICommand CreateSqlCommand
        {
            get
            {
                return new RelayCommand(param =>
                {
                    try
                    {
                        SqlScriptWindow window = new SqlScriptWindow();
                        window.Owner = Window ?? Application.Current.MainWindow;
                        var viewModel = new SqlScriptViewModel(_db, _tableInfo);
                        window.DataContext = viewModel;

                        void handler(GISquirrelTableInfo tableInfo)
                        {
                            viewModel.CloseWindowEvent -= handler;
                            window.Close();
                            window = null;
                            if (tableInfo != null)
                            {
                                if (viewModel.IsNewView)
                                {
                                    OnPropertyChanged(nameof(DbTables));
                                }
                                OnPropertyChanged(nameof(DataSourceSchema));
                                OnPropertyChanged(nameof(DataSource));
                                RefreshTableColumns();
                            }
                            viewModel.Dispose();
                            viewModel = null;
                        }
                        viewModel.CloseWindowEvent += handler;
                        window.ShowDialog();
                    }
                    catch (Exception ex)
                    {
                        MapHelpers.ShowErrorMessage(ex);
                    }
                    finally
                    {
                        MapHelpers.HideProgressDialog();
                    }
                }, param => { return _db != null; });
            }
        }

        public bool AddLayerToMap
        {
            get { return _addLayerToMap; }
            set { SetProperty(ref _addLayerToMap, value, nameof(AddLayerToMap)); }
        }

        /// <summary>
        /// Enabled only while validation reports no errors. Import marks the target as a table and
        /// raises the import event. New and Edit ask the database what kind of object the data
        /// source is. An Unknown result or an exception is shown to the user, but the edit event is
        /// still raised.
        /// </summary>
        public ICommand OkCommand
        {
            get
            {
                return new RelayCommand(param =>
                {
                    switch (_windowType)
                    {
                        case WindowType.ImportLayer:
                            _tableInfo.DataSourceType = DataSourceType.Table;
                            CloseFeatureClassImportWindow?.Invoke(_connectionFile, _db, _tableInfo, SelectedLayer?.Layer, _importMethod, _addLayerToMap);
                            break;
                        case WindowType.NewFeatureClass:
                        case WindowType.EditFeatureClass:
                            try
                            {
                                if (_db != null)
                                {
                                    DataSourceType dst = _db.GetDataSourceType(_tableInfo);
                                    if (dst == DataSourceType.Unknown)
                                    {
                                        MapHelpers.ShowErrorToast(string.Format(Resources.ErrorFeatureClassDataSourceType, string.IsNullOrEmpty(_tableInfo.Name) ? Resources.ErrorFeatureClassDataSourceNameStringUnknown : string.Format(Resources.ErrorFeatureClassDataSourceNameString, _tableInfo.Name)));
                                    }
                                    _tableInfo.DataSourceType = dst;
                                }
                            }
                            catch (Exception ex)
                            {
                                MapHelpers.ShowErrorMessage(ex);
                            }
                            CloseFeatureClassEditWindow?.Invoke(_originalFeatureClassName, _tableInfo);
                            break;
                    }
                },
                param =>
                {
                    return !HasErrors;
                });
            }
        }

        /// <summary>
        /// The flag is set and the close event raised only when a handler is attached, so without
        /// one the window stays open and keeps validating.
        /// </summary>
        public ICommand CancelCommand
        {
            get
            {
                return new RelayCommand(param =>
                {
                    switch (_windowType)
                    {
                        case WindowType.ImportLayer:
                            if (CloseFeatureClassImportWindow != null)
                            {
                                _isClosed = true;
                                CloseFeatureClassImportWindow(null, null, null, null, Db.ImportMethod.All, false);
                            }
                            break;
                        case WindowType.NewFeatureClass:
                        case WindowType.EditFeatureClass:
                            if (CloseFeatureClassEditWindow != null)
                            {
                                _isClosed = true;
                                CloseFeatureClassEditWindow(null, null);
                            }
                            break;
                    }
                });
            }
        }

        #endregion

        #region Private feature class methods

        /// <summary>
        /// Prepares edit mode from an existing table info and remembers its name. With a working
        /// database it selects the list entry whose Wkid equals Srid. SingleOrDefault throws if two
        /// entries share that Wkid. The columns are then reloaded without a second wait cursor,
        /// because one is already showing.
        /// </summary>
        private void Initialize(ConnectionFile connectionFile, GISquirrelTableInfo tableInfo)
        {
            _windowType = WindowType.EditFeatureClass;
            _tableInfo = new GISquirrelTableInfo(tableInfo);
            _originalFeatureClassName = tableInfo.Name;
            try
            {
                ShowWaitCursor();
                IDatabase db = DbFactory.CreateDb(connectionFile);
                if (db != null)
                {
                    _db = db;
                    _connectionFile = connectionFile;
                    PopulateSpatialReferences();
                    CoordinateSystemListEntry sr = _spatialReferences.SingleOrDefault(cse => cse.Wkid == _tableInfo.Srid);
                    if (sr != null)
                    {
                        SelectedSpatialReference = sr;
                    }
                    RefreshTableColumns(false);
                }
            }
            finally
            {
                RestoreCursor();
            }
        }

        /// <summary>
        /// Without a connection file it uses the saved last-used one when that file exists, or else
        /// a default ConnectionFile. The database is kept only if CheckMetadataTable passes.
        /// Defaults then follow the mode: import takes the id column, the database's geometry
        /// column name and an unknown spatial reference; other modes take the map's spatial
        /// reference, and new may take the first selected layer's name.
        /// </summary>
        private void SetDefaults(WindowType windowType, ConnectionFile connectionFile, List<LayerSelection> selectedLayers)
        {
            try
            {
                _windowType = windowType;
                _tableInfo = new GISquirrelTableInfo();
                if (connectionFile == null)
                {
                    if (File.Exists(Settings.Default.LastUsedConnectionFile))
                    {
                        connectionFile = new ConnectionFile(Settings.Default.LastUsedConnectionFile);
                    }
                    else
                    {
                        connectionFile = new ConnectionFile();
                    }
                }
                IDatabase db = DbFactory.CreateDb(connectionFile);
                if (db != null)
                {
                    if (db.CheckMetadataTable(true))
                    {
                        try
                        {
                            _db = db;
                            _connectionFile = connectionFile;
                            _tableInfo.DataSourceCatalog = _connectionFile.Database;
                        }
                        catch (Exception)
                        {
                            // If reading the connection's database fails, the new-connection
                            // dialog is offered in place of this connection.
                            NewDatabaseCommand.Execute(null);
                        }
                    }
                    if (_db != null)
                    {
                        PopulateSpatialReferences();

                        if (_windowType == WindowType.ImportLayer)
                        {
                            _tableInfo.IdColumn = this.FindIdColumnName(null);
                            _tableInfo.GeometryColumn = _db.GeometryColumnName;

                            // Started without waiting, so SpatialReference may still be unset when
                            // the constructor returns.
                            QueuedTask.Run(() =>
                            {
                                return SpatialReference = CimGeometryHelper.ToCoreSpatialReference(new CimUnknownCoordinateSystem());
                            });
                        }
                        else
                        {
                            SpatialReference = GetSpatialReferenceOfMap();
                            OnPropertyChanged(nameof(SpatialReference));
                            if (_windowType == WindowType.NewFeatureClass)
                            {
                                if (selectedLayers != null)
                                {
                                    if (selectedLayers.Count > 0)
                                    {
                                        FeatureClassName = selectedLayers.First().Name;
                                    }
                                }
                            }
                        }
                        // The user's default schema wins, and the database-wide default is used
                        // only when it is empty. The DataSourceSchema setter still ignores a name
                        // that DbSchemas does not list.
                        if (string.IsNullOrEmpty(_db.UserDefaultSchema))
                        {
                            this.DataSourceSchema = _db.GlobalDefaultSchema;
                        }
                        else
                        {
                            this.DataSourceSchema = _db.UserDefaultSchema;
                        }
                        OnPropertyChanged(nameof(DbTables));
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Takes effect only when the new database passes the metadata check. Otherwise the old
        /// database stays and an error is shown. Each cache tied to a database is cleared first, so
        /// that schemas, duplicate names, geometry types and SRIDs are read from the new database.
        /// The choice is saved as the last used connection, which SetDefaults and HasDatabase read.
        /// </summary>
        private void SwitchDatabase(bool promptMetadataTable)
        {
            IDatabase db = DbFactory.CreateDb(_connectionFile);
            if (db != null && db.CheckMetadataTable(promptMetadataTable))
            {
                _db = db;
                _tableInfo.DataSourceCatalog = _connectionFile.Database;
                _tableInfo.DataSourceSchema = null;
                _dbSchemas = null;
                _existingFeatureClasses = null;
                _checkedGeometryTypes.Clear();
                _checkedSrids.Clear();
                OnPropertyChanged(nameof(Database));
                OnPropertyChanged(nameof(DbSchemas));
                OnPropertyChanged(nameof(DataSourceSchema));
                OnPropertyChanged(nameof(DataSource));
                OnPropertyChanged(nameof(DbTables));

                // The schema is set before DataSource because the DataSource setter reloads the
                // columns from the current schema. The geometry column is set last, so its probes
                // run against the new table.
                this.DataSourceSchema = string.IsNullOrEmpty(_db.UserDefaultSchema) ? _db.GlobalDefaultSchema : _db.UserDefaultSchema;
                this.DataSource = GetDataSource(this.DataSource);
                this.IdColumn = this.FindIdColumnName(null);
                this.GeometryColumn = _db.GeometryColumnName;

                Settings.Default.LastUsedDatabaseType = Enum.GetName(typeof(DatabaseType), _connectionFile.DatabaseType);
                Settings.Default.LastUsedConnectionFile = _connectionFile.File;
                Settings.Default.Save();
            }
            else
            {
                MapHelpers.ShowErrorToast(string.Format(Resources.ErrorConnectionFile, _connectionFile.File));
            }
        }

        /// <summary>
        /// Returns false without a database or for an empty name. The first call loads every
        /// feature class into a dictionary. ToDictionary throws if two names match exactly. The
        /// lookup ignores case, so "roads" counts as existing when "Roads" is registered.
        /// </summary>
        private bool FeatureClassNameExists(string name)
        {
            if (_db != null && !string.IsNullOrEmpty(name))
            {
                if (_existingFeatureClasses == null)
                {
                    ShowWaitCursor();
                    try
                    {
                        // RunSync blocks the calling thread until the asynchronous query finishes.
                        _existingFeatureClasses = AsyncHelpers.RunSync(() => _db.GetFeatureClasses())
                            .ToDictionary(tbi => tbi.Name, tbi => tbi, StringComparer.Ordinal);
                    }
                    finally
                    {
                        RestoreCursor();
                    }
                }
                if (_existingFeatureClasses?.Keys.Contains(name, StringComparer.OrdinalIgnoreCase) == true)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Saves the current id and geometry column names, clears them, reloads the table's
        /// columns, and splits them into identity and geometry lists. The id and geometry columns
        /// are then re-picked by mode. Clearing the fields directly makes the later property sets
        /// count as changes, so they raise events and start the geometry probes.
        /// </summary>
        private void RefreshTableColumns(bool showWaitCursor = true)
        {
            if (_tableInfo != null && _db != null)
            {
                if (showWaitCursor)
                {
                    ShowWaitCursor();
                }
                try
                {
                    string idColumn = _tableInfo.IdColumn, geometryColumn = _tableInfo.GeometryColumn;
                    _tableInfo.IdColumn = null;
                    _tableInfo.GeometryColumn = null;
                    _dbColumns = _db.GetColumns(_tableInfo.DataSourceSchema, _tableInfo.DataSource);
                    _idColumns = (from ci in _dbColumns where ci.SpecialColumn == SpecialColumn.Identity select ci.ColumnName).ToList<string>();
                    _geomColumns = (from ci in _dbColumns where ci.SpecialColumn == SpecialColumn.Geometry select ci.ColumnName).ToList<string>();

                    OnPropertyChanged(nameof(IdColumns));
                    OnPropertyChanged(nameof(GeometryColumns));
                    switch (_windowType)
                    {
                        // Edit mode keeps the earlier choice when it is still present. Example:
                        // the earlier geometry column "Shape" with columns ["Geom","Shape"] stays
                        // "Shape", and with only ["Geom"] the single column is taken. With no
                        // identity columns, IdColumn stays null.
                        case WindowType.EditFeatureClass:
                            if (string.IsNullOrEmpty(_tableInfo.IdColumn) && _idColumns.Count > 0)
                            {
                                IdColumn = _idColumns.Contains(idColumn) ? idColumn : _idColumns[0];
                            }
                            switch (_geomColumns?.Count)
                            {
                                case null:
                                case 0:
                                    GeometryColumn = null;
                                    break;
                                case 1:
                                    GeometryColumn = _geomColumns.First<string>();
                                    break;
                                default:
                                    if (string.IsNullOrEmpty(_tableInfo.GeometryColumn))
                                    {
                                        GeometryColumn = _geomColumns.Contains(geometryColumn) ? geometryColumn : _geomColumns.First<string>();
                                    }
                                    break;
                            }
                            break;
                        // New mode always takes the first identity and the first geometry column
                        // the table reports.
                        case WindowType.NewFeatureClass:
                            if (_idColumns.Count > 0)
                            {
                                IdColumn = _idColumns[0];
                            }
                            if (_geomColumns.Count > 0)
                            {
                                GeometryColumn = _geomColumns.First<string>();
                            }
                            break;
                        // Import mode takes the selected layer's object ID field name on the
                        // QueuedTask without waiting, or FindIdColumnName when no layer is
                        // selected. The geometry column is always the database's default name.
                        case WindowType.ImportLayer:
                            if (_fLayersSelected != null && _fLayersSelected.Count > 0)
                            {
                                // Select the OIDFieldName column of the first selected layer.
                                QueuedTask.Run(() => IdColumn = _fLayersSelected[0].Layer.GetFeatureClass().GetDefinition().GetObjectIDField());
                            }
                            else
                            {
                                IdColumn = this.FindIdColumnName(null);
                            }
                            OnPropertyChanged(nameof(IdColumn));

                            GeometryColumn = _db.GeometryColumnName;
                            OnPropertyChanged(nameof(GeometryColumn));
                            break;
                    }
                }
                finally
                {
                    if (showWaitCursor)
                    {
                        RestoreCursor();
                    }
                }
            }
        }

        /// <summary>
        /// Takes the database's id column name when the setting asks for it. Otherwise it blocks on
        /// the QueuedTask to read the selected layer's object ID field, formatted by the database,
        /// and sets ImportClassHasDomains according to whether any field has a domain. Without a
        /// database, or with no layer in the second case, the argument is returned unchanged.
        /// </summary>
        private string FindIdColumnName(string idColumnName = null)
        {
            if (_db != null)
            {
                if (Settings.Default.IdColumnNameDefaultToDb)
                {
                    idColumnName = _db.IdColumnName;
                }
                else
                {
                    FeatureLayer fLayer = SelectedLayer?.Layer;
                    if (fLayer != null)
                    {
                        QueuedTask.Run(() =>
                        {
                            FeatureClassDefinition fciDefinition = fLayer.GetFeatureClass()?.GetDefinition();
                            if (fciDefinition != null)
                            {
                                idColumnName = _db.FormatColumnName(fciDefinition.GetObjectIDField(), true);
                                ImportClassHasDomains = false;
                                foreach (ArcGIS.Core.Data.Field field in fciDefinition.GetFields())
                                {
                                    if (field.GetDomain() != null)
                                    {
                                        ImportClassHasDomains = true;
                                        break;
                                    }
                                }
                            }
                        }).Wait();
                    }
                }
            }
            return idColumnName;
        }

        /// <summary>
        /// Outside import it finds the column's geometry type in the cache or from the database.
        /// Then it limits GeometryTypes to that single type, or to an empty array when the type is
        /// not one of the four supported ones. Validation rejects every type against an empty
        /// array. Import instead reads the layer's shape type, blocking on the QueuedTask, and
        /// allows only that type.
        /// </summary>
        private void GetGeometryType(string geometryColumn)
        {
            if (this.FeatureClassWindowType != WindowType.ImportLayer)
            {
                string gcId = null;
                // An empty column name skips the cache. The database call takes the name by ref
                // and may fill it in, so the cache key is built from the name it hands back.
                if (string.IsNullOrEmpty(geometryColumn) || !_checkedGeometryTypes.TryGetValue(gcId = BuildGeomColId(_tableInfo.DataSourceSchema, _tableInfo.DataSource, geometryColumn), out GeometryType outGeometryType))
                {
                    GeometryType geometryType = _db.TableGeometryType(_tableInfo.DataSource, ref geometryColumn, _tableInfo.DataSourceSchema);
                    // An Unknown type is reported but still stored and cached, so picking the same
                    // column again gives Unknown without another query.
                    if (geometryType == GeometryType.Unknown)
                    {
                        MapHelpers.ShowErrorToast(string.Format(Resources.ErrorTableGeometryType, _db.QualifyTableName(_tableInfo.DataSourceSchema, _tableInfo.DataSource, true)));
                    }

                    GeometryType = geometryType;
                    if (string.IsNullOrEmpty(gcId))
                    {
                        gcId = BuildGeomColId(_tableInfo.DataSourceSchema, _tableInfo.DataSource, geometryColumn);
                    }
                    _checkedGeometryTypes.Add(gcId, GeometryType);
                }
                else
                {
                    GeometryType = outGeometryType;
                }

                switch (GeometryType)
                {
                    case GeometryType.Point:
                    case GeometryType.Polyline:
                    case GeometryType.Polygon:
                    case GeometryType.Multipoint:
                        GeometryTypes = new GeometryType[] { GeometryType };
                        break;
                    default:
                        GeometryTypes = new GeometryType[] { };
                        break;
                }
                // A feature class with no name yet is named after its data source table.
                if (string.IsNullOrEmpty(_tableInfo.Name))
                {
                    _tableInfo.Name = DataSource;
                }
                OnPropertyChanged(nameof(GeometryType));
                OnPropertyChanged(nameof(GeometryTypes));
                OnPropertyChanged(nameof(GeometryType));
                OnPropertyChanged(nameof(FeatureClassName));
                OnPropertyChanged(nameof(EditingGroup));
                OnPropertyChanged(nameof(IsIndividualFeatureClass));
            }
            else
            {
                if (SelectedLayer != null)
                {
                    GeometryType geomType = GeometryType.Unknown;
                    AsyncHelpers.RunSync(() => QueuedTask.Run(() =>
                    {
                        FeatureClassDefinition fciDefinition = SelectedLayer?.Layer?.GetFeatureClass()?.GetDefinition();
                        if (fciDefinition != null)
                        {
                            geomType = fciDefinition.GetShapeType();
                        }
                    }));
                    GeometryTypes = new GeometryType[] { geomType };
                }
            }
        }

        /// <summary>
        /// Outside import it finds the column's SRID in the cache or from the database, and applies
        /// it as SpatialReference. Only a result that is an int and builds a non-null reference is
        /// applied and cached. Any other result shows an error, caches nothing, and leaves
        /// SpatialReference unchanged.
        /// </summary>
        private void GetSrid(string geometryColumn)
        {
            if (this.FeatureClassWindowType != WindowType.ImportLayer)
            {
                string gcId = null;
                if (string.IsNullOrEmpty(geometryColumn) || !_checkedSrids.TryGetValue(gcId = BuildGeomColId(_tableInfo.DataSourceSchema, _tableInfo.DataSource, geometryColumn), out SpatialReference spatRef))
                {
                    // TableSrid may fill in the geometry column name through ref, so the cache key
                    // is built only afterwards when none was built before.
                    if (_db.TableSrid(_tableInfo.DataSource, ref geometryColumn, _tableInfo.DataSourceSchema) is int srid && (spatRef = SpatialReferenceBuilder.CreateSpatialReference(srid)) != null)
                    {
                        SpatialReference = spatRef;
                        if (string.IsNullOrEmpty(gcId))
                        {
                            gcId = BuildGeomColId(_tableInfo.DataSourceSchema, _tableInfo.DataSource, geometryColumn);
                        }
                        _checkedSrids.Add(gcId, spatRef);
                        OnPropertyChanged(nameof(SpatialReference));
                    }
                    else
                    {
                        MapHelpers.ShowErrorToast(string.Format(Resources.ErrorTableSrid, _db.QualifyTableName(_tableInfo.DataSourceSchema, _tableInfo.DataSource, true)));
                    }
                }
                else
                {
                    SpatialReference = spatRef;
                    OnPropertyChanged(nameof(SpatialReference));
                }
            }
        }

        /// <summary>
        /// Cache key for _checkedGeometryTypes and _checkedSrids. For example, ("dbo", "Roads",
        /// "Shape") gives "dbo.Roads.Shape", and a null schema gives ".Roads.Shape".
        /// </summary>
        private string BuildGeomColId(string schemaName, string tableName, string geometryColumn)
        {
            return $"{schemaName}.{tableName}.{geometryColumn}";
        }

        #endregion
    }
}
