/*
 * Helpers that turn a sub item's '|'-separated path into ArcGIS Pro objects (connection file,
 * plugin datastore, tables) and add them to a map, plus helpers that scan a map's layers for ones
 * the add-in recognises and check whether they can be edited. The path's first segment locates the
 * connection and its last segment names a table; an empty last segment means every table in the
 * datastore. OpenDataset and AddToMap both get their datastore through GetDatastore, which shows a
 * progress dialog and always hides it again. GetEditableGISquirrelLayers keeps one database
 * connection open across layers and only reopens it when the connection string changes.
 */
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.PluginDatastore;
using ArcGIS.Desktop.Catalog;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework.Threading.Tasks;

using ArcGIS.Desktop.Mapping;
using Seldanix.GISquirrel.Pro.Db;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Seldanix.GISquirrel.Pro
{
    /// <summary>
    /// Helper Functions and Extension methods to work with GISquirrel items and map layers
    /// </summary>
    internal static class GISquirrelHelpers
    {
        /// <summary>
        /// get the GISquirrel item connection file
        /// </summary>
        /// <param name="item">A GISquirrel sub item</param>
        /// <returns>ConnectionFile</returns>
        internal static ConnectionFile GetConnectionFile(this GISquirrelSubItem item)
        {
            // Null items and empty paths give null without trying to parse anything. The path does
            // not need a '|' here; only the text before the first '|' is used.
            if (!String.IsNullOrEmpty(item?.Path))
            {
                // Any failure building the connection file is swallowed, so callers must treat
                // null as "no usable connection".
                try
                {
                    // For example, "C:\data\db.conn|roads" gives the file "C:\data\db.conn"; a
                    // path with no '|' is used whole.
                    return new ConnectionFile(item.Path.Split('|')[0]);
                }
                catch (Exception)
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Get the current datastore from a <c>GISquirrel</c> subitem
        /// </summary>
        /// <param name="item">a <c>GISquirrel</c> connection item or table</param>
        /// <returns>Datastore</returns>
        internal static async Task<PluginDatastore> GetDatastore(this GISquirrelSubItem item)
        {
            // A null item returns null with no dialog and no message.
            if (item != null)
            {
                // Exceptions thrown inside the queued work come back through the await, are shown
                // to the user, and the method then returns null.
                try
                {
                    return await QueuedTask.Run(() =>
                    {
                        // A valid path needs at least two segments: the connection part and the
                        // table name, which may be empty.
                        string[] parts = item.Path.Split('|');
                        if (parts.Length < 2)
                        {
                            MapHelpers.ShowErrorToast(String.Format(Db.Properties.Resources.ErrorInvalidItemPath, item.Path), "GISquirrel");
                            // The finally block below still runs on this path and hides the
                            // progress dialog, even though it was never shown.
                            return null;
                        }

                        string layerName = parts.Last();

                        // The dialog stays up until the finally block hides it after the datastore
                        // has been built or the build has failed.
                        MapHelpers.ShowProgressDialog(String.Format(Db.Properties.Resources.MessageAddingLayer, layerName));
                        // Each ';' in the connection segment is replaced by "||" before it is
                        // parsed as an absolute URI, so "a;b" becomes "a||b". A segment that is
                        // not an absolute URI throws and ends up in the catch.
                        return new PluginDatastore(
                            new PluginDatasourceConnectionPath(
                                "seldanix_GISquirrel_PluginDatasource",
                                new System.Uri(parts[0].Replace(";", "||"), UriKind.Absolute))
                            );
                    });
                }
                catch (Exception ex)
                {
                    MapHelpers.ShowErrorMessage(ex);
                }
                finally
                {
                    //Hide the progressdialog, always
                    MapHelpers.HideProgressDialog();
                }
            }
            return null;
        }

        /// <summary>
        /// Opens table(s) view of current <c>GISquirrel</c> type
        /// </summary>
        /// <param name="item">a <c>GISquirrel</c> dataset item or table</param>
        /// <returns>List of Table Objects, otherwise empty list</returns>
        internal static async Task<List<Table>> OpenDataset(this GISquirrelSubItem item)
        {
            // The list is created up front so callers always get a list back, never null, even
            // when the item is null or opening fails.
            List<Table> tables = new List<Table>();
            if (item != null)
            {
                try
                {
                    // The datastore comes from GetDatastore, which does its own queued work and
                    // error handling and returns null on failure.
                    await QueuedTask.Run(async () =>
                    {
                        string[] parts = item.Path.Split('|');
                        if (parts.Length < 2)
                        {
                            MapHelpers.ShowErrorToast(String.Format(Db.Properties.Resources.ErrorInvalidItemPath, item.Path), "GISquirrel");
                        }
                        else
                        {
                            using PluginDatastore datastore = await item.GetDatastore();
                            // A null datastore means GetDatastore has already reported the
                            // problem, so the result is just an empty list.
                            if (datastore != null)
                            {
                                string layerName = parts.Last();
                                List<string> layerNames = new List<string>();
                                // An empty last segment, as in "conn|", opens every table the
                                // datastore lists; otherwise only the named table is opened.
                                if (string.IsNullOrEmpty(layerName))
                                {
                                    layerNames = new List<string>(datastore.GetTableNames());
                                }
                                else
                                {
                                    layerNames.Add(layerName);
                                }

                                foreach (string name in layerNames)
                                {
                                    Table table = datastore.OpenTable(name);
                                    if (table != null)
                                    {
                                        // The tables are handed back without being disposed here.
                                        tables.Add(table);
                                    }

                                }
                            }
                        }
                    });
                }
                catch (Exception)
                {
                }
            }
            // Exceptions are swallowed, so a failure partway through returns whatever tables were
            // opened before it.
            return tables;
        }

        /// <summary>
        /// Add 1..n <c>GISquirrel</c> subitem to the map as <c>FeatureLayer</c>'s or <c>StandaloneTable</c>'s
        /// </summary>
        /// <param name="item">a <c>GISquirrel</c> connection item or table</param>
        /// <param name="map">The map to add the layer(s) to</param>
        /// <returns></returns>
        internal static async Task AddToMap(this GISquirrelSubItem item, Map map = null)
        {
            // When no map is passed in, the assignment inside the condition falls back to the
            // active map view's map. If neither exists, the method does nothing and reports
            // nothing.
            if (item != null && (map != null || (map = MapView.Active?.Map) !=null))
            {
                try
                {
                    await QueuedTask.Run(async () =>
                    {
                        string[] parts = item.Path.Split('|');
                        if (parts.Length < 2)
                        {
                            MapHelpers.ShowErrorToast(String.Format(Db.Properties.Resources.ErrorInvalidItemPath, item.Path), "GISquirrel");
                        }
                        else
                        {
                            using PluginDatastore datastore = await item.GetDatastore();
                            if (datastore != null)
                            {
                                // Same table selection as OpenDataset: an empty name adds every
                                // table, otherwise only the named one is added.
                                string layerName = parts.Last();
                                List<string> layerNames = new List<string>();
                                if (string.IsNullOrEmpty(layerName))
                                {
                                    layerNames = new List<string>(datastore.GetTableNames());
                                }
                                else
                                {
                                    layerNames.Add(layerName);
                                }

                                foreach (string name in layerNames)
                                {
                                    // Each table is disposed once its layer or standalone table
                                    // has been created, so the map keeps no handle from here.
                                    using (Table table = datastore.OpenTable(name))
                                    {
                                        // Tables with geometry come back as FeatureClass and
                                        // become feature layers; all others become standalone
                                        // tables.
                                        if (table is FeatureClass featureClass)
                                        {
                                            LayerFactory.Instance.CreateLayer<FeatureLayer>(new FeatureLayerCreationParams(featureClass), map);
                                        }
                                        else
                                        {
                                            StandaloneTableFactory.Instance.CreateStandaloneTable(new StandaloneTableCreationParams(table), map);
                                        }
                                    }
                                }
                            }
                        }
                    });
                }
                catch (Exception ex)
                {
                    // A failure on one table stops the loop, so tables after it are not added,
                    // while layers already created stay in the map.
                    MapHelpers.ShowErrorMessage(ex);
                }
            }
        }

        /// <summary>
        /// Get all layers in the map
        /// </summary>
        /// <param name="map">inject in the map (Null value use the active map)</param>
        /// <returns>List of Layers, if no active map provided -> empty list</returns>
        internal static List<FeatureLayer> GetAllLayers(Map map = null)
        {
            // Null map uses the active map; with no map at all the caller gets an empty list, not
            // null.
            List<FeatureLayer> layers = null;
            if (map == null)
            {
                map = MapView.Active?.Map;
            }
            if (map != null)
            {
                // The flattened list includes layers nested inside group layers; OfType keeps only
                // feature layers.
                layers = map.GetLayersAsFlattenedList().OfType<FeatureLayer>().ToList();
            }
            else
            {
                layers = new List<FeatureLayer>();
            }
            return layers;
        }

        /// <summary>
        /// Get all featurelayers added by the <c>GISquirrel</c> addin
        /// </summary>
        /// <param name="map">inject in the map (Null value use the active map)</param>
        /// <returns></returns>
        internal static async Task<List<FeatureLayer>> GetGISquirrelLayers(Map map = null)
        {
            List<FeatureLayer> layers = new List<FeatureLayer>();
            if (map == null)
            {
                map = MapView.Active?.Map;
            }
            if (map != null)
            {
                layers = new List<FeatureLayer>();
                // Each feature layer is checked one at a time, awaiting the recognition test, so
                // the result keeps the map's layer order.
                IReadOnlyList<Layer> allLayers = map.GetLayersAsFlattenedList();
                foreach (Layer layer in allLayers)
                {
                    if (layer is FeatureLayer fLayer)
                    {
                        if (await Db.GISquirrelHelpers.IsGISquirrelLayer(fLayer))
                        {
                            layers.Add(fLayer);
                        }
                    }
                }
            }
            return layers;
        }

        /// <summary>
        /// Gets all editable featurelayers added by the <c>GISquirrel</c> addin  (exclude the unsupported data formats and datastores, compare with gdb and file geodatabase)
        /// </summary>
        /// <param name="map">inject in the map (Null value use the active map)</param>
        /// <returns>List of editable layers, list of error messages</returns>
        internal static async Task<Tuple<List<FeatureLayer>, List<string>>> GetEditableGISquirrelLayers(Map map = null)
        {
            List<FeatureLayer> layers = new List<FeatureLayer>();
            List<string> msg = new List<string>();

            // With no map available, both returned lists are empty.
            if (map == null) map = MapView.Active?.Map;
            if (map != null)
            {
                IReadOnlyList<Layer> allLayers = map.GetLayersAsFlattenedList();
                //open 1 db connection and keep if open and use the same for multiple layers
                string connectionString = string.Empty;
                // db and connectionString together track the currently open connection and are
                // reused for the next layer.
                IDatabase db = null;
                foreach (Layer layer in allLayers)
                {
                    if (layer is FeatureLayer fLayer)
                    {
                        if (await Db.GISquirrelHelpers.IsGISquirrelLayer(fLayer))
                        {
                            ConnectionFile cf = await Db.GISquirrelHelpers.GetConnectionFile(fLayer);
                            if(cf != null)
                            {
                                // The comparison ignores case. Only consecutive layers share a
                                // connection: for layers on connections A, A, B, A, the connection
                                // is opened three times (A, then B, then A again).
                                if (!string.Equals(cf.ConnectionString, connectionString, StringComparison.OrdinalIgnoreCase))
                                {
                                    try
                                    {
                                        if (db != null)
                                        {
                                            // The previous connection is closed before switching,
                                            // so at most one connection is open at a time.
                                            db.CloseConnection();
                                        }

                                        //Create the right dbHelper
                                        db = DbFactory.CreateDb(cf);
                                        db.OpenConnection();
                                        connectionString = cf.ConnectionString;
                                    }
                                    catch (Exception ex)
                                    {
                                        // Resetting both values means the next layer on the same
                                        // connection tries to open it again instead of reusing a
                                        // failed one. The failing layer gets one message.
                                        db = null;
                                        connectionString = string.Empty;
                                        msg.Add(String.Format(Db.Properties.Resources.ErrorMessageLayerNotEditable, fLayer.Name, ex.Message));
                                    }
                                }
                                // Layers whose connection could not be opened are skipped here;
                                // their message was added in the catch above.
                                if(db != null)
                                {
                                    await QueuedTask.Run(() =>
                                    {
                                        // The layer's table name is used to look up the dataset
                                        // details on the open connection. Exceptions from this
                                        // lookup or from IsUpdatable are not caught in this method
                                        // and pass to the caller.
                                        GISquirrelTableInfo ti = db.DatasetDetails(fLayer.GetTable().GetName());
                                        // When no details are found, the layer is left out without
                                        // any message.
                                        if (ti != null)
                                        {
                                            string extraMsg = null;
                                            // IsUpdatable fills extraMsg with the reason when it
                                            // refuses, and that reason goes into the message for
                                            // the layer.
                                            if (db.IsUpdatable(ti.DataSourceSchema, ti.DataSource, out extraMsg))
                                            {
                                                layers.Add(fLayer);
                                            }
                                            else
                                            {
                                                msg.Add(String.Format(Db.Properties.Resources.ErrorMessageLayerNotEditable, fLayer.Name, extraMsg));
                                            }
                                        }
                                    });

                                }
                            }
                        }
                    }
                }
                // Closes the last connection still open after the loop; earlier ones were closed
                // as the connection changed.
                db?.CloseConnection();
            }
            // Item1 holds the editable layers in map order, Item2 holds one message for each layer
            // that was rejected or could not be opened.
            return Tuple.Create(layers, msg);
        }

        /// <summary>
        /// Get the browse project filter for GISquirrel subitems
        /// </summary>
        /// <returns></returns>
        public static BrowseProjectFilter GetSubItemProjectFilter()
        {
            // The filter's display name joins two resource strings with a space.
            BrowseProjectFilter subItemFilter = new BrowseProjectFilter()
            {
                Name = Db.Properties.Resources.ApplicationName + " " + Db.Properties.Resources.FeatureClasses
            };
            // Only project items of this type id can be picked through the filter.
            subItemFilter.AddCanBeTypeId("seldanix_GISquirrel_ProjectItem");
            // A raw numeric flag value is cast to FilterFlag and registered as a don't-browse-into
            // flag.
            subItemFilter.AddDontBrowseIntoFlag((BrowseProjectFilter.FilterFlag)4503599627370496);
            // Folder connections are included so users can browse down to the items, and the
            // online places entry is excluded.
            subItemFilter.Includes.Add("FolderConnection");
            subItemFilter.Excludes.Add("esri_browsePlaces_Online");
            return subItemFilter;
        }
    }
}
