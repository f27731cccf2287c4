/*
 * Catalog item of a connection file whose children are the feature classes of its database. Each
 * action reopens the ConnectionFile from the item's Path and creates a database through DbFactory.
 * Actions that change the database or the file call Refresh, which fetches the children again.
 * Errors are shown in message boxes instead of being thrown, and import reports them by returning
 * false.
 */
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using Seldanix.GISquirrel.Pro.Db;
using System.IO;
using System.Windows;
using DbResources = Seldanix.GISquirrel.Pro.Db.Properties.Resources;

namespace Seldanix.GISquirrel.Pro
{
    /// <summary>
    /// Catalog item of a GISquirrel connection file (<c>.asq</c>); its children are the feature classes of its database.
    /// </summary>
    internal class GISquirrelProjectItem : CustomProjectItemBase
    {
        #region Constructors

        public GISquirrelProjectItem(string name, string catalogPath, string typeID, string containerTypeID)
            : base(name, catalogPath, typeID, containerTypeID)
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// Marks the item as expandable in the catalog, where its feature classes appear as
        /// children.
        /// </summary>
        public override bool IsContainer => true;

        #endregion

        #region Methods

        /// <summary>
        /// Reads the feature classes of the database as children, each with the path <c>connection file|feature class name</c>.
        /// </summary>
        public override void Fetch()
        {
            // Children are cleared first, so a failed read leaves an empty list rather than stale
            // entries.
            ClearChildren();
            try
            {
                // DbFactory may return null, and then the item has no children.
                IDatabase? db = DbFactory.CreateDb(new ConnectionFile(Path, false));
                if (db is not null)
                {
                    // RunSync blocks until the asynchronous read ends. A child path such as
                    // "C:\a.asq|roads" has the form the plug-in datasource splits at '|'.
                    AddRangeToChildren(AsyncHelpers.RunSync(db.GetFeatureClasses)
                        .Select(info => new GISquirrelSubItem(info.Name!, $"{Path}|{info.Name}", "seldanix_GISquirrel_SubItem", info, this)).ToList());
                }
            }
            catch (Exception ex)
            {
                ex.ShowErrorMessage();
            }
        }

        /// <summary>
        /// Reads the children again.
        /// </summary>
        public new void Refresh()
        {
            // It hides the base Refresh with new, so only calls made through this type reach it.
            Fetch();
        }

