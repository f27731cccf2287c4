using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ArcGIS.Desktop.Mapping;
using Seldanix.GISquirrel.Pro.Db;

namespace Seldanix.GISquirrel.Pro
{
    /// <summary>
    /// View model of the start editing window: the map's layers to edit and whether to edit all or only the selected records.
    /// </summary>
    internal class StartEditingViewModel : ViewModelBase
    {
        #region Private Fields

        private string _displayName = Db.Properties.Resources.WindowTitleStartEditing;

        private bool _editSelectedRecords;

        #endregion Private Fields

        #region Public Constructors

        /// <param name="layerType">Which layers of the active map are offered.</param>
        public StartEditingViewModel(LayerType layerType)
        {
            if (layerType == LayerType.EditableGISquirrel)
            {
                _initialization = LoadEditableLayers();
            }
        }

        #endregion Public Constructors

        #region Public Events

        /// <param name="layers">The layers to edit, or null if cancelled.</param>
        /// <param name="editSelectedRecords">True to edit only the layers' selected records.</param>
        public delegate void CloseWindowEventHandler(List<FeatureLayer> layers, bool editSelectedRecords);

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
        /// The layers offered; the chosen ones have IsSelected set.
        /// </summary>
        public ObservableCollection<LayerSelection> Layers { get; } = new();

        public bool EditSelectedRecords
        {
            get => _editSelectedRecords;
            set
            {
                if (SetProperty(ref _editSelectedRecords, value, nameof(EditSelectedRecords)))
                {
                    OnPropertyChanged(nameof(EditAllRecords));
                }
            }
        }

        public bool EditAllRecords
        {
            get => !_editSelectedRecords;
            set => EditSelectedRecords = !value;
        }

        public ICommand OkCommand => new RelayCommand(param =>
            CloseWindowEvent?.Invoke(Layers.Where(ls => ls.IsSelected).Select(ls => ls.Layer).ToList(), _editSelectedRecords),
            param => Layers.Any(ls => ls.IsSelected));

        public ICommand CancelCommand => new RelayCommand(param => CloseWindowEvent?.Invoke(null, false));

        #endregion Public Properties

        #region Protected Methods

        protected override void PerformValidation()
        {
        }

        #endregion Protected Methods

        #region Private Methods

        /// <summary>
        /// Offers the active map's editable GISquirrel layers (a single one chosen) and tells why the others can't be edited.
        /// </summary>
        private async Task LoadEditableLayers()
        {
            var (layers, messages) = await GISquirrelHelpers.GetEditableGISquirrelLayers();
            foreach (FeatureLayer layer in layers)
            {
                Layers.Add(new LayerSelection(layer.Name, layer, null, layers.Count == 1));
            }

            EditSelectedRecords = layers.Any(fl => fl.SelectionCount > 0);

            if (messages.Count > 0)
            {
                MapHelpers.ShowErrorToast(string.Join("\n", messages));
            }
        }

        #endregion Private Methods
    }
}
