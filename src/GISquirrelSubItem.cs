/*
 * Represents one dataset under a GISquirrel project item in the Pro catalog, with its icon chosen
 * from the GISquirrelTableInfo held in Specialization. Rename, delete, properties and metadata
 * actions follow the same pattern. Each gets the connection file, builds an IDatabase through
 * DbFactory and looks up the dataset by this item's Name with DatasetDetails. It then acts on the
 * result and refreshes the owning ProjectItem. Delete and Properties first scan every map in the
 * current project on the QueuedTask, looking for layers backed by this dataset, so the user can be
 * warned. The metadata interface methods all route through GetXml and SetXml.
 */
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using Seldanix.GISquirrel.Pro.Db;
using Seldanix.GISquirrel.Pro.Db.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DbResources = Seldanix.GISquirrel.Pro.Db.Properties.Resources;

namespace Seldanix.GISquirrel.Pro
{
    internal class GISquirrelSubItem : CustomItemBase, IMetadataInfo, IMetadataSource
    {
        /// <summary>
        /// The current time is passed to the base as a string. Children are added before
        /// Specialization is assigned.
        /// </summary>
        public GISquirrelSubItem(string name, string catalogPath, string typeID, object specialization, GISquirrelProjectItem container, List<GISquirrelSubItem> children = null)
            : base(name, catalogPath, typeID, System.DateTime.Now.ToString())
        {
            DisplayType = DbResources.FeatureClassDisplayType;
            ContextMenuID = @"seldanix_GISquirrel_SubItem_ContextMenu";
            ProjectItem = container;
            if (children != null)
            { AddRangeToChildren(children, false); }
            Specialization = specialization;
        }

        /// <summary>
        /// When this holds a GISquirrelTableInfo, GetIconImage picks its icon from the geometry
        /// type. Any other value keeps the default resource icon.
        /// </summary>
        public object Specialization { get; set; }

        /// <summary>
        /// Enumerates the children on every call, and is true only while at least one child exists.
        /// </summary>
        public override bool IsContainer => GetChildren().Count() > 0;

        protected override bool CanRename => true;

        /// <summary>
        /// Starts from a default resource icon and then, for a table info, switches on its geometry
        /// type. For example, a small polygon icon uses the key "GeodatabaseFeatureClassPolygon16".
        /// Unknown gives the standalone-table image, and types not listed give the squirrel image.
        /// If no image results, such as when a resource key is missing, it throws
        /// ArgumentException.
        /// </summary>
        private System.Windows.Media.ImageSource GetIconImage(bool bSmall)
        {
            string sSize = bSmall ? @"16" : @"32";
            System.Windows.Media.ImageSource img = System.Windows.Application.Current.Resources["T-Rex" + sSize] as System.Windows.Media.ImageSource;
            if (Specialization is GISquirrelTableInfo info) 
            {
                switch (info.GeometryType)
                {
                    case GeometryType.Unknown:
                        img = new System.Windows.Media.Imaging.BitmapImage(new System.Uri($@"pack://application:,,,/GISquirrel.Pro;component/Images/TableStandalone{sSize}.png"));
                        break;
                    case GeometryType.Point:
                        img = System.Windows.Application.Current.Resources["GeodatabaseFeatureClassPoint" + sSize] as System.Windows.Media.ImageSource;
                        break;
                    case GeometryType.Multipoint:
                        img = System.Windows.Application.Current.Resources["GeodatabaseFeatureClassMultipoint" + sSize] as System.Windows.Media.ImageSource;
                        break;
                    case GeometryType.Polyline:
                        img = System.Windows.Application.Current.Resources["GeodatabaseFeatureClassLine" + sSize] as System.Windows.Media.ImageSource;
                        break;
                    case GeometryType.Polygon:
                        img = System.Windows.Application.Current.Resources["GeodatabaseFeatureClassPolygon" + sSize] as System.Windows.Media.ImageSource;
                        break;
                    default:
                        img = new System.Windows.Media.Imaging.BitmapImage(new System.Uri($@"pack://application:,,,/GISquirrel.Pro;component/Images/Squirrel{sSize}.png"));
                        break;
                }
            }
            if (null == img)
            { throw new ArgumentException(DbResources.ErrorMessageSmallImageTable); }
            return img;
        }

