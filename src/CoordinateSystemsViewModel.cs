using System.Windows.Input;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Mapping.Controls;

namespace Seldanix.GISquirrel.Pro
{
    /// <summary>
    /// View model of the coordinate systems window: the spatial reference chosen in ArcGIS Pro's coordinate systems control.
    /// </summary>
    internal class CoordinateSystemsViewModel : ViewModelBase
    {
        #region Private Fields

        private string _displayName = Db.Properties.Resources.WindowTitleCoordinateSystems;

        private SpatialReference _spatialReference;

        private bool _showVCS;

        private CoordinateSystemsControlProperties _controlProperties;

        #endregion Private Fields

        #region Public Constructors

        /// <param name="spatialReference">The spatial reference the control starts with.</param>
        /// <param name="showVCS">Whether the control offers vertical coordinate systems.</param>
        public CoordinateSystemsViewModel(SpatialReference spatialReference, bool showVCS)
        {
            _spatialReference = spatialReference;
            ShowVCS = showVCS;
        }

        #endregion Public Constructors

        #region Public Events

        /// <param name="spatialReference">The chosen spatial reference, or null if cancelled.</param>
        public delegate void CloseWindowEventHandler(SpatialReference spatialReference);

        public event CloseWindowEventHandler CloseWindowEvent;

        #endregion Public Events

        #region Public Properties

        public override string DisplayName
        {
            get => _displayName;
            protected set => SetProperty(ref _displayName, value, nameof(DisplayName));
        }

        public override string WindowTitle => DisplayName;

        /// <summary>
        /// Whether the control offers vertical coordinate systems; reconfigures the control.
        /// </summary>
        public bool ShowVCS
        {
            get => _showVCS;
            set
            {
                _showVCS = value;
                ControlProperties = new CoordinateSystemsControlProperties { SpatialReference = _spatialReference, ShowVerticalCSPicker = value };
                OnPropertyChanged(nameof(ShowVCS));
            }
        }

        /// <summary>
        /// The control's configuration (its ConfigureControl).
        /// </summary>
        public CoordinateSystemsControlProperties ControlProperties
        {
            get => _controlProperties;
            private set => SetProperty(ref _controlProperties, value, nameof(ControlProperties));
        }

        /// <summary>
        /// The spatial reference selected in the control (its SelectedSpatialReference).
        /// </summary>
        public SpatialReference SpatialReference
        {
            get => _spatialReference;
            set => SetProperty(ref _spatialReference, value, nameof(SpatialReference));
        }

        public ICommand OkCommand => new RelayCommand(param => CloseWindowEvent?.Invoke(_spatialReference), param => _spatialReference != null);

        public ICommand CancelCommand => new RelayCommand(param => CloseWindowEvent?.Invoke(null));

        #endregion Public Properties

        #region Protected Methods

        protected override void PerformValidation()
        {
        }

        #endregion Protected Methods
    }
}