        /// <summary>
        /// Opens the feature class window for a new feature class and registers it in the database.
        /// </summary>
        public void AddFeatureClass()
        {
            try
            {
                ConnectionFile connectionFile = new ConnectionFile(Path, false);
                FeatureClassWindow window = new FeatureClassWindow();
                FeatureClassViewModel viewModel = new FeatureClassViewModel(WindowType.NewFeatureClass, connectionFile);
                window.DataContext = viewModel;

                // The handler is declared before it is assigned so that the lambda can unsubscribe
                // itself.
                FeatureClassViewModel.CloseEditWindowEventHandler? handler = null;
                handler = (originalFeatureClassName, tableInfo) =>
                {
                    // The window is closed and disposed before the database work. A null tableInfo
                    // means nothing is added.
                    viewModel.CloseFeatureClassEditWindow -= handler;
                    window.Close();
                    viewModel.Dispose();
                    try
                    {
                        IDatabase? db = DbFactory.CreateDb(connectionFile);
                        if (tableInfo is not null && db is not null)
                        {
                            // If the name already exists (a count of 1 or more), the user is told
                            // and nothing is inserted.
                            if (db.CountFeatureClass(tableInfo) > 0)
                            {
                                MapHelpers.ShowMessageBox(string.Format(DbResources.MessageDuplicateFeatureClassName, tableInfo.Name), null, MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                            else if (db.InsertFeatureClass(tableInfo))
                            {
                                // Children are re-read only after a successful insert.
                                Refresh();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ex.ShowErrorMessage();
                    }
                };
                viewModel.CloseFeatureClassEditWindow += handler;
                // Blocks until the handler closes the window.
                window.ShowDialog();
            }
            catch (Exception ex)
            {
                ex.ShowErrorMessage();
            }
        }

        /// <summary>
        /// Opens the connection window of the database type on the connection file, which it rewrites on OK.
        /// </summary>
        public void ConnectionProperties()
        {
            try
            {
                ConnectionFile connectionFile = new ConnectionFile(Path, false);
                // A non-null result means the connection was saved, so the children are read again
                // from the possibly different database.
                if (SelectDatabase.EditConnection(connectionFile.DatabaseType, connectionFile) is not null)
                {
                    Refresh();
                }
            }
            catch (Exception ex)
            {
                ex.ShowErrorMessage();
            }
        }

        /// <summary>
        /// Deletes the connection file, after asking, and removes the item from the project.
        /// </summary>
        public override void Delete()
        {
            if (MapHelpers.ShowMessageBox(string.Format(DbResources.PromptDeleteConnectionFile, Path), null, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                try
                {
                    // The file is deleted before the item is removed; if deletion throws, the item
                    // stays. The removal is queued and not awaited.
                    File.Delete(Path);
                    _ = QueuedTask.Run(() => Project.Current.RemoveItem(this));
                }
                catch (Exception ex)
                {
                    ex.ShowErrorMessage();
                }
            }
        }

        /// <summary>
        /// Imports the feature classes into the database, each as a new feature class of its name, in one import window.
        /// </summary>
        /// <returns>True if every feature class was imported.</returns>
        public async Task<bool> ImportFeatureClasses(IEnumerable<FeatureClass> featureClasses)
        {
            // Starts true and is combined with AND for each import, so a single failure makes the
            // result false.
            bool imported = true;
            try
            {
                ConnectionFile connectionFile = new ConnectionFile(Path, false);
                IDatabase? db = DbFactory.CreateDb(connectionFile);
                if (db is null)
                {
                    return false;
                }
                // The user's default schema is used, falling back to the database's global
                // default.
                string schema = string.IsNullOrEmpty(db.UserDefaultSchema) ? db.GlobalDefaultSchema : db.UserDefaultSchema;
                // Names are built on the queued task because NewTableInfo reads definitions;
                // "db.owner.roads" becomes "roads".
                List<(GISquirrelTableInfo, FeatureClass)> imports = await QueuedTask.Run(() => featureClasses.Select(fc => (NewTableInfo(db, connectionFile, fc, fc.GetName().Split('.').Last(), schema), fc)).ToList());
                // The window is created and shown on the UI thread.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    ImportWindow window = new ImportWindow();
                    // With no feature classes, imports[0] throws, and the catch turns that into
                    // false.
                    ImportViewModel viewModel = new ImportViewModel(db, imports[0].Item1, false);
                    viewModel.CloseWindowEvent += stopped => window.Close();
                    int done = 0;
                    window.Loaded += async (s, e) =>
                    {
                        // Imports start once the window has loaded, and TakeWhile stops them when
                        // the user closes the window.
                        foreach ((GISquirrelTableInfo tableInfo, FeatureClass fc) in imports.TakeWhile(i => window.IsLoaded))
                        {
                            imported &= await viewModel.ImportLayer(connectionFile, db, ImportMethod.All, tableInfo, fc, null!, false);
                            done++;
                        }
                    };
                    window.DataContext = viewModel;
                    window.ShowDialog();
                    // Closing early, such as after 2 of 3 imports, gives done 2, which is not 3,
                    // so the result is false.
                    imported &= done == imports.Count;
                    viewModel.Dispose();
                });
            }
            catch (Exception ex)
            {
                ex.ShowErrorMessage();
                imported = false;
            }
            // Runs even after a failure, so any feature classes that were imported still appear.
            Refresh();
            return imported;
        }

        /// <summary>
        /// The feature class a source feature class becomes when imported: a table of the given name in the schema, with the source's geometry type and spatial reference.
        /// </summary>
        internal static GISquirrelTableInfo NewTableInfo(IDatabase db, ConnectionFile connectionFile, FeatureClass fc, string name, string schema)
        {
            // Reading the definition needs ArcGIS Pro's main CIM thread; ImportFeatureClasses
            // calls this inside QueuedTask.Run.
            FeatureClassDefinition definition = fc.GetDefinition();
            // The id column is the database default when the setting asks for it or the source has
            // no object id; otherwise it is the source's object id field, formatted for the
            // database. Srid is 0 when the source has no spatial reference.
            return new GISquirrelTableInfo
            {
                Name = name,
                DataSourceCatalog = connectionFile.Database,
                DataSourceSchema = schema,
                DataSource = db.FormatTableName(name, true),
                IdColumn = Db.Properties.Settings.Default.IdColumnNameDefaultToDb || !definition.HasObjectID() ? db.IdColumnName : db.FormatColumnName(definition.GetObjectIDField(), true),
                GeometryColumn = db.GeometryColumnName,
                GeometryType = definition.GetShapeType(),
                Srid = definition.GetSpatialReference()?.Wkid ?? 0,
                HasZ = definition.HasZ(),
                HasM = definition.HasM()
            };
        }

        #endregion
    }
}