        /// <summary>
        /// Looks the dataset up under its current name, then passes the old name to
        /// UpdateFeatureClass along with the renamed info. On success the item's Path keeps
        /// everything before the first '|', e.g. "C:\x.db|roads" renamed to streets becomes
        /// "C:\x.db|streets". It returns false when any lookup yields null or the update fails;
        /// exceptions are shown to the user and also give false.
        /// </summary>
        protected override bool OnRename(string newName)
        {
            try
            {
                ConnectionFile connFile = this.GetConnectionFile();
                if (null != connFile)
                {
                    IDatabase db = DbFactory.CreateDb(connFile);
                    if (null != db)
                    {
                        GISquirrelTableInfo info = db.DatasetDetails(this.Name);
                        if (null != info)
                        {
                            string original = info.Name;
                            info.Name = newName;
                            if (db.UpdateFeatureClass(info, original))
                            {
                                this.Name = info.Name;
                                this.Path = $@"{this.Path.Split('|')[0]}|{info.Name}";
                                this.ProjectItem.Refresh();
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ex.ShowErrorMessage();
            }
            return false;
        }

        public override bool CanDelete()
        {
            return true;
        }

        /// <summary>
        /// Exceptions are caught here because an async void method has no caller to receive them.
        /// The dataset is deleted only when the user answers Yes. The finally block refreshes the
        /// project item whatever happened, including a No answer.
        /// </summary>
        public override async void Delete()
        {
            try
            {
                ConnectionFile connFile = this.GetConnectionFile();
                if (null != connFile)
                {
                    IDatabase db = DbFactory.CreateDb(connFile);
                    if (null != db)
                    {
                        GISquirrelTableInfo tableInfo = db.DatasetDetails(this.Name);
                        if (null != tableInfo)
                        {
                            List<string> affectedLayers = new List<string> { };
                            // The lambda is async because IsGISquirrelLayer is awaited for each
                            // feature layer in every map.
                            await QueuedTask.Run(async () => 
                            {
                                string connectionString = connFile.FeatureClassConnectionString;
                                foreach (MapProjectItem c in Project.Current.GetItems<MapProjectItem>())
                                {
                                    Map m = c.GetMap();
                                    foreach (FeatureLayer fl in m.GetLayersAsFlattenedList().OfType<FeatureLayer>())
                                    {
                                        if (await Db.GISquirrelHelpers.IsGISquirrelLayer(fl))
                                        {
                                            FeatureClass fc = fl.GetFeatureClass();
                                            if (null != fc)
                                            {
                                                // A layer counts as affected only when both its
                                                // datastore connection string and its feature class
                                                // name match this item, ignoring case.
                                                if (string.Equals(connectionString, fc.GetDatastore().GetConnectionString(), StringComparison.OrdinalIgnoreCase) &&
                                                    string.Equals(this.Name, fc.GetName(), StringComparison.OrdinalIgnoreCase))
                                                { affectedLayers.Add($@"'{fl.Name}'"); }
                                            }
                                        }
                                    }
                                }
                            });
                            StringBuilder sb = new StringBuilder(string.Format(DbResources.PromptDeleteFeatureClass, this.Name));
                            // Layer names are already wrapped in quotes, so two layers read as
                            // 'A','B' in the multiple-layer warning.
                            switch (affectedLayers.Count)
                            {
                                case 0:
                                    break;
                                case 1:
                                    sb.AppendLine().AppendLine().AppendFormat(DbResources.WarningDeleteFeatureClassOneLayer, affectedLayers.First());
                                    break;
                                default:
                                    sb.AppendLine().AppendLine().AppendFormat(DbResources.WarningDeleteFeatureClassMultipleLayers, string.Join(@",", affectedLayers.ToArray()));
                                    break;
                            }
                            // No is the default answer, so pressing Enter does not delete.
                            if (MapHelpers.ShowMessageBox(sb.ToString(), DbResources.ApplicationName, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question, System.Windows.MessageBoxResult.No) == System.Windows.MessageBoxResult.Yes)
                            { db.DeleteFeatureClass(tableInfo); }
                        }
                    }
                }
            }
            catch (Exception ex)
            { ex.ShowErrorMessage(); }
            finally { this.ProjectItem?.Refresh(); }
        }

        /// <summary>
        /// The large icon uses the 32-pixel variant and the small one the 16-pixel variant. Both
        /// can throw through GetIconImage.
        /// </summary>
        public override System.Windows.Media.ImageSource LargeImage
        {
            get
            {
                return GetIconImage(false);
            }
        }

        public override Task<System.Windows.Media.ImageSource> SmallImage
        {
            get
            {
                return Task.FromResult<System.Windows.Media.ImageSource>(GetIconImage(true));
            }
        }

        /// <summary>
        /// Set only in the constructor and used to refresh the catalog view after changes.
        /// </summary>
        public GISquirrelProjectItem ProjectItem { get; private set; }

        public void AddChild(GISquirrelSubItem child)
        {
            AddRangeToChildren(new System.Collections.Generic.List<GISquirrelSubItem>() { child });
        }

        /// <summary>
        /// If a project layer matches this dataset under TableInfoTableEqualityComparer, the user
        /// is asked first and a No answer cancels. Only the first match prompts, because of the
        /// break. The dialog's close event does the saving.
        /// </summary>
        public async Task Properties()
        {
            ConnectionFile connFile = this.GetConnectionFile();
            if (null != connFile)
            {
                IDatabase db = DbFactory.CreateDb(connFile);
                if (null != db)
                {
                    GISquirrelTableInfo tableInfo = db.DatasetDetails(this.Name);
                    if (null != tableInfo)
                    {
                        // The lambda returns true to mean the user declined, which ends Properties
                        // without opening the window.
                        if (await QueuedTask.Run<bool>(async () =>
                        {
                            TableInfoTableEqualityComparer comparer = new TableInfoTableEqualityComparer(StringComparison.OrdinalIgnoreCase);
                            // Maps whose GetMap returns null contribute no layers.
                            foreach (FeatureLayer fl in Project.Current.GetItems<MapProjectItem>().SelectMany(m => m.GetMap()?.GetLayersAsFlattenedList().OfType<FeatureLayer>() ?? Enumerable.Empty<FeatureLayer>()))
                            {
                                var info = await Db.GISquirrelHelpers.GetTableInfo(fl, db);
                                if (comparer.Equals(tableInfo, info))
                                {
                                    if (MapHelpers.ShowMessageBox(string.Format(DbResources.PromptEditFeatureClassInProject, tableInfo.Name), DbResources.ApplicationName, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.None) == System.Windows.MessageBoxResult.No)
                                    { return true; }
                                    break;
                                }
                            }
                            return false;
                        }))
                        { return; }
                        
                        // Create a new Window
                        try
                        {
                            FeatureClassWindow newWindow = new FeatureClassWindow();
                            newWindow.Owner = System.Windows.Application.Current.MainWindow;

                            // Create a new view model and set the window's datacontext
                            FeatureClassViewModel newViewModel = new FeatureClassViewModel(connFile, tableInfo);
                            newWindow.DataContext = newViewModel;

                            // The handler is declared before it is assigned so that the lambda can
                            // unsubscribe itself when it runs.
                            FeatureClassViewModel.CloseEditWindowEventHandler handler = null;
                            handler = (String originalFeatureClassName, GISquirrelTableInfo tbi) => 
                            {
                                newViewModel.CloseFeatureClassEditWindow -= handler;
                                newWindow.Close();
                                newWindow = null;
                                newViewModel.Dispose();
                                newViewModel = null;
                                try
                                {
                                    // A null table info skips saving. A positive count together
                                    // with a changed name is treated as a name collision and only
                                    // reports it. Otherwise the update uses the original name to
                                    // find the stored row.
                                    if (null != tbi && null != db)
                                    {
                                        int cnt = db.CountFeatureClass(tbi);
                                        if (cnt > 0 && tbi.Name != originalFeatureClassName)
                                        { MapHelpers.ShowMessageBox(string.Format(DbResources.MessageDuplicateFeatureClassName, tbi.Name), null, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information, System.Windows.MessageBoxResult.None); }
                                        else if (db.UpdateFeatureClass(tbi, originalFeatureClassName))
                                        { this.ProjectItem?.Refresh(); }
                                    }
                                }
                                catch (Exception ex) { ex.ShowErrorMessage(); }
                            };
                            newViewModel.CloseFeatureClassEditWindow += handler;

                            // Show the window
                            newWindow.ShowDialog();
                        }
                        catch (Exception ex)
                        { 
                            ex.ShowErrorMessage(); 
                        }
                        finally { this.ProjectItem?.Refresh(); }
                    }
                }
            }
        }

        #region EditMetadata
        /// <summary>
        /// Opens a modal metadata editor on the current table info. On close, a non-null result is
        /// saved under its own name, and a failed or throwing save shows an error message. The view
        /// model is disposed in every case.
        /// </summary>
        public void EditMetadata()
        {
            ConnectionFile connFile = this.GetConnectionFile();
            if (null != connFile)
            {
                IDatabase db = DbFactory.CreateDb(connFile);
                if (null != db)
                {
                    GISquirrelTableInfo info = db.DatasetDetails(this.Name);
                    if (null != info)
                    {
                        MetadataEditorWindow editorWindow = new MetadataEditorWindow();
                        MetadataEditorViewModel editorViewModel = new MetadataEditorViewModel(info, false);
                        editorWindow.DataContext = editorViewModel;
                        MetadataEditorViewModel.CloseWindowEventHandler handler = null;
                        handler = (GISquirrelTableInfo tableInfo) =>
                        {
                            editorViewModel.CloseWindowEvent -= handler;
                            editorWindow.Close();
                            editorWindow = null;
                            try
                            {
                                if (tableInfo is not null)
                                {
                                    // The same name is passed as both the new and the original, so
                                    // only non-name changes such as the metadata are written.
                                    if (db?.UpdateFeatureClass(tableInfo, tableInfo.Name) == true)
                                    { ProjectItem?.Refresh(); }
                                    else
                                    { Resources.ErrorMessageMetadataSaveFailed.ShowMessageBox(null, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); }
                                }
                            }
                            catch (Exception ex) 
                            {
                                (string.Format("{0}\n{1}", Resources.ErrorMessageMetadataSaveFailed, ex.Message)).ShowMessageBox(null, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                            }
                            finally { editorViewModel.Dispose(); editorViewModel = null; }
                        };

                        editorViewModel.CloseWindowEvent += handler;
                        editorWindow.ShowDialog();
                    }
                }
            }
        }
        #endregion EditMetadata

        public bool CanEdit()
        {
            return true;
        }

        /// <summary>
        /// Returns the stored metadata XML, or null when the connection file, database or dataset
        /// cannot be found.
        /// </summary>
        public string GetXml()
        {
            ConnectionFile connFile = this.GetConnectionFile();
            if (null != connFile)
            {
                IDatabase db = DbFactory.CreateDb(connFile);
                if (null != db)
                {
                    GISquirrelTableInfo info = db.DatasetDetails(this.Name);
                    if (null != info)
                    {
                        return info.Metadata;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Writes the XML into the table info and saves it under the same name. Unlike
        /// EditMetadata, no message is shown whatever UpdateFeatureClass returns.
        /// </summary>
        public void SetXml(string xml)
        {
            ConnectionFile connFile = this.GetConnectionFile();
            if (null != connFile)
            {
                IDatabase db = DbFactory.CreateDb(connFile);
                if (null != db)
                {
                    GISquirrelTableInfo info = db.DatasetDetails(this.Name);
                    if (null != info)
                    {
                        info.Metadata = xml;
                        db.UpdateFeatureClass(info, info.Name);
                    }
                }
            }
        }

        /// <summary>
        /// The IMetadataSource members forward to GetXml and SetXml, so both interfaces read and
        /// write the same stored value.
        /// </summary>
        public string GetMetadata()
        {
            return GetXml();
        }

        public void SetMetadata(string metadataXml)
        {
            SetXml(metadataXml);
        }

        public bool GetCanEditMetadata()
        {
            return true;
        }

        public bool GetUseSourceMetadata()
        {
            return true;
        }

        public void SetUseSourceMetadata(bool useSource)
        {
        }
    }
}
