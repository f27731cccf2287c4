/*
 * Holds one feature class's metadata row as settable properties, each setter passing its backing
 * field to SetProperty of the ObservableObject base. The copy constructor makes a snapshot that
 * can be edited while the source stays unchanged. PerformValidation reports the fields a feature
 * class cannot do without.
 */
using ArcGIS.Core.Geometry;
using Seldanix.GISquirrel.Pro.Db.Properties;

namespace Seldanix.GISquirrel.Pro.Db
{
    /// <summary>
    /// A feature class: one row of the metadata table.
    /// </summary>
    public class GISquirrelTableInfo : ObservableObject
    {
        #region Private Fields

        private string? _name;
        private string? _dataSourceCatalog;
        private string? _dataSourceSchema;
        private string? _dataSource;
        private DataSourceType _dataSourceType;
        private string? _editingGroup;
        private string? _idColumn;
        private string? _geometryColumn;
        private GeometryType _geometryType;
        private int _srid;
        private bool _hasZ;
        private bool _hasM;
        private string? _metadata;

        #endregion Private Fields

        #region Constructors

        /// <summary>
        /// Leaves every field at its default: the strings null, DataSourceType Unknown, Srid 0,
        /// HasZ and HasM false.
        /// </summary>
        public GISquirrelTableInfo()
        {
        }

        /// <summary>
        /// Writes straight into the backing fields, so no setter and no SetProperty call runs while
        /// the copy is built. Every member is a string, enum, int or bool, so later edits to either
        /// object leave the other as it was.
        /// </summary>
        public GISquirrelTableInfo(GISquirrelTableInfo other)
        {
            _name = other.Name;
            _dataSourceCatalog = other.DataSourceCatalog;
            _dataSourceSchema = other.DataSourceSchema;
            _dataSource = other.DataSource;
            _dataSourceType = other.DataSourceType;
            _editingGroup = other.EditingGroup;
            _idColumn = other.IdColumn;
            _geometryColumn = other.GeometryColumn;
            _geometryType = other.GeometryType;
            _srid = other.Srid;
            _hasZ = other.HasZ;
            _hasM = other.HasM;
            _metadata = other.Metadata;
        }

        #endregion Constructors

        #region Public Properties

        /// <summary>
        /// The feature class name, unique in the metadata table.
        /// </summary>
        public string? Name { get => _name; set => SetProperty(ref _name, value); }

        /// <summary>
        /// The database of the data source.
        /// </summary>
        public string? DataSourceCatalog { get => _dataSourceCatalog; set => SetProperty(ref _dataSourceCatalog, value); }

        /// <summary>
        /// The schema of the data source.
        /// </summary>
        public string? DataSourceSchema { get => _dataSourceSchema; set => SetProperty(ref _dataSourceSchema, value); }

        /// <summary>
        /// The table or view holding the features.
        /// </summary>
        public string? DataSource { get => _dataSource; set => SetProperty(ref _dataSource, value); }

        /// <summary>
        /// Table for an existing table or view, FeatureClass for one created by importing. A new
        /// instance starts at Unknown, the enum's first member.
        /// </summary>
        public DataSourceType DataSourceType { get => _dataSourceType; set => SetProperty(ref _dataSourceType, value); }

        /// <summary>
        /// The group of feature classes edited together, if any.
        /// </summary>
        public string? EditingGroup { get => _editingGroup; set => SetProperty(ref _editingGroup, value); }

        public string? IdColumn { get => _idColumn; set => SetProperty(ref _idColumn, value); }

        public string? GeometryColumn { get => _geometryColumn; set => SetProperty(ref _geometryColumn, value); }

        public GeometryType GeometryType { get => _geometryType; set => SetProperty(ref _geometryType, value); }

        /// <summary>
        /// The spatial reference id of the geometry column; 0 until it is set.
        /// </summary>
        public int Srid { get => _srid; set => SetProperty(ref _srid, value); }

        public bool HasZ { get => _hasZ; set => SetProperty(ref _hasZ, value); }

        public bool HasM { get => _hasM; set => SetProperty(ref _hasM, value); }

        /// <summary>
        /// The feature class's metadata document (XML).
        /// </summary>
        public string? Metadata { get => _metadata; set => SetProperty(ref _metadata, value); }

        #endregion Public Properties

        #region Protected Methods

        /// <summary>
        /// Checks only Name, DataSourceSchema and DataSource, with an empty string failing just as
        /// null does. Each error is added under the property's name. DataSourceCatalog, the id and
        /// geometry columns, the geometry type and Srid are not checked, so an info with an empty
        /// catalog or no id column still passes.
        /// </summary>
        protected override void PerformValidation()
        {
            if (string.IsNullOrEmpty(Name))
            {
                AddError(Resources.ErrorNoFeatureClassName, nameof(Name));
            }
            if (string.IsNullOrEmpty(DataSourceSchema))
            {
                AddError(Resources.ErrorDataSourceSchema, nameof(DataSourceSchema));
            }
            if (string.IsNullOrEmpty(DataSource))
            {
                AddError(Resources.ErrorTableName, nameof(DataSource));
            }
        }

        #endregion Protected Methods
    }
}
