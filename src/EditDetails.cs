/*
 * Keeps one shared record that pairs source feature layers with their edit-copy layers, holds the
 * database connection and table details for the sources, and gathers the object IDs created,
 * modified or deleted in the edit layers. SetSourceLayers registers the sources and reads their
 * table details, AddEditLayer pairs each source with its edit layer, and AddFeatures records
 * object ID pairs per source layer. StartTracking turns those pairs into maps keyed by edit layer
 * URI and subscribes to map events. OnEditComplete then fills the pending change sets until
 * StopTracking, DiscardEdits or Initialize resets them. All methods share the same dictionaries,
 * so the order of these calls matters.
 */
using ArcGIS.Core.Data;
using ArcGIS.Core.Events;
using ArcGIS.Desktop.Editing.Events;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Mapping.Events;
using Seldanix.GISquirrel.Pro.Db;
using Seldanix.GISquirrel.Pro.Db.Properties;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Seldanix.GISquirrel.Pro
{
    /// <summary>
    /// Derives from ObservableObject so that EditingGroupLayer and IsEditing can raise change
    /// notifications through SetProperty.
    /// </summary>
    internal class EditDetails : ObservableObject
    {
        #region Singleton instance
        /// <summary>
        /// Created once when the type is first used; the private constructor means every caller
        /// shares this instance and its state.
        /// </summary>
        internal static EditDetails Instance { get; } = new EditDetails();
        #endregion Singleton instance

        #region Private Members

        #region Map/Layer Settings

        // edit group layer (if any)
        private GroupLayer _editingGroupLayer = null;

        // for the sourceLayer return the corresponding editLayer
        private readonly Dictionary<FeatureLayer, FeatureLayer> _sourceEditLayers = [];

        // for the editLayer return the corresponding sourceLayer
        private readonly Dictionary<FeatureLayer, FeatureLayer> _editSourceLayers = [];

        // layerLockable details
        private readonly Dictionary<FeatureLayer, bool> _editLayerLockable = [];

        // false when the layer does not have the expected last edited "by" field
        private readonly Dictionary<FeatureLayer, bool> _editLayerHasLastEditedByField = [];

        // false when the layer does not have the expected last edited date field
        private readonly Dictionary<FeatureLayer, bool> _editLayerHasLastEditedDateField = [];

        // false when the layer does not have a shape length field (supplied by user)
        private readonly Dictionary<FeatureLayer, bool> _editLayerHasShapeLengthField = [];

        // false when the layer does not have a shape area field (supplied by user)
        private readonly Dictionary<FeatureLayer, bool> _editLayerHasShapeAreaField = [];

        // Source database table info
        internal Dictionary<FeatureLayer, GISquirrelTableInfo> SourceDbFeatureClasses { get; } = [];

        #endregion Map/Layer Settings

        #region Change Tracking

        // for the source layer, record the original oid of each feature that gets edited
        private readonly Dictionary<FeatureLayer, Dictionary<long, long>> _originalSourceFeatures = [];

        // for the edit layer uri, record the original oid of each feature that gets edited
        private readonly Dictionary<string, Dictionary<long, long>> _originalEditFeatures = [];

        // for the edit layer uri, created features not yet saved to the database
        private readonly Dictionary<string, HashSet<long>> _createdFeatures = [];

        // for the edit layer uri, modified features not yet saved to the database
        private readonly Dictionary<string, HashSet<long>> _modifiedFeatures = [];

        // for the edit layer uri, deleted features not yet saved to the database
        private readonly Dictionary<string, HashSet<long>> _deletedFeatures = [];

        #endregion Change Tracking

        #region Editing
        // Events handlers tokens
        private SubscriptionToken _tokenLayersRemoving = null;
        /// <summary>
        /// Token for the edit-completed subscription; RestartTracking treats a null value as "not
        /// subscribed" and only then subscribes again.
        /// </summary>
        private SubscriptionToken _tokenEditComplete = null;
        /// <summary>
        /// Backing field for IsEditing; StartTracking, RestartTracking and StopTracking assign it
        /// directly, so those calls raise no change notification.
        /// </summary>
        private bool _isEditing = false;
        #endregion Editing

        #endregion Private Members

        #region Constructors / Initialization

        private EditDetails()
        {
        }

        /// <summary>
        /// Puts the shared state back to empty: first the edit layers are taken out of the map,
        /// then every pairing, flag, table info and change set is cleared.
        /// </summary>
        internal async Task Initialize()
        {
            // Runs before the clears because RemoveEditLayersFromMap reads EditingGroupLayer and
            // EditLayers, which are empty once _editSourceLayers is cleared; QueuedTask is used
            // because map layers can only be changed on that thread.
            await QueuedTask.Run(RemoveEditLayersFromMap);

            // clean up
            Database = null;
            SourceDbFeatureClasses.Clear();
            _sourceEditLayers.Clear();
            _editSourceLayers.Clear();
            EditLayerLockable.Clear();
            EditLayerHasLastEditedByField.Clear();
            EditLayerHasLastEditedDateField.Clear();
            EditLayerHasShapeLengthField.Clear();
            EditLayerHasShapeAreaField.Clear();
            CreatedFeatures.Clear();
            ModifiedFeatures.Clear();
            DeletedFeatures.Clear();
            OriginalSourceFeatures.Clear();
            OriginalEditFeatures.Clear();
        }

        /// <summary>
        /// Returns true only when a database could be opened and table details were found for every
        /// given layer; a null or empty list returns false without touching Database.
        /// </summary>
        internal async Task<bool> SetSourceLayers(List<FeatureLayer> layers)
        {
            _sourceEditLayers.Clear();
            _editSourceLayers.Clear();
            SourceDbFeatureClasses.Clear();
            if (layers?.Any() ?? false)
            {
                Database = null;
                return await QueuedTask.Run(async () =>
                {
                    bool closeConnection = false;
                    try
                    {
                        foreach (FeatureLayer fl in layers)
                        {
                            // Each source starts with a null edit layer until AddEditLayer pairs
                            // it; the dictionary was just cleared, so the same layer listed twice
                            // makes Add throw.
                            _sourceEditLayers.Add(fl, null);

                            ArcGIS.Core.Data.FeatureClass fClass = fl.GetFeatureClass();

                            // Only the first layer's feature class is used to build the
                            // connection; every later layer is looked up through that same
                            // Database.
                            if (Database == null)
                            {
                                ConnectionFile connection = await Db.GISquirrelHelpers.GetConnectionFile(fClass);

                                Database = DbFactory.CreateDb(connection);
                                if (Database != null)
                                {
                                    // Tests only the Open bit, so a connection that already has
                                    // Open set, possibly with other flags, is used as it is.
                                    if ((Database.ConnectionState & ConnectionState.Open) != ConnectionState.Open)
                                    {
                                        Database.OpenConnection();
                                        if (Database.ConnectionState == ConnectionState.Open)
                                        {
                                            // Marks that this call opened the connection, so the
                                            // finally block closes it; a connection that was
                                            // already open is left open.
                                            closeConnection = true;
                                        }
                                        else
                                        {
                                            // Returning from inside the try still runs the finally
                                            // block, but closeConnection is false here, so nothing
                                            // is closed.
                                            return false;
                                        }
                                    }
                                }
                                else
                                {
                                    return false;
                                }
                            }


                            // Table details are found by the feature class name; a null result
                            // stops the whole call with false, and the layers handled before it
                            // stay registered.
                            GISquirrelTableInfo info = Database.DatasetDetails(fClass.GetName());
                            if (info != null)
                            {
                                SourceDbFeatureClasses.Add(fl, info);
                            }
                            else
                            {
                                return false;
                            }
                        }
                    }
                    finally
                    {
                        if (closeConnection && Database != null)
                        {
                            Database.CloseConnection();
                        }
                    }
                    // Reached only when every layer in the list produced table details.
                    return true;
                });
            }

            // Reached for a null or empty list; the pairings and table details were already
            // cleared above.
            return false;
        }

        #endregion Constructors / Initialization

        #region Public Properties

        /// <summary>
        /// Set by SetSourceLayers from the first source layer's connection file and set to null by
        /// Initialize.
        /// </summary>
        internal IDatabase Database { get; set; } = null;
        internal Geodatabase EditWorkspace { get; set; } = null;

        // the sourceFeatureLayers
        internal List<FeatureLayer> SourceLayers => _sourceEditLayers?.Keys.ToList() ?? [];

        // the edit layers
        internal List<FeatureLayer> EditLayers => _editSourceLayers?.Keys.ToList() ?? [];

        // edit group layer
        internal GroupLayer EditingGroupLayer
        {
            get => _editingGroupLayer;
            // SetProperty raises a change notification when the group layer reference changes.
            set => SetProperty(ref _editingGroupLayer, value);
        }

        // layer lockable details
        internal Dictionary<FeatureLayer, bool> EditLayerLockable => _editLayerLockable;
        /// <summary>
        /// RemoveEditLayer deletes the entry for a source layer from each of these flag
        /// dictionaries.
        /// </summary>
        internal Dictionary<FeatureLayer, bool> EditLayerHasLastEditedByField => _editLayerHasLastEditedByField;
        internal Dictionary<FeatureLayer, bool> EditLayerHasLastEditedDateField => _editLayerHasLastEditedDateField;
        internal Dictionary<FeatureLayer, bool> EditLayerHasShapeLengthField => _editLayerHasShapeLengthField;
        internal Dictionary<FeatureLayer, bool> EditLayerHasShapeAreaField => _editLayerHasShapeAreaField;

        /// <summary>
        /// StartTracking swaps the key and value of each inner map to build OriginalEditFeatures,
        /// so both hold the same ID pairs in opposite directions.
        /// </summary>
        internal Dictionary<FeatureLayer, Dictionary<long, long>> OriginalSourceFeatures => _originalSourceFeatures;

        /// <summary>
        /// Keyed by the edit layer URI string rather than the layer object, which matches how
        /// OnEditComplete looks up changed layers.
        /// </summary>
        internal Dictionary<string, Dictionary<long, long>> OriginalEditFeatures => _originalEditFeatures;

        /// <summary>
        /// Pending change sets, each keyed by edit layer URI and filled only by OnEditComplete.
        /// </summary>
        internal Dictionary<string, HashSet<long>> CreatedFeatures => _createdFeatures;
        internal Dictionary<string, HashSet<long>> ModifiedFeatures => _modifiedFeatures;
        internal Dictionary<string, HashSet<long>> DeletedFeatures => _deletedFeatures;

        /// <summary>
        /// Counts dictionary entries, not IDs: a feature created and then deleted leaves an empty
        /// set under its URI, and HasChanges stays true.
        /// </summary>
        internal bool HasChanges => (_createdFeatures?.Any() ?? false) || (_modifiedFeatures?.Any() ?? false) || (_deletedFeatures?.Any() ?? false);
        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Updates both direction maps for the pair; a null source layer is ignored, while a null
        /// edit layer makes ContainsKey throw.
        /// </summary>
        internal void AddEditLayer(FeatureLayer sourceLayer, FeatureLayer editLayer)
        {
            if (sourceLayer != null)
            {
                if (_sourceEditLayers.ContainsKey(sourceLayer))
                {
                    _sourceEditLayers[sourceLayer] = editLayer;
                }
                else
                {
                    _sourceEditLayers.Add(sourceLayer, editLayer);
                }

                if (_editSourceLayers.ContainsKey(editLayer))
                {
                    _editSourceLayers[editLayer] = sourceLayer;
                }
                else
                {
                    _editSourceLayers.Add(editLayer, sourceLayer);
                }
            }
        }
        /// <summary>
        /// Does nothing if the source layer was never registered; otherwise removes its pairing,
        /// its flags and its table details, but leaves the tracked change sets as they are.
        /// </summary>
        internal void RemoveEditLayer(FeatureLayer sourceLayer)
        {
            if (sourceLayer != null)
            {
                if (_sourceEditLayers.TryGetValue(sourceLayer, out FeatureLayer editLayer))
                {
                    if (editLayer != null)
                    {
                        if (_editSourceLayers.ContainsKey(editLayer))
                        {
                            _editSourceLayers.Remove(editLayer);
                        }
                    }

                    _sourceEditLayers.Remove(sourceLayer);

                    if (EditLayerHasLastEditedByField.ContainsKey(sourceLayer))
                    {
                        EditLayerHasLastEditedByField.Remove(sourceLayer);
                    }

                    if (EditLayerHasLastEditedDateField.ContainsKey(sourceLayer))
                    {
                        EditLayerHasLastEditedDateField.Remove(sourceLayer);
                    }

                    if (EditLayerHasShapeAreaField.ContainsKey(sourceLayer))
                    {
                        EditLayerHasShapeAreaField.Remove(sourceLayer);
                    }

                    if (EditLayerHasShapeLengthField.ContainsKey(sourceLayer))
                    {
                        EditLayerHasShapeLengthField.Remove(sourceLayer);
                    }

                    if (EditLayerLockable.ContainsKey(sourceLayer))
                    {
                        EditLayerLockable.Remove(sourceLayer);
                    }

                    if (SourceDbFeatureClasses.ContainsKey(sourceLayer))
                    {
                        SourceDbFeatureClasses.Remove(sourceLayer);
                    }
                }
            }
        }

        internal void AddFeatures(FeatureLayer sourceLayer, Dictionary<long, long> editOids)
        {
            // add a feature change (or rollback)

            if (OriginalSourceFeatures.TryGetValue(sourceLayer, out Dictionary<long, long> origOids))
            {
                // Stored pairs whose key appears in editOids are dropped before the union, so new
                // values win: stored {1→10, 2→20} merged with {2→25, 3→30} gives {1→10, 2→25,
                // 3→30}, and no key is repeated.
                OriginalSourceFeatures[sourceLayer] = origOids?.Where(kv => !editOids.ContainsKey(kv.Key)).Union(editOids).ToDictionary(kv => kv.Key, kv => kv.Value) ?? editOids;
            }
            else
            {
                OriginalSourceFeatures.Add(sourceLayer, editOids);
            }
        }

        /// <summary>
        /// Rebuilds OriginalEditFeatures from OriginalSourceFeatures and then subscribes to
        /// layer-removal and edit-completed events; two sources paired with edit layers of the same
        /// URI would make Add throw.
        /// </summary>
        internal void StartTracking()
        {
            _originalEditFeatures.Clear();
            // Sources without a paired edit layer are skipped; each inner map is flipped, so two
            // entries sharing one value would make ToDictionary throw.
            foreach (var item in OriginalSourceFeatures.Select(kv => (kv, fle: EditLayer(kv.Key))).Where(a => a.fle != null)
                                                       .Select(a => (EditLayerUri: a.fle.URI, OriginalOids: a.kv.Value.ToDictionary(kv => kv.Value, kv => kv.Key))))
            {
                _originalEditFeatures.Add(item.EditLayerUri, item.OriginalOids);
            }

            // subscribe to layer removing event
            // if an editing layer is removed, cancel the event and show a warning
            _tokenLayersRemoving = LayersRemovingEvent.Subscribe(OnLayersRemoving);

            // subscribe to EditCompletedEvent event
            _tokenEditComplete = EditCompletedEvent.Subscribe(OnEditComplete);

            _isEditing = true;
        }

        /// <summary>
        /// Resubscribes while keeping the OriginalEditFeatures built by the last StartTracking;
        /// returns false if the edit-completed subscription is still active.
        /// </summary>
        internal bool RestartTracking()
        {
            if (_tokenEditComplete == null && _originalEditFeatures != null)
            {
                _tokenEditComplete = EditCompletedEvent.Subscribe(OnEditComplete);
                // The layer-removal subscription is made only if it is missing, so it is never
                // subscribed twice.
                _tokenLayersRemoving ??= LayersRemovingEvent.Subscribe(OnLayersRemoving);
                _isEditing = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Unsubscribes only the tokens that are set and leaves every change set and original ID
        /// map in place, so RestartTracking can carry on from the same state.
        /// </summary>
        internal void StopTracking()
        {
            if (_tokenEditComplete != null)
            {
                _ = EditCompletedEvent.Unsubscribe(_tokenEditComplete);
                _tokenEditComplete = null;
            }

            if (_tokenLayersRemoving != null)
            {
                _ = LayersRemovingEvent.Unsubscribe(_tokenLayersRemoving);
                _tokenLayersRemoving = null;
            }

            _isEditing = false;
        }

        /// <summary>
        /// Clears only the pending change sets; the original ID maps, pairings and event
        /// subscriptions stay as they are.
        /// </summary>
        internal void DiscardEdits()
        {
            _createdFeatures?.Clear();
            _modifiedFeatures?.Clear();
            _deletedFeatures?.Clear();
        }

        /// <summary>
        /// Without a Database this does nothing; otherwise, for each source layer whose table
        /// details can be resolved, the database unlocks that user's features in the table.
        /// </summary>
        internal async Task UnlockUserFeatures()
        {
            if (Database != null)
            {
                if (SourceLayers != null && SourceLayers.Any())
                {
                    foreach (FeatureLayer sourceLayer in SourceLayers)
                    {
                        GISquirrelTableInfo geoTable = await Db.GISquirrelHelpers.GetTableInfo(sourceLayer, Database);
                        if (geoTable != null)
                        {
                            Database.UnlockUsersFeatures(geoTable);
                        }
                    }
                }
            }
        }

        // ObservableObject
        protected override void PerformValidation()
        {
        }
        #endregion Public Methods

        #region Private methods
        // Event handlers
        private Task OnLayersRemoving(LayersRemovingEventArgs e)
        {
            // One editing-related layer in the batch cancels the removal of the whole batch, and
            // only that first layer is named in the error toast.
            foreach (Layer layer in e.Layers)
            {
                if (IsEditingLayer(layer))
                {
                    e.Cancel = true;
                    MapHelpers.ShowErrorToast(string.Format(Resources.MessageCannotRemoveEditingLayer, layer.Name), "GISquirrel");
                    break;
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sorts edit results into the three pending sets for each edit layer URI. Features listed
        /// in OriginalEditFeatures count as modified or deleted; any other feature is only tracked
        /// in the created set, where a delete removes it.
        /// </summary>
        private Task OnEditComplete(EditCompletedEventArgs e)
        {
            try
            {
                // Every created ID is recorded, whether or not the edit layer has an original ID
                // map.
                foreach (var item in e.Creates.ToDictionary())
                {
                    if (_createdFeatures.TryGetValue(item.Key.URI, out HashSet<long> oids))
                    {
                        // add to existing
                        foreach (long oid in item.Value)
                        {
                            oids.Add(oid);
                        }
                    }
                    else
                    {
                        // add new
                        _createdFeatures.Add(item.Key.URI, [.. item.Value]);
                    }
                }

                foreach (var item in e.Modifies.ToDictionary())
                {
                    // When the layer has an original ID map, only IDs in that map are kept:
                    // modifying IDs 7 and 12 where only 7 is mapped records 7, because 12 is
                    // already covered by the created set; with no map, all modified IDs are
                    // recorded.
                    List<long> olist = _originalEditFeatures.TryGetValue(item.Key.URI, out Dictionary<long, long> oidDict) ? [.. item.Value.Where(o => oidDict?.ContainsKey(o) ?? false)] : [.. item.Value];
                    if (_modifiedFeatures.TryGetValue(item.Key.URI, out HashSet<long> oids))
                    {
                        // add to existing
                        foreach (long oid in olist)
                        {
                            oids.Add(oid);
                        }
                    }
                    else
                    {
                        // add new
                        _modifiedFeatures.Add(item.Key.URI, [.. olist]);
                    }
                }

                foreach (var item in e.Deletes.ToDictionary())
                {
                    // Only IDs in the layer's original ID map count as deletions; with no map, the
                    // list is empty and nothing is added to the deleted set.
                    List<long> olist = _originalEditFeatures.TryGetValue(item.Key.URI, out Dictionary<long, long> oidDict) ? [.. item.Value.Where(o => oidDict?.ContainsKey(o) ?? false)] : [];
                    if (olist.Any())
                    {
                        if (_deletedFeatures.TryGetValue(item.Key.URI, out HashSet<long> oids))
                        {
                            // add to existing
                            foreach (long oid in olist)
                            {
                                oids.Add(oid);
                            }
                        }
                        else
                        {
                            // add new
                            _deletedFeatures.Add(item.Key.URI, [.. olist]);
                        }
                    }

                    // Deleted IDs not found in the original map are dropped from the created set:
                    // deleting 7 and 12 where only 7 is mapped adds 7 to the deleted set and
                    // removes 12 from the created set.
                    if (_createdFeatures.TryGetValue(item.Key.URI, out HashSet<long> createdOids))
                    {
                        // remove oids
                        foreach (long oid in item.Value.Except(olist))
                        {
                            _ = createdOids.Remove(oid);
                        }
                    }
                }
            }
            catch
            {
                // Any exception stops processing partway through, so the sets may already hold
                // some of this event's changes.
                return Task.FromResult(false);
            }

            return Task.FromResult(true);
        }


        // Helpers
        private void RemoveEditLayersFromMap()
        {
            // Removing the edit group layer takes its child edit layers out of the map in one
            // call; otherwise each edit layer is removed from its parent group or map, and layers
            // with any other parent are left alone.
            if (EditingGroupLayer?.Map != null)
            {
                _ = EditingGroupLayer.Map.RemoveLayer(EditingGroupLayer);
                EditingGroupLayer = null;
            }
            else
            {
                if (EditLayers?.Any() ?? false)
                {
                    foreach (FeatureLayer editLayer in EditLayers)
                    {
                        if (editLayer.Parent is GroupLayer group)
                        {
                            _ = group.RemoveLayer(editLayer);
                        }
                        else if (editLayer.Parent is Map map)
                        {
                            _ = map.RemoveLayer(editLayer);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// The setter is private and goes through SetProperty, which the tracking methods skip by
        /// writing _isEditing directly.
        /// </summary>
        internal bool IsEditing { get => _isEditing; private set => SetProperty(ref _isEditing, value); }
        /// <summary>
        /// Uses the direct reverse lookup first; if it is missing or null, it scans the
        /// source-to-edit map for a value equal to editLayer and returns null if none matches.
        /// </summary>
        internal FeatureLayer SourceLayer(FeatureLayer editLayer)
        {
            FeatureLayer sourceLayer = null;

            if (!(_editSourceLayers?.TryGetValue(editLayer, out sourceLayer) ?? false) || sourceLayer == null)
            {
                return _sourceEditLayers?.Where(kv => kv.Value == editLayer).Select(kv => kv.Key).FirstOrDefault();
            }

            return sourceLayer;
        }

        /// <summary>
        /// A source registered only by SetSourceLayers maps to null, so this falls back to scanning
        /// the reverse map; StartTracking relies on a null result to skip unpaired sources.
        /// </summary>
        internal FeatureLayer EditLayer(FeatureLayer sourceLayer)
        {
            FeatureLayer editLayer = null;

            if (!(_sourceEditLayers?.TryGetValue(sourceLayer, out editLayer) ?? false) || editLayer == null)
            {
                return _editSourceLayers?.Where(kv => kv.Value == sourceLayer).Select(kv => kv.Key).FirstOrDefault();
            }

            return editLayer;
        }


        /// <summary>
        /// A group layer matches only when it is the tracked edit group; a feature layer matches
        /// when it is either a registered edit layer or a registered source layer.
        /// </summary>
        internal bool IsEditingLayer(Layer l)
        {
            if (l is GroupLayer gl && gl == EditingGroupLayer)
            {
                return true;
            }

            if (l is FeatureLayer fl)
            {
                return IsEditLayer(fl) || IsSourceLayer(fl);
            }

            return false;
        }

        internal bool IsEditLayer(FeatureLayer fl)
        {
            return _editSourceLayers.ContainsKey(fl);
        }

        internal bool IsSourceLayer(FeatureLayer fl)
        {
            // Source layers registered by SetSourceLayers count here even before AddEditLayer
            // pairs them with an edit layer.
            return _sourceEditLayers.ContainsKey(fl);
        }
        #endregion Private methods
    }
}
