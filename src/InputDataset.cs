/*
 * Represents one input table in a user-editable list of datasets that feed a target table, and
 * checks that the input can be used. Assigning Dataset reads its name, path, fields and, for
 * feature classes, shape type on the ArcGIS queued worker thread. Those properties therefore
 * update after the setter returns. Name and Path are kept paired, so clearing one clears the
 * other. PerformValidation compares the input with the target table and the target shape type. It
 * skips all checks for an empty trailing row of the parent collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using ESRI.ArcGIS.ItemIndex;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Catalog;
using Seldanix.GISquirrel.Pro.Db;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using UserControl = System.Windows.Controls.UserControl;

namespace Seldanix.GISquirrel.Pro
{
    internal class InputDataset : ObservableObject
    {
        /// <summary>
        /// The table the inputs feed into; an input equal to it is reported as an error.
        /// </summary>
        private readonly Table _targetDataset;
        /// <summary>
        /// Collection this item belongs to; validation uses it only to tell whether this item is
        /// its last entry.
        /// </summary>
        private readonly ObservableCollection<InputDataset> _parentCollection;
        private Table _dataset;
        private string _name;
        private Uri _path;
        private List<Field> _fields;
        private ICommand _browseCommand;
        private ICommand _removeCommand;
        private GeometryType _shapeType;
        /// <summary>
        /// Shape type every input must match; a plain table never sets ShapeType, so it is compared
        /// using whatever value ShapeType already holds.
        /// </summary>
        private readonly GeometryType _targetShapeType;

        public InputDataset(Table targetDataset, ObservableCollection<InputDataset> parentCollection, GeometryType targetShapeType, ICommand browseCommand, ICommand removeCommand)
        {
            _targetDataset = targetDataset;
            _parentCollection = parentCollection;
            _targetShapeType = targetShapeType;
            _browseCommand = browseCommand;
            _removeCommand = removeCommand;
        }

        public Table Dataset
        {
            get => _dataset;
            set
            {
                if (SetProperty(ref _dataset, value))
                {
                    if (_dataset != null)
                    {
                        // Dataset metadata calls must run on the queued worker thread; the task is
                        // not awaited, so Name, Path, Fields and ShapeType change later, each
                        // raising its own change notice.
                        QueuedTask.Run(() =>
                        {
                            Name = value.GetName();
                            Path = value.GetPath();
                            // Feature classes also supply a shape type; plain tables supply only
                            // fields and leave ShapeType unchanged.
                            if (value is FeatureClass featureClass && featureClass.GetDefinition() != null)
                            {
                                Fields = featureClass.GetDefinition().GetFields().ToList();
                                ShapeType = featureClass.GetDefinition().GetShapeType();
                            }
                            else
                            {
                                if (value?.GetDefinition() is TableDefinition definition)
                                    Fields = definition.GetFields().ToList();
                            }
                        });
                    }
                    else
                    {
                        // Clearing Name also clears Path through the Name setter, so both reset
                        // together.
                        Name = null;
                    }
                }
            }
        }

        
        public string Name
        {
            get => _name;
            private set
            {
                // Each setter clears its partner only when its own value became empty and the
                // partner is still set, which keeps the two setters from calling each other
                // without end.
                if (SetProperty(ref _name, value) && String.IsNullOrEmpty(_name) && _path != null)
                    Path = null;
            }
        }
        public Uri Path
        {
            get => _path;
            private set
            {
                if (SetProperty(ref _path, value) && _path == null && !String.IsNullOrEmpty(_name))
                    Name = null;
            }
        }
        public GeometryType ShapeType
        {
            get => _shapeType;
            private set => SetProperty(ref _shapeType, value);
        }
        public List<Field> Fields
        {
            get => _fields;
            private set => SetProperty(ref _fields, value);
        }

        public ICommand BrowseCommand
        {
            get => _browseCommand;
            private set => SetProperty(ref _browseCommand, value);
        }
        public ICommand RemoveCommand
        {
            get => _removeCommand;
            private set => SetProperty(ref _removeCommand, value);
        }

        protected override void PerformValidation()
        {
            if (_parentCollection == null)
            {
                // Without a parent the last-row check cannot run, so the remaining checks still
                // run after this error.
                AddError(Db.Properties.Resources.ErrorParentList, "_parentCollection");
            }
            else if (this.Dataset == null && this.Equals(_parentCollection.LastOrDefault()))
                return;   // the last item always starts with a null dataset; let it go

            if (Dataset == null)
                AddError(Db.Properties.Resources.ErrorMessageNoDataset, "Dataset");
            else if (Dataset == _targetDataset)
                AddError(Db.Properties.Resources.ErrorInputSameAsTargetDataset, "Dataset");

            // Checked independently of the dataset checks above, so one item can carry several
            // errors at once.
            if (this.ShapeType != _targetShapeType)
                AddError(Db.Properties.Resources.ErrorShapeTypeMismatch, "ShapeType");
        }
    }
}
