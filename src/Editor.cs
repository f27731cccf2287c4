/*
 * Runs an edit session in which the features of chosen source layers are locked in the database,
 * copied into a temporary file geodatabase, edited there, and then written back to the database or
 * discarded. StartEditing resolves pending project edits and registers the source layers in the
 * shared EditDetails.Instance. It then locks rows, builds one edit layer per source layer inside a
 * group layer, and switches ribbon state and dock panes on the UI dispatcher. While the session
 * runs, OnRowCreated densifies curves and stamps last-edited values on new rows. StopEditing saves
 * through SaveFeaturesBulk or SaveFeatures inside one database transaction, or discards. It then
 * unhides the source features, releases locks, resets EditDetails and restores the UI.
 */
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.DDL;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using Seldanix.GISquirrel.Pro.Db;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Seldanix.GISquirrel.Pro
{
    /// <summary>
    /// Static holder of the edit-session workflow. The session methods exchange state through
    /// EditDetails.Instance and the static fields below rather than through arguments.
    /// </summary>
    internal static class Editor
    {
        #region Private Fields

        /// <summary>
        /// Holds one RowCreatedEvent subscription token per edit layer added in AddEditLayersToMap.
        /// StopEditing dequeues and unsubscribes all of them only on its success branch, so after a
        /// failed save the handlers stay attached to the still-open session.
        /// </summary>
        private static readonly Queue<ArcGIS.Core.Events.SubscriptionToken> _rowCreatedEventTokens = new();

        /// <summary>
        /// Name of the definition query that both HideOriginalFeatures overloads insert on a source
        /// layer. UnhideOriginalFeatures finds and removes the query by this same name, so they
        /// must agree.
        /// </summary>
        private const string _hideOriginalFeatureDefinitionQueryName = "HideOriginalFeatures";
        /// <summary>
        /// Set on the UI thread once a session has started and unregistered, disposed and nulled
        /// when StopEditing succeeds.
        /// </summary>
        private static EditorCustomizationFilter? _customizationFilter;

        /// <summary>
        /// Guid of the row-created event being handled. While it is set, OnRowCreated ignores
        /// events carrying the same Guid. Its finally block clears it, so the guard lasts for a
        /// single handler call only.
        /// </summary>
        private static Guid? _lastEdit;

        #endregion Private Fields

        #region Internal Properties

        /// <summary>
        /// Read straight from EditDetails.Instance; Editor keeps no flag of its own.
        /// </summary>
        internal static bool IsEditing => EditDetails.Instance.IsEditing;

        #endregion Internal Properties

        #region Internal Methods

        /// <summary>
        /// Returns true only when all of these succeed: pending project edits were resolved,
        /// SetSourceLayers accepted the layers, locking left at least one layer, and the edit
        /// layers were built. editSelectedRecords limits both the locking and the copying to the
        /// current selection. A failure after SetSourceLayers unlocks, resets EditDetails and shows
        /// an error toast. A failure in CheckPendingEdits or SetSourceLayers just returns false
        /// with no toast.
        /// </summary>
        internal static async Task<bool> StartEditing(List<FeatureLayer> layers, bool editSelectedRecords)
        {
            // CheckPendingEdits may save or discard the project's edits first, and returns false
            // when the user cancels or the save or discard fails.
            if (await CheckPendingEdits())
            {
                // The progress dialog stays up through locking and layer creation. It is hidden by
                // AddEditLayersToMap, by the prompts in the locking checks, or by the failure path
                // below.
                MapHelpers.ShowProgressDialog(Db.Properties.Resources.ProgressMessageEditSessionSetup);

                // Initialize is also what StopEditing and the failure paths call to reset the
                // session, so the new session starts from that same reset state before
                // SetSourceLayers fills it.
                await EditDetails.Instance.Initialize();

                if (await EditDetails.Instance.SetSourceLayers(layers))
                {
                    // LockEditFeatures drops every layer whose locking the user declined. It
                    // returns false when no layer remains, and then CreateEditLayers is never
                    // called.
                    var lockSuccessful = await LockEditFeatures(editSelectedRecords);                        

                    if (lockSuccessful)
                    {
                        // copyRecords is passed as true, so existing features are always copied
                        // into the temporary geodatabase: the selected ones or all of them,
                        // depending on editSelectedRecords.
                        lockSuccessful = await CreateEditLayers(true, editSelectedRecords);
                    }

                    if (lockSuccessful)
                    {
                        // Tracking starts only after locking and edit-layer creation have both
                        // succeeded.
                        EditDetails.Instance.StartTracking();

                        // Ribbon state, tabs, the customization filter and dock panes are UI
                        // objects, so they are changed in an action posted at Loaded priority.
                        // Awaiting the DispatcherOperation waits until that action has run.
                        await System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                        {
                            // StopEditing deactivates this same state id, so the two strings must
                            // match.
                            FrameworkApplication.State.Activate(@"seldanix_GISquirrel_Condition_State_IsEditing");
                            // activate the edit tab
                            FrameworkApplication.ActivateTab(@"esri_editing_EditingTab");

                            // The filter is kept in _customizationFilter so StopEditing can later
                            // unregister and dispose this instance.
                            _customizationFilter = new EditorCustomizationFilter();
                            FrameworkApplication.RegisterCustomizationFilter(_customizationFilter);

                            // Sums the original features over all source layers. Any total above 0
                            // opens the Edit Features pane. A total of 0, for example two empty
                            // layers or no selection copied, opens the Create Features pane
                            // instead.
                            if (EditDetails.Instance.OriginalSourceFeatures.Sum(kv => kv.Value.Count) > 0)
                            {
                                // activate the edit features pane
                                var pane = FrameworkApplication.DockPaneManager.Find(@"esri_editing_EditFeaturesDockPane");
                                if (pane != null)
                                {
                                    pane.IsVisible = true;
                                    pane.Activate();
                                }
                            }
                            else
                            {
                                // activate the create features pane
                                var pane = FrameworkApplication.DockPaneManager.Find(@"esri_editing_CreateFeaturesDockPane");
                                if (pane != null)
                                {
                                    pane.IsVisible = true;
                                    pane.Activate();
                                }
                            }

                        }));

                        return true;
                    }

                    // Reached when locking left no layer or the edit layers could not be built. It
                    // releases the locks taken so far and resets EditDetails before reporting the
                    // failure.
                    await EditDetails.Instance.UnlockUserFeatures();
                    await EditDetails.Instance.Initialize();

                    FrameworkApplication.UnregisterCustomizationFilter(_customizationFilter);
                    _customizationFilter = null;

                    // The progress dialog is hidden before the toast so the error is not left
                    // behind a progress message.
                    MapHelpers.HideProgressDialog();
                    MapHelpers.ShowErrorToast(Db.Properties.Resources.MessageFailedSetupEditSession, "GISquirrel");
                }
            }

            return false;
        }

        /// <summary>
        /// Acts only when the project has edits and EditDetails records changes. The confirmation
        /// is skipped when the editing option to show it is off, and it defaults to No. EditDetails
        /// discards its own record only after the project discard reports success, so the two stay
        /// in step. The edit session itself stays open.
        /// </summary>
        internal static async Task DiscardEdits()
        {
            if (Project.Current.HasEdits && EditDetails.Instance.HasChanges)
            {
                if (!ApplicationOptions.EditingOptions.ShowDiscardEditsDialog || MapHelpers.ShowMessageBox("Discard all edits?", "Discard edits", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
                {
                    if (await Project.Current.DiscardEditsAsync())
                    {
                        EditDetails.Instance.DiscardEdits();
                    }
                }
            }
        }

        /// <summary>
        /// A null save means interactive: ask the user and show any errors in message boxes. true
        /// or false skips the prompt and returns error texts in the list instead of showing them.
        /// For example, StopEditing(true) saves without asking and hands back any failure as a
        /// string. An empty list means success, nothing to do, or a cancelled prompt.
        /// </summary>
        internal static async Task<List<string>> StopEditing(bool? save = null)
        {
            var errorMessages = new List<string>();
            // Captured before save is overwritten by the prompt answer, so it keeps recording
            // whether the call was interactive.
            var showMessages = !save.HasValue;

            try
            {
                if (!save.HasValue)
                {
                    if (EditDetails.Instance.HasChanges)
                    {
                        // The prompt appears only when EditDetails has changes. Without changes,
                        // save becomes false and the call goes straight to discard and cleanup.
                        var answer = MapHelpers.ShowMessageBox(Db.Properties.Resources.PromptSaveEdits, null, MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Yes);
                        if (answer == MessageBoxResult.Cancel)
                        {
                            // Cancel returns before any cleanup, so the session keeps running
                            // unchanged.
                            return errorMessages;
                        }

                        save = answer == MessageBoxResult.Yes;
                    } 
                    else
                    {
                        save = false;
                    }
                }

                // If not save the edits are just discarded
                var bulkUpdate = (Db.Properties.Settings.Default.UseBulkUpdate && EditDetails.Instance.Database.CanBulkUpdate);

                // Stays null on the discard path, so discarding always continues into the success
                // branch.
                var errorMessage = default(string);
                if (save.HasValue && save.Value)
                {
                    if (bulkUpdate)
                    {
                        errorMessage = await SaveFeaturesBulk(showMessages);
                    }
                    else
                    {
                        errorMessage = await SaveFeatures(showMessages);
                    }
                }
                else
                {
                    // Exceptions from the discard are swallowed so that the cleanup below still
                    // runs.
                    try
                    {
                        if (Project.Current.HasEdits)
                        {
                            await Project.Current.DiscardEditsAsync();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // Cleanup runs in this order: stop tracking, unsubscribe the row-created handlers,
                // then unhide source features and release locks on the MCT. After that it discards
                // the project edits left on the temporary layers, resets EditDetails, and finally
                // hides panes and clears ribbon state on the UI thread.
                if (string.IsNullOrEmpty(errorMessage))
                {
                    EditDetails.Instance.StopTracking();

                    // Drains the whole queue, unsubscribing each token exactly once.
                    while (_rowCreatedEventTokens.Count > 0)
                    {
                        ArcGIS.Desktop.Editing.Events.RowCreatedEvent.Unsubscribe(_rowCreatedEventTokens.Dequeue());
                    }

                    await QueuedTask.Run(async () =>
                    {
                        foreach (var layer in EditDetails.Instance.SourceLayers)
                        {
                            // Removes the named hiding query if present. Source layers without
                            // that query are left as they are.
                            UnhideOriginalFeatures(layer);

                            // Locks are released here after a discard or a non-bulk save. After a
                            // successful bulk save this call is skipped.
                            if ((save.HasValue && !save.Value) || !bulkUpdate)
                            {
                                // Only layers whose feature class has the locked-by column were
                                // locked, so only those are unlocked.
                                if (EditDetails.Instance.EditLayerLockable[layer])
                                {
                                    EditDetails.Instance.Database.UnlockUsersFeatures(EditDetails.Instance.SourceDbFeatureClasses[layer]);
                                }
                            }

                            // Clearing the display cache and redrawing with clearCache true makes
                            // the source layers show the rows now stored in the database.
                            layer.ClearDisplayCache();
                        }

                        await (MapView.Active?.RedrawAsync(true) ?? Task.CompletedTask);
                    });

                    // After a save, the project still holds the edits made on the temporary
                    // layers, because both save methods write through the database connection and
                    // never save the project. This discard drops them.
                    try
                    {
                        if (Project.Current.HasEdits)
                        {
                            await Project.Current.DiscardEditsAsync();
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // Reset of the session state happens before the UI changes, so state-driven UI
                    // sees an ended session.
                    await EditDetails.Instance.Initialize();

                    await System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var editPane = FrameworkApplication.DockPaneManager.Find(@"esri_editing_EditFeaturesDockPane");
                        if (editPane != null)
                        {
                            editPane.IsVisible = false;
                        }

                        var createPane = FrameworkApplication.DockPaneManager.Find(@"esri_editing_CreateFeaturesDockPane");
                        if (createPane != null)
                        {
                            createPane.IsVisible = false;
                        }

                        // Unregisters and disposes only if a filter was set, then clears the field
                        // for the next session.
                        if (_customizationFilter != null)
                        {
                            FrameworkApplication.UnregisterCustomizationFilter(_customizationFilter);
                            _customizationFilter.Dispose();
                            _customizationFilter = null;
                        }

                        FrameworkApplication.State.Deactivate(@"seldanix_GISquirrel_Condition_State_IsEditing");
                    }));

                    await (MapView.Active?.RedrawAsync(true) ?? Task.CompletedTask);
                }
                else
                {
                    // Failure branch: the session stays open. Only the edit layers' caches are
                    // cleared, and the map is redrawn without clearing its cache so the failing
                    // feature selected by the save method is visible.
                    await QueuedTask.Run(async () =>
                    {
                        foreach (var layer in EditDetails.Instance.EditLayers)
                        {
                            layer.ClearDisplayCache();
                        }

                        await (MapView.Active?.RedrawAsync(false) ?? Task.CompletedTask);
                    });

                    // The save methods return "LayerName\tmessage" when the failure happened
                    // inside a layer. For example, "Roads_editing\tinsert failed" gives layer
                    // "Roads_editing" and message "insert failed". With no tab, or more than one,
                    // the layer name stays empty and only the text after the last tab is kept.
                    var parts = errorMessage.Split('\t');
                    var errorLayerName = parts.Length == 2 ? parts[0] : string.Empty;
                    errorMessage = parts.Last();

                    // If MakeValidMessage rewrites the database text, that rewrite is shown as it
                    // is. If it returns the text unchanged, the generic save-error format wraps
                    // it.
                    var validMessage = EditDetails.Instance.Database.MakeValidMessage(errorMessage);
                    if (validMessage != errorMessage)
                    {
                        errorMessage = validMessage;
                    }
                    else
                    {
                        errorMessage = string.Format(Db.Properties.Resources.ErrorMessageSaveEdits, errorMessage);
                    }

                    // The pointer to a failing feature is prefixed only when that edit layer has a
                    // selection. The save methods set that selection to the feature that failed.
                    if (EditDetails.Instance.EditLayers.FirstOrDefault(fl => fl.Name.Equals(errorLayerName))?.SelectionCount > 0)
                    {
                        errorMessage = errorMessage.Insert(0, string.Format(Db.Properties.Resources.ErrorMessageSaveEditsErrorFeature, errorLayerName));
                    }

                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        // Interactive calls show one message box naming the layer if known. Other
                        // calls add the text to the returned list.
                        if (showMessages)
                        {
                            var layerPhrase = string.IsNullOrEmpty(errorLayerName) ? string.Empty : string.Format(Db.Properties.Resources.ErrorMessageStopEditingSaveFailedLayerPhrase, errorLayerName);
                            MapHelpers.ShowMessageBox(string.Format(Db.Properties.Resources.ErrorMessageStopEditingSaveFailed, layerPhrase, errorMessage), Db.Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        else
                        {
                            errorMessages.Add(errorMessage);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the prompt, the save or the cleanup are all reported here,
                // following the same interactive-or-list rule.
                if (showMessages)
                {
                    MapHelpers.ShowErrorMessage(ex);
                }
                else
                {
                    errorMessages.Add(ex.Message);
                }
            }

            return errorMessages;
        }

        #endregion Internal Methods

        #region Private Methods

        /// <summary>
        /// Returns true when the project has no edits, or when the user chose to save or discard
        /// and that succeeded. Cancel, or a failed save or discard, returns false, and the failures
        /// also show a message. Any other dialog result falls through to true.
        /// </summary>
        private static async Task<bool> CheckPendingEdits()
        {
            // Check if there are any pending edits
            if (Project.Current.HasEdits)
            {
                var result = MapHelpers.ShowMessageBox(Db.Properties.Resources.PromptSavePendingEdits, null, MessageBoxButton.YesNoCancel, MessageBoxImage.Warning, MessageBoxResult.Yes);

                switch (result)
                {
                    case MessageBoxResult.Yes:
                        if (!await Project.Current.SaveEditsAsync())
                        {
                            MapHelpers.ShowMessageBox(Db.Properties.Resources.MessageFailedSavingEdits, null, MessageBoxButton.OK, MessageBoxImage.Error);
                            return false;
                        }
                        break;
                    case MessageBoxResult.No:
                        if (!await Project.Current.DiscardEditsAsync())
                        {
                            MapHelpers.ShowMessageBox(Db.Properties.Resources.MessageFailedDiscardingEdits, null, MessageBoxButton.OK, MessageBoxImage.Error);
                            return false;
                        }
                        break;
                    case MessageBoxResult.Cancel:
                        return false;
                    default:
                        break;
                }
            }

            return true;
        }

        /// <summary>
        /// Locks all existing features or the selected ones if lockSelectedRecords is True.
        /// </summary>
        /// <param name="lockSelectedRecords"></param>
        /// <returns>True if any source layer remains after locking, false otherwise.</returns>
        private static async Task<bool> LockEditFeatures(bool lockSelectedRecords)
        {
            // With no source layers or no database, nothing is locked. The result still comes from
            // SourceLayers at the end.
            if (EditDetails.Instance.SourceLayers?.Count > 0 && EditDetails.Instance.Database != null)
            {
                await QueuedTask.Run(async () =>
                {
                    // Failed layers are removed only after the loop, so the indexed walk over
                    // SourceLayers is not disturbed by RemoveEditLayer.
                    var failedLayers = new List<FeatureLayer>();

                    for (var i = 0; i < EditDetails.Instance.SourceLayers.Count; i++)
                    {
                        var fLayer = EditDetails.Instance.SourceLayers[i];

                        // A layer without table info keeps its place but gets no lock and no
                        // entries in the per-layer flag dictionaries.
                        var tableInfo = await Db.GISquirrelHelpers.GetTableInfo(fLayer, EditDetails.Instance.Database);

                        if (tableInfo != null)
                        {
                            EditDetails.Instance.SourceDbFeatureClasses[fLayer] = tableInfo;

                            var featureClass = fLayer.GetFeatureClass();
                            if (featureClass != null)
                            {
                                var fClassDefinition = featureClass.GetDefinition();

                                if (fClassDefinition != null)
                                {
                                    var fields = fClassDefinition.GetFields();

                                    // A layer counts as lockable only when its feature class has
                                    // the locked-by column. Layers without it are edited with no
                                    // row locks.
                                    var lockedByIdx = fClassDefinition.FindField(Db.Properties.Resources.LockedByColumn);

                                    EditDetails.Instance.EditLayerLockable[fLayer] = lockedByIdx != -1;

                                    // The save methods read these flags to decide which columns to
                                    // fill. Each flag needs the field to exist, be editable and
                                    // have exactly that type, so a last-edited date stored as text
                                    // gives false.
                                    EditDetails.Instance.EditLayerHasLastEditedByField[fLayer] = CheckField(fields, Db.Properties.Resources.LastEditedByColumn, FieldType.String);
                                    EditDetails.Instance.EditLayerHasLastEditedDateField[fLayer] = CheckField(fields, Db.Properties.Resources.LastEditedDateColumn, FieldType.Date);

                                    EditDetails.Instance.EditLayerHasShapeAreaField[fLayer] = CheckField(fields, Db.Properties.Resources.ShapeAreaColumn, FieldType.Double);
                                    EditDetails.Instance.EditLayerHasShapeLengthField[fLayer] = CheckField(fields, Db.Properties.Resources.ShapeLengthColumn, FieldType.Double);

                                    if (lockedByIdx > -1)
                                    {
                                        if (lockSelectedRecords)
                                        {
                                            // Locks only the selected OIDs.
                                            // AllSelectedFeaturesLocked then compares the count it
                                            // gets back with the layer's selection count.
                                            var numLocked = EditDetails.Instance.Database.LockSelectedFeatures(tableInfo, fLayer.GetSelection().GetObjectIDs());
                                            if (!await AllSelectedFeaturesLocked(fLayer, tableInfo, EditDetails.Instance.Database.UserName, numLocked))
                                            {
                                                failedLayers.Add(fLayer);
                                            }
                                        }
                                        else
                                        {
                                            // Locks every row of the table. If fewer rows than the
                                            // class holds were locked and the user declines, the
                                            // matching selected features are unselected and the
                                            // layer is dropped.
                                            var numLocked = EditDetails.Instance.Database.LockAllFeatures(tableInfo);
                                            if (!await AllFeaturesLocked(fLayer, tableInfo, numLocked))
                                            {
                                                await UnselectSelectedLockedFeatures(EditDetails.Instance.SourceLayers[i], EditDetails.Instance.Database?.UserName);
                                                failedLayers.Add(fLayer);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    foreach (var failedLayer in failedLayers)
                    {
                        EditDetails.Instance.RemoveEditLayer(failedLayer);
                    }
                });
            }

            // True while any source layer is left. For example, two layers where the user declined
            // one still return true.
            return EditDetails.Instance.SourceLayers.Any();
        }

        /// <summary>
        /// Makes sure all features in selection are unlocked by the current user
        /// </summary>
        /// <param name="fLayer"></param>
        /// <param name="userName"></param>
        /// <returns></returns>
        private static async Task<bool> AllSelectedFeaturesLocked(FeatureLayer fLayer, GISquirrelTableInfo tableInfo, string userName, int numLocked)
        {
            // Returns true when nothing is selected, when the lock count reaches the selection
            // count, or when the user accepts the partial result. It returns false for a null
            // layer or when the user declines. For example, 10 selected with 0 locked asks once.
            // 10 selected with 7 locked lists the users holding the rest.
            if (fLayer != null)
            {
                if (fLayer.SelectionCount == 0)
                {
                    return true;
                }
                else if (numLocked == 0)
                {
                    // The progress dialog is hidden before each prompt in this method.
                    MapHelpers.HideProgressDialog();
                    if (MapHelpers.ShowMessageBox(string.Format(Db.Properties.Resources.PromptAllEditFeaturesLocked, fLayer.Name), null, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        // On Yes, the selected features matching the locked-by clause leave the
                        // selection, and the layer stays in the session even though nothing was
                        // locked.
                        await UnselectSelectedLockedFeatures(fLayer, EditDetails.Instance.Database.UserName);
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else if (numLocked < fLayer.SelectionCount)
                {
                    if (fLayer.SelectionCount > 0)
                    {
                        var lockedByList = new HashSet<string>();

                        var removeOids = new List<long>();

                        await QueuedTask.Run(async () =>
                        {
                            // Runs over the selected features matching the clause built from the
                            // locked-by column and the user name. It collects the distinct
                            // non-empty locked-by values for the prompt.
                            var whereClause = await MapHelpers.BuildWhereClause(fLayer, Db.Properties.Resources.LockedByColumn, new string[] { userName }, false, true);

                            var selection = fLayer.GetSelection();
                            using var cursor = selection.Search(new QueryFilter() { WhereClause = whereClause }, true);

                            var lockedByIdx = cursor.FindField(Db.Properties.Resources.LockedByColumn);
                            if (lockedByIdx > -1)
                            {
                                while (cursor.MoveNext())
                                {
                                    var lockedBy = cursor.Current[lockedByIdx]?.ToString();

                                    if (!string.IsNullOrEmpty(lockedBy))
                                    {
                                        lockedByList.Add(lockedBy);
                                    }

                                    removeOids.Add(cursor.Current.GetObjectID());
                                }
                            }
                        });

                        // When no matching row carries a locked-by name, the method ends at true
                        // without prompting.
                        if (lockedByList.Count > 0)
                        {
                            MapHelpers.HideProgressDialog();
                            if (MapHelpers.ShowMessageBox(string.Format(Db.Properties.Resources.PromptSomeEditFeaturesLocked, string.Join(", ", lockedByList.ToArray())), null, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                            {
                                await UnselectSelectedLockedFeatures(fLayer, EditDetails.Instance.Database.UserName);
                                return true;
                            }
                            else
                            {
                                // On No, this user's locks on the table are released because the
                                // caller drops the layer.
                                EditDetails.Instance.Database.UnlockUsersFeatures(tableInfo);
                                return false;
                            }
                        }
                    }
                    else
                    {
                        return false;
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Makes sure there are unlocked features for the whole feature class
        /// </summary>
        /// <param name="fLayer"></param>
        /// <param name="tableInfo"></param>
        /// <param name="numLocked"></param>
        /// <returns></returns>
        private static async Task<bool> AllFeaturesLocked(FeatureLayer fLayer, GISquirrelTableInfo tableInfo, int numLocked)
        {
            // An empty feature class counts as fully locked. For example, 100 rows with 60 locked
            // passes 100, the layer name, 40 and 60 to the prompt, and No releases this user's
            // locks. With 0 locked, Yes keeps the layer while No shows a no-editable-features
            // message, and both skip the unlock.
            if (fLayer != null)
            {
                // GetCount must run on the MCT, hence the QueuedTask.
                var rowCount = await QueuedTask.Run(() => fLayer.GetFeatureClass().GetCount());
                if (rowCount == 0)
                {
                    return true;
                }
                if (numLocked < rowCount)
                {
                    MapHelpers.HideProgressDialog();

                    if (numLocked > 0)
                    {
                        if (MapHelpers.ShowMessageBox(string.Format(Db.Properties.Resources.PromptEditFeaturesLocked, rowCount, fLayer.Name, rowCount - numLocked, numLocked), null, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        {
                            return true;
                        }
                        else
                        {
                            EditDetails.Instance.Database?.UnlockUsersFeatures(tableInfo);
                            return false;
                        }
                    }
                    else
                    {
                        if (MapHelpers.ShowMessageBox(string.Format(Db.Properties.Resources.PromptAllEditFeaturesLocked, fLayer.Name), null, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        {
                            return true;
                        }
                        else
                        {
                            MapHelpers.ShowMessageBox(Db.Properties.Resources.MessageNoEditableFeatures, null, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return false;
                        }
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Does nothing for a null layer or an empty user name. Otherwise, on the MCT, it collects
        /// the OIDs of the selected features that match the clause built from the locked-by column
        /// and the user name, removes them from the selection and applies the result back to the
        /// layer.
        /// </summary>
        private static Task UnselectSelectedLockedFeatures(FeatureLayer fLayer, string? userName)
        {
            return QueuedTask.Run(async () =>
            {
                if (fLayer != null && !string.IsNullOrEmpty(userName))
                {
                    var removeOids = new List<long>();

                    var whereClause = await MapHelpers.BuildWhereClause(fLayer, Db.Properties.Resources.LockedByColumn, new string[] { userName }, false, true);
                    var selection = fLayer.GetSelection();
                    using (var cursor = selection.Search(new QueryFilter() { WhereClause = whereClause }, true))
                    {
                        while (cursor.MoveNext())
                        {
                            removeOids.Add(cursor.Current.GetObjectID());
                        }
                    }

                    selection.Remove(removeOids);
                    fLayer.SetSelection(selection);
                }
            });
        }

        /// <summary>
        /// Walks the source layers from index i - 1 down to 0, calling
        /// UnselectSelectedLockedFeatures for each without awaiting the returned tasks. For
        /// example, i = 3 visits indexes 2, 1 and 0.
        /// </summary>
        private static void UnlockEditingGroup(int i)
        {
            for (int j = i - 1; j >= 0; j--)
            {
                UnselectSelectedLockedFeatures(EditDetails.Instance.SourceLayers[j], EditDetails.Instance.Database?.UserName);
            }
        }

        /// <summary>
        /// Matches the name case-insensitively. A null or empty list, or no match, gives false.
        /// </summary>
        private static bool CheckField(IReadOnlyList<Field> fields, string name, FieldType type)
        {
            if (fields != null && fields.Count > 0)
            {
                // SingleOrDefault throws if two fields share the name when case is ignored.
                var field = fields.SingleOrDefault(fd => string.Equals(fd.Name, name, StringComparison.OrdinalIgnoreCase));
                if (field != null)
                {
                    return field.IsEditable && field.FieldType == type;
                }
            }

            return false;
        }

        /// <summary>
        /// A null definition, an empty name, or a Geometry or OID type returns a completed false
        /// without touching the MCT. Otherwise the lookup runs on the MCT, and a found field must
        /// be editable and of the given type.
        /// </summary>
        private static Task<bool> CheckField(FeatureClassDefinition fClassDef, string name, FieldType type)
        {
            if (fClassDef != null && !string.IsNullOrEmpty(name) && (type != FieldType.Geometry && type != FieldType.OID))
            {
                return QueuedTask.Run(() =>
                {
                    var i = fClassDef.FindField(name);
                    if (i > -1)
                    {
                        var field = fClassDef.GetFields()[i];

                        return field.IsEditable && field.FieldType == type;
                    }
                    return false;
                });
            }

            return Task.FromResult(false);
        }

        /// <summary>
        /// Builds one temporary file geodatabase and clones each source layer's schema into it. It
        /// copies features according to the flags and hides the copied originals, then adds the
        /// edit layers to the map. A failed clone resets EditDetails and returns false. Any
        /// exception is shown to the user and also yields false.
        /// </summary>
        private static Task<bool> CreateEditLayers(bool copyRecords, bool copySelectedRecords)
        {
            MapHelpers.ShowProgressDialog(Db.Properties.Resources.ProgressMessageCreatingEditWorkspace);

            return QueuedTask.Run(async () =>
            {
                try
                {
                    var sourceLayersEditLayerUris = new Dictionary<FeatureLayer, string>();

                    // The random file name only supplies a unique base. For example,
                    // "k2f4q1xz.m3p" becomes "k2f4q1xz.gdb" under the temp folder.
                    var file = new FileGeodatabaseConnectionPath(new Uri(Path.Combine(Path.GetTempPath(), Path.ChangeExtension(Path.GetRandomFileName(), "gdb"))));
                    using (var gdb = SchemaBuilder.CreateGeodatabase(file))
                    {
                        // Domains are restored once, from the first layer that has table info.
                        // Every later clone reuses the same descriptions.
                        Dictionary<string, DomainDescription>? domainDescriptions = null;

                        foreach (var fLayer in EditDetails.Instance.SourceLayers)
                        {
                            if (domainDescriptions == null && EditDetails.Instance.Database != null && EditDetails.Instance.SourceDbFeatureClasses.TryGetValue(fLayer, out var tableInfo))
                            {
                                domainDescriptions = await EditDetails.Instance.Database.RestoreDomains(tableInfo, gdb);
                            }

                            // The last-edited-by, last-edited-date and locked-by columns are left
                            // out of the clone.
                            var editFClassName = await GeodatabaseUtilityClass.CloneFeatureClass(fLayer, gdb, new HashSet<string> { Db.Properties.Resources.LastEditedByColumn, Db.Properties.Resources.LastEditedDateColumn, Db.Properties.Resources.LockedByColumn }, domainDescriptions);

                            // If all goes well the cloned feature class should return a unique name; if none is returned that's an indication something went wrong cloning the feature class schema.
                            if (!string.IsNullOrEmpty(editFClassName))
                            {
                                Dictionary<long, long>? createdFeaturesMap;
                                // Copies only the selected features. HideOriginalFeatures with
                                // true then builds its definition query from the selected OIDs and
                                // clears the selection.
                                if (copyRecords && copySelectedRecords)
                                {
                                    createdFeaturesMap = await GeodatabaseUtilityClass.ExportSelectedFeaturesToFgdb(fLayer, gdb, editFClassName, true, true);

                                    // Hide original features during edit session
                                    await HideOriginalFeatures(fLayer, true);
                                } 
                                else if (copyRecords)
                                {
                                    // Copies every feature. HideOriginalFeatures with false then
                                    // inserts a query that hides all source features.
                                    createdFeaturesMap = await GeodatabaseUtilityClass.ExportAllFeaturesToFgdb(fLayer, gdb, editFClassName, true, true);

                                    // Hide original features during edit session
                                    await HideOriginalFeatures(fLayer, false);
                                }
                                else
                                {
                                    // With no copying, an empty OID map is recorded and the whole
                                    // map selection is cleared.
                                    createdFeaturesMap = new Dictionary<long, long>();

                                    if (MapView.Active?.Map != null)
                                    {
                                        await QueuedTask.Run(() =>
                                        {
                                            MapView.Active.Map.ClearSelection();
                                        });
                                    }
                                }

                                // Each edit layer's location is the geodatabase path plus "/" plus
                                // the cloned class name. AddEditLayersToMap splits it at the last
                                // separator to find the geodatabase again.
                                sourceLayersEditLayerUris.Add(fLayer, file.Path.AbsolutePath + "/" + editFClassName);
                                // Records the OID map returned by the export under the source
                                // layer. An empty map means no original features.
                                EditDetails.Instance.AddFeatures(fLayer, createdFeaturesMap);
                            }
                            else
                            {
                                await EditDetails.Instance.Initialize();
                                return false;
                            }
                        }
                    }

                    // Layers are added only after the geodatabase handle has been disposed.
                    return await AddEditLayersToMap(sourceLayersEditLayerUris);
                }
                catch (Exception e)
                {
                    // Any exception is shown here and the method then returns false.
                    MapHelpers.ShowErrorMessage(e);
                }

                return false;
            });
        }

        /// <summary>
        /// Needs at least one entry and an active map, otherwise it returns false. Each edit layer
        /// gets the source name plus a suffix and the source renderer, and its row creation is
        /// subscribed to OnRowCreated. If any layer fails, the group layer is removed, the
        /// temporary geodatabase is deleted, EditDetails is reset and the method returns false.
        /// </summary>
        private static async Task<bool> AddEditLayersToMap(Dictionary<FeatureLayer, string>? sourceLayersEditLayerUris)
        {
            if (sourceLayersEditLayerUris?.Any() == true && MapView.Active?.Map != null)
            {
                MapHelpers.ShowProgressDialog(Db.Properties.Resources.ProgressMessageCreatingEditLayers);

                var initializeDatachanges = false;

                var result = await QueuedTask.Run(() =>
                {
                    // An empty resource suffix falls back to "_editing".
                    var suffix = Db.Properties.Resources.EditLayerSuffix;
                    if (string.IsNullOrEmpty(suffix))
                    {
                        suffix = "_editing";
                    }

                    // The group layer name comes from the suffix. For example, "_editing" becomes
                    // "editing" and then "Editing". A name of one character is not capitalised.
                    var groupLayerName = suffix.TrimStart('_');
                    if (groupLayerName.Length > 1)
                    {
                        groupLayerName = char.ToUpper(groupLayerName[0]) + groupLayerName[1..];
                    }

                    // The group layer is created at index 0, so it sits at the top of the map
                    // contents.
                    EditDetails.Instance.EditingGroupLayer = LayerFactory.Instance.CreateGroupLayer(MapView.Active.Map, 0, groupLayerName);

                    foreach (var kv in sourceLayersEditLayerUris)
                    {
                        try
                        {
                            // The stored path uses forward slashes. They are turned into
                            // backslashes for the Windows file path the layer factory receives.
                            var fLayerParams = new FeatureLayerCreationParams(new Uri(kv.Value.Replace('/', '\\')))
                            {
                                MapMemberPosition = MapMemberPosition.AddToTop,
                                Name = kv.Key.Name + suffix,
                            };

                            var fLayer = LayerFactory.Instance.CreateLayer<FeatureLayer>(fLayerParams, EditDetails.Instance.EditingGroupLayer);
                            // Copying the source renderer makes the edit layer draw like its
                            // source.
                            fLayer.SetRenderer(kv.Key.GetRenderer());

                            fLayer.SetVisibility(true);
                            // Select with no filter selects every feature in the new edit layer.
                            fLayer.Select();

                            EditDetails.Instance.AddEditLayer(kv.Key, fLayer);

                            // The token is queued so that StopEditing can unsubscribe it.
                            _rowCreatedEventTokens.Enqueue(ArcGIS.Desktop.Editing.Events.RowCreatedEvent.Subscribe(OnRowCreated, fLayer.GetFeatureClass(), false));
                        }
                        catch (Exception)
                        {
                            if (EditDetails.Instance.EditingGroupLayer != null)
                            {
                                MapView.Active.Map.RemoveLayer(EditDetails.Instance.EditingGroupLayer);
                            }

                            initializeDatachanges = true;
                            // Cuts the layer path at its last slash or backslash. For example,
                            // ".../k2f4q1xz.gdb/Roads" becomes ".../k2f4q1xz.gdb". That whole
                            // geodatabase is deleted, including classes behind layers already
                            // added.
                            SchemaBuilder.DeleteGeodatabase(new FileGeodatabaseConnectionPath(new Uri(kv.Value[..kv.Value.LastIndexOfAny(new char[] { '/', '\\' })])));
                            return false;
                        }
                    }

                    EditDetails.Instance.EditingGroupLayer.SetExpanded(true);

                    // Picks the first edit layer that has a non-empty OriginalSourceFeatures entry
                    // and makes it the active contents selection.
                    var featLayer = EditDetails.Instance.EditingGroupLayer.Layers.FirstOrDefault(fle => (EditDetails.Instance.OriginalSourceFeatures.TryGetValue((FeatureLayer)fle, out var feats) && feats?.Any() == true));
                    if (featLayer != null)
                    {
                        MapView.Active.SelectLayers(new Layer[] { featLayer });
                    }

                    return true;
                });

                // The reset waits until the MCT work has finished, because the flag is set inside
                // it.
                if (initializeDatachanges)
                {
                    await EditDetails.Instance.Initialize();
                }

                MapHelpers.HideProgressDialog();

                return result;
            }

            return false;
        }

        /// <summary>
        /// Handles a new row in an edit layer. It densifies curved shapes on the MCT, stamps the
        /// local time into an editable last-edited-date field, and stamps the database user into an
        /// editable last-edited-by field. Both stamps go through the event's edit operation.
        /// Exceptions are ignored.
        /// </summary>
        private static void OnRowCreated(ArcGIS.Desktop.Editing.Events.RowChangedEventArgs e)
        {
            if (!e.Guid.Equals(_lastEdit))
            {
                try
                {
                    _lastEdit = e.Guid;

                    var idx = -1;
                    IReadOnlyList<Field>? fields = null;

                    // This QueuedTask.Run call is not awaited. The work inside it also fills the
                    // fields list used by the checks below.
                    QueuedTask.Run(() =>
                    {
                        fields = e.Row.GetFields();
                        if (e.Row is Feature feature)
                        {
                            var geom = feature.GetShape();
                            var densified = geom != null ? MapHelpers.DensifyCurves(geom) : null;

                            if (densified != null)
                            {
                                feature.SetShape(densified);
                            }
                        }
                    });

                    // idx is assigned inside the condition, so the same index found here is then
                    // passed to Modify.
                    if ((idx = e.Row.FindField(Db.Properties.Resources.LastEditedDateColumn)) != -1 && fields[idx].IsEditable)
                    {
                        // DateTime.Now is local time, not UTC.
                        e.Operation.Modify(e.Row, idx, System.DateTime.Now);
                    }

                    if ((idx = e.Row.FindField(Db.Properties.Resources.LastEditedByColumn)) != -1 && fields[idx].IsEditable)
                    {
                        var userName = EditDetails.Instance.Database?.UserName;
                        // An empty or missing user name leaves the last-edited-by column unset.
                        if (!string.IsNullOrEmpty(userName))
                        {
                            e.Operation.Modify(e.Row, idx, userName);
                        }
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    // Cleared on every path, so the next row-created event is handled again.
                    _lastEdit = null;
                }
            }
        }

        /// <summary>
        /// Hides all features of this layer by creating an exclusionary definition query for the current FeatureClass. If hideSelected = true, then the currently selected features are excluded from the definition query, leaving them unhidden.
        /// </summary>
        /// <param name="fLayer"></param>
        /// <param name="hideSelected"></param>
        /// <returns></returns>
        private static async Task<bool> HideOriginalFeatures(this FeatureLayer fLayer, bool hideSelected)
        {
            // Returns false for a null layer, for a selection-based hide with nothing selected, or
            // when an exception occurs. The inserted query is made the active one.
            if (fLayer != null)
            {
                try
                {
                    // The selection path runs on the MCT. It reads the OID field and the selected
                    // OIDs, builds a where clause from them, clears the selection and inserts the
                    // named query.
                    if (hideSelected && fLayer.SelectionCount > 0)
                    {
                        return await QueuedTask.Run(async () =>
                        {
                            using var selection = fLayer.GetSelection();
                            string? objectIdField = null;
                            IReadOnlyList<long>? oids = null;

                            objectIdField = fLayer.GetFeatureClass().GetDefinition().GetObjectIDField();
                            oids = selection.GetObjectIDs();

                            if (!string.IsNullOrEmpty(objectIdField) && oids != null && oids.Any())
                            {
                                var whereClause = await MapHelpers.BuildWhereClause(fLayer, objectIdField, oids.Select(o => o.ToString()).ToArray(), false, true);
                                if (!string.IsNullOrEmpty(whereClause))
                                {
                                    fLayer.ClearSelection();
                                    fLayer.InsertDefinitionQuery(new DefinitionQuery(_hideOriginalFeatureDefinitionQueryName, whereClause), true);
                                    return true;
                                }
                            }

                            return false;
                        });
                    }
                    else if (!hideSelected)
                    {
                        // "1 > 2" is never true, so the source layer draws no features at all.
                        fLayer.InsertDefinitionQuery(new DefinitionQuery(_hideOriginalFeatureDefinitionQueryName, "1 > 2"), true);
                        return true;
                    }
                }
                catch (Exception)
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Hides all features of this layer by creating an exclusionary definition query for the current FeatureClass based on a key field and keyvalues to exclude from the record set
        /// </summary>
        /// <param name="fLayer"></param>
        /// <param name="keyField"></param>
        /// <param name="keyValues"></param>
        /// <returns></returns>
        private static async Task<bool> HideOriginalFeatures(this FeatureLayer fLayer, string keyField, string[] keyValues)
        {
            // Needs a layer, a key field and at least one key value. Otherwise it returns false.
            if (fLayer != null && !string.IsNullOrEmpty(keyField) && keyValues?.Any() == true)
            {
                try
                {
                    var isNullClause = await MapHelpers.BuildWhereClause(fLayer, keyField, new string[] { }, false, false);
                    var notInClause = await MapHelpers.BuildWhereClause(fLayer, keyField, keyValues, false, true);

                    // The two clauses are joined as "<first> OR <second>" with no outer
                    // parentheses.
                    var whereClause = string.Format("{0} OR {1}", isNullClause, notInClause);
                    if (!string.IsNullOrEmpty(whereClause))
                    {
                        await QueuedTask.Run(() =>
                        {
                            fLayer.ClearSelection();
                            fLayer.InsertDefinitionQuery(new DefinitionQuery(_hideOriginalFeatureDefinitionQueryName, whereClause), true);
                        });

                        return true;
                    }
                }
                catch (Exception)
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Unhides previously hidden features of this featurelayer by removing the exclusionary definition query added earlier hiding original features from showing.
        /// </summary>
        /// <param name="fLayer"></param>
        /// <returns></returns>
        private static bool UnhideOriginalFeatures(this FeatureLayer fLayer)
        {
            // Returns false only for a null layer or if starting the MCT task throws. A layer
            // without the named query is left unchanged.
            if (fLayer != null)
            {
                try
                {
                    QueuedTask.Run(() =>
                    {
                        if (fLayer.DefinitionQueries?.Any(dq => dq.Name == _hideOriginalFeatureDefinitionQueryName) == true)
                        {
                            fLayer.RemoveDefinitionQueries(new string[] { _hideOriginalFeatureDefinitionQueryName });
                        }
                    });

                    return true;
                }
                catch (Exception)
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Sends each edit layer's changes to the database through three temporary tables: inserts,
        /// updates and deletes. BulkUpdate then applies them, all in one ReadCommitted transaction.
        /// It commits only after every layer succeeds and then rebuilds spatial indexes over the
        /// changed extents. It returns an empty string on success, or the failure text, tagged
        /// "layer\t" when a layer is known.
        /// </summary>
        private static async Task<string> SaveFeaturesBulk(bool showMsg)
        {
            var result = string.Empty;

            try
            {
                // Keys compare case-insensitively by table. Two edit layers on the same table make
                // Add throw, and that aborts the save through the catch below.
                var updateExtents = new Dictionary<GISquirrelTableInfo, ArcGIS.Core.Geometry.Envelope?>(new TableInfoTableEqualityComparer(StringComparison.OrdinalIgnoreCase));

                EditDetails.Instance.Database.OpenConnection();
                EditDetails.Instance.Database.BeginTransaction(IsolationLevel.ReadCommitted, false);

                // The progress value is raised when each layer starts. With 3 layers it shows 1 of
                // 3 while the first layer is processed.
                var progressor = new ProgressorSource
                {
                    Max = (uint)EditDetails.Instance.EditLayers.Count,
                    Value = 0,
                };

                await QueuedTask.Run(async () =>
                {
                    foreach (var fLayerEdit in EditDetails.Instance.EditLayers)
                    {
                        var fLayerSource = EditDetails.Instance.SourceLayer(fLayerEdit);
                        ArcGIS.Core.Geometry.Envelope? bbox = null;
                        long? currentOid = null;

                        try
                        {
                            progressor.Message = string.Format(Db.Properties.Resources.ProgressMessageSaveEdits, fLayerEdit.Name);
                            progressor.Status = fLayerEdit.Name;
                            progressor.Value++;

                            if (fLayerSource != null && EditDetails.Instance.SourceDbFeatureClasses.TryGetValue(fLayerSource, out var tableInfo) && EditDetails.Instance.Database.CreateBulkUpdateTables(tableInfo, out var insertTmpTable, out var updateTmpTable, out var deleteTmpTable))
                            {
                                var fClassEdit = fLayerEdit.GetFeatureClass();

                                // The template is the edit class's first feature. If the class is
                                // empty but the layer had original features, for example all of
                                // them deleted, a new row is created to serve as template. Without
                                // a template the layer is skipped entirely: nothing is written,
                                // unlocked or recorded.
                                Feature? templateFeature = null;
                                using (var cursor = fClassEdit.Search(null, true))
                                {
                                    if (cursor.MoveNext() && cursor.Current is Feature firstFeature)
                                    {
                                        templateFeature = firstFeature;
                                    }
                                    else if (EditDetails.Instance.OriginalEditFeatures.ContainsKey(fLayerEdit.URI))
                                    {
                                        templateFeature = fClassEdit.CreateRow(fClassEdit.CreateRowBuffer());
                                    }
                                }

                                if (templateFeature != null)
                                {
                                    var lengthField = EditDetails.Instance.EditLayerHasShapeLengthField[fLayerSource] ? Db.Properties.Resources.ShapeLengthColumn : null;
                                    var areaField = EditDetails.Instance.EditLayerHasShapeAreaField[fLayerSource] ? Db.Properties.Resources.ShapeAreaColumn : null;
                                    var hasLastEditedByColumn = EditDetails.Instance.EditLayerHasLastEditedByField[fLayerSource];
                                    var hasLastEditedDateColumn = EditDetails.Instance.EditLayerHasLastEditedDateField[fLayerSource];
                                    var hasLockedByColumn = EditDetails.Instance.EditLayerLockable[fLayerSource];
                                    GISquirrelTableInfo? baseTableInfo = null;

                                    // Created features are written only when the layer has at
                                    // least one created OID. Only then is baseTableInfo obtained
                                    // from NextOid.
                                    if (EditDetails.Instance.CreatedFeatures.TryGetValue(fLayerEdit.URI, out var oidsCreated) && oidsCreated?.Any() == true)
                                    {
                                        // nextPk++ passes the current value and then increments
                                        // it. If NextOid yields 501, three created features get
                                        // 501, 502 and 503. A null start stays null, because
                                        // null++ is null, and nextPk.HasValue is then false on
                                        // every call.
                                        var (nextPk, nextBaseTableInfo) = await EditDetails.Instance.Database.NextOid(tableInfo);
                                        baseTableInfo = nextBaseTableInfo;

                                        using (var cursorEdit = fClassEdit.Search(new QueryFilter() { ObjectIDs = oidsCreated.ToList() }, true))
                                        {
                                            while (cursorEdit.MoveNext())
                                            {
                                                using (var fEdit = (Feature)cursorEdit.Current)
                                                {
                                                    currentOid = fEdit.GetObjectID();

                                                    if (await EditDetails.Instance.Database.InsertFeature(tableInfo, insertTmpTable, fEdit, nextPk.HasValue, nextPk++, lengthField, areaField, hasLastEditedByColumn, hasLastEditedDateColumn, false))
                                                    {
                                                        var extent = fEdit.GetShape()?.Extent;
                                                        if (extent != null)
                                                        {
                                                            // bbox becomes the union of the extents of all
                                                            // features written for this layer. A feature without
                                                            // a shape fails the same way as a failed insert.
                                                            bbox = bbox == null ? extent : bbox.Union(extent);
                                                            continue;
                                                        }
                                                    }

                                                    // currentOid still holds the failing feature here,
                                                    // so the catch below can select it.
                                                    throw new Exception(string.Format(Db.Properties.Resources.ExceptionInsertEditFeatureCreated, currentOid, fLayerEdit.Name, insertTmpTable, false));
                                                }
                                            }
                                        }

                                        // Cleared so that a later failure in this layer does not
                                        // select a stale feature.
                                        currentOid = null;
                                    }

                                    if (EditDetails.Instance.OriginalEditFeatures.TryGetValue(fLayerEdit.URI, out var origEditFeatures))
                                    {
                                        if (EditDetails.Instance.ModifiedFeatures.TryGetValue(fLayerEdit.URI, out var oidsModified) && oidsModified != null && oidsModified.Any())
                                        {
                                            using (var cursorEdit = fClassEdit.Search(new QueryFilter() { ObjectIDs = oidsModified.ToList() }, true))
                                            {
                                                while (cursorEdit.MoveNext())
                                                {
                                                    using (var fEdit = (Feature)cursorEdit.Current)
                                                    {
                                                        currentOid = fEdit.GetObjectID();

                                                        // A modified edit OID with no entry in
                                                        // OriginalEditFeatures counts as a failure and
                                                        // throws.
                                                        var inserted = origEditFeatures.TryGetValue(fEdit.GetObjectID(), out var originalOid);
                                                        if (inserted)
                                                        {
                                                            inserted = await EditDetails.Instance.Database.InsertFeature(tableInfo, updateTmpTable, fEdit, true, originalOid, lengthField, areaField, hasLastEditedByColumn, hasLastEditedDateColumn, false);
                                                        }

                                                        if (inserted)
                                                        {
                                                            var extent = fEdit.GetShape()?.Extent;
                                                            if (extent != null)
                                                            {
                                                                bbox = bbox == null ? extent : bbox.Union(extent);
                                                                continue;
                                                            }
                                                        }

                                                        throw new Exception(string.Format(Db.Properties.Resources.ExceptionInsertEditFeatureUpdated, currentOid, fLayerEdit.Name, updateTmpTable));
                                                    }
                                                }
                                            }

                                            currentOid = null;
                                        }

                                        if (EditDetails.Instance.DeletedFeatures.TryGetValue(fLayerEdit.URI, out var oidsDeleted) && oidsDeleted?.Any() == true)
                                        {
                                            foreach (var oid in oidsDeleted)
                                            {
                                                // Each deleted edit OID must map to an original OID.
                                                // The template feature supplies the row written to
                                                // the delete table, with that original OID as its
                                                // key.
                                                if (!origEditFeatures.TryGetValue(oid, out var originalOid) || !await EditDetails.Instance.Database.InsertFeature(tableInfo, deleteTmpTable, templateFeature, true, originalOid, lengthField, areaField, hasLastEditedByColumn, hasLastEditedDateColumn, false))
                                                {
                                                    throw new Exception(string.Format(Db.Properties.Resources.ExceptionInsertEditFeatureDeleted, oid, fLayerSource.Name, deleteTmpTable));
                                                }
                                            }
                                        }
                                    }

                                    // Applies the three temporary tables to the source table.
                                    // baseTableInfo stays null when no features were created.
                                    if (!await EditDetails.Instance.Database.BulkUpdate(tableInfo, baseTableInfo, insertTmpTable, updateTmpTable, deleteTmpTable, templateFeature, lengthField, areaField, hasLockedByColumn, hasLastEditedByColumn, hasLastEditedDateColumn))
                                    {
                                        throw new Exception(string.Format(Db.Properties.Resources.ExceptionBulkUpdate, fLayerEdit.Name));
                                    }

                                    // This user's locks on the table are released inside the open
                                    // transaction, before the commit.
                                    if (hasLockedByColumn)
                                    {
                                        EditDetails.Instance.Database.UnlockUsersFeatures(tableInfo);
                                    }

                                    // bbox is null when only deletions, or no changes, were
                                    // written for the layer.
                                    updateExtents.Add(tableInfo, bbox);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Selecting the failing feature in its edit layer lets StopEditing
                            // point the user at it.
                            if (fLayerEdit != null && currentOid.HasValue)
                            {
                                fLayerEdit.Select(new QueryFilter() { ObjectIDs = new List<long> { currentOid.Value } });
                            }

                            // The tab separator is what StopEditing splits on to recover the layer
                            // name.
                            result = (fLayerEdit != null ? fLayerEdit.Name + "\t" : string.Empty) + ex.Message;
                            // Rethrowing stops the remaining layers and reaches the outer catch,
                            // which rolls back.
                            throw;
                        }
                    }
                }, progressor.Progressor);

                // Commits once, after all layers. Spatial indexes are rebuilt after the commit,
                // per table, over the recorded extent.
                EditDetails.Instance.Database.CommitTransaction();

                foreach (var kv in updateExtents)
                {
                    await EditDetails.Instance.Database.RebuildSpatialIndexAfterEditing(kv.Key, kv.Value, showMsg);
                }
            }
            catch (Exception ex)
            {
                // Keeps the layer-tagged text from the inner catch. Otherwise it uses the raw
                // message, for example from OpenConnection or the commit.
                if (string.IsNullOrEmpty(result))
                {
                    result = ex.Message;
                }

                EditDetails.Instance.Database.RollbackTransaction();
            }
            finally
            {
                // The connection is closed on success and on failure.
                EditDetails.Instance.Database?.CloseConnection();
            }

            return result;
        }

        /// <summary>
        /// Same flow as SaveFeaturesBulk, but each change goes straight to the source table.
        /// Creates use InsertFeature without a key, updates use UpdateFeature by original OID, and
        /// deletes use DeleteFeature by original OID. No temporary tables or NextOid are used. The
        /// template feature only decides whether the layer is processed.
        /// </summary>
        private static async Task<string> SaveFeatures(bool showMsg)
        {
            var result = string.Empty;

            try
            {
                var updateExtents = new Dictionary<GISquirrelTableInfo, ArcGIS.Core.Geometry.Envelope?>(new TableInfoTableEqualityComparer(StringComparison.OrdinalIgnoreCase));

                EditDetails.Instance.Database.OpenConnection();
                EditDetails.Instance.Database.BeginTransaction(IsolationLevel.ReadCommitted, false);

                var progressor = new ProgressorSource
                {
                    Max = (uint)EditDetails.Instance.EditLayers.Count,
                    Value = 0,
                };

                await QueuedTask.Run(async () =>
                {
                    foreach (var fLayerEdit in EditDetails.Instance.EditLayers)
                    {
                        var fLayerSource = EditDetails.Instance.SourceLayer(fLayerEdit);
                        ArcGIS.Core.Geometry.Envelope? bbox = null;
                        long? currentOid = null;

                        try
                        {
                            progressor.Message = string.Format(Db.Properties.Resources.ProgressMessageSaveEdits, fLayerEdit.Name);
                            progressor.Status = fLayerEdit.Name;
                            progressor.Value++;

                            if (fLayerSource != null && EditDetails.Instance.SourceDbFeatureClasses.TryGetValue(fLayerSource, out var tableInfo))
                            {
                                var fClassEdit = fLayerEdit.GetFeatureClass();

                                Feature? templateFeature = null;
                                using (var cursor = fClassEdit.Search(null, true))
                                {
                                    if (cursor.MoveNext() && cursor.Current is Feature firstFeature)
                                    {
                                        templateFeature = firstFeature;
                                    }
                                    else if (EditDetails.Instance.OriginalEditFeatures.ContainsKey(fLayerEdit.URI))
                                    {
                                        templateFeature = fClassEdit.CreateRow(fClassEdit.CreateRowBuffer());
                                    }
                                }

                                if (templateFeature != null)
                                {
                                    var lengthField = EditDetails.Instance.EditLayerHasShapeLengthField[fLayerSource] ? Db.Properties.Resources.ShapeLengthColumn : null;
                                    var areaField = EditDetails.Instance.EditLayerHasShapeAreaField[fLayerSource] ? Db.Properties.Resources.ShapeAreaColumn : null;
                                    var hasLastEditedByColumn = EditDetails.Instance.EditLayerHasLastEditedByField[fLayerSource];
                                    var hasLastEditedDateColumn = EditDetails.Instance.EditLayerHasLastEditedDateField[fLayerSource];
                                    var hasLockedByColumn = EditDetails.Instance.EditLayerLockable[fLayerSource];

                                    if (EditDetails.Instance.CreatedFeatures.TryGetValue(fLayerEdit.URI, out var oidsCreated) && oidsCreated != null && oidsCreated.Any())
                                    {
                                        using (var cursorEdit = fClassEdit.Search(new QueryFilter() { ObjectIDs = oidsCreated.ToList() }, true))
                                        {
                                            while (cursorEdit.MoveNext())
                                            {
                                                using (var fEdit = (Feature)cursorEdit.Current)
                                                {
                                                    currentOid = fEdit.GetObjectID();

                                                    // Unlike the bulk path, neither a temporary table
                                                    // nor a key value is passed.
                                                    if (await EditDetails.Instance.Database.InsertFeature(tableInfo, null, fEdit, false, null, lengthField, areaField, hasLastEditedByColumn, hasLastEditedDateColumn, false))
                                                    {
                                                        var extent = fEdit.GetShape()?.Extent;
                                                        if (extent != null)
                                                        {
                                                            bbox = bbox == null ? extent : bbox.Union(extent);
                                                            continue;
                                                        }
                                                    }

                                                    throw new Exception(string.Format(Db.Properties.Resources.ExceptionInsertEditFeature, currentOid, fLayerEdit.Name, EditDetails.Instance.Database.QualifyTableName(tableInfo.DataSourceSchema, tableInfo.DataSource, true)));
                                                }
                                            }
                                        }

                                        currentOid = null;
                                    }

                                    if (EditDetails.Instance.OriginalEditFeatures.TryGetValue(fLayerEdit.URI, out var origEditFeatures))
                                    {
                                        if (EditDetails.Instance.ModifiedFeatures.TryGetValue(fLayerEdit.URI, out var oidsModified) && oidsModified != null && oidsModified.Any())
                                        {
                                            using (var cursorEdit = fClassEdit.Search(new QueryFilter() { ObjectIDs = oidsModified.ToList() }, true))
                                            {
                                                while (cursorEdit.MoveNext())
                                                {
                                                    using (var fEdit = (Feature)cursorEdit.Current)
                                                    {
                                                        currentOid = fEdit.GetObjectID();

                                                        var updated = origEditFeatures.TryGetValue(fEdit.GetObjectID(), out var originalOid);
                                                        if (updated)
                                                        {
                                                            // The update targets the source row by the original
                                                            // OID mapped from the edit OID. A missing mapping or
                                                            // a false result throws.
                                                            updated = await EditDetails.Instance.Database.UpdateFeature(tableInfo, null, originalOid, fEdit, lengthField, areaField, hasLastEditedByColumn, hasLastEditedDateColumn);
                                                        }

                                                        if (updated)
                                                        {
                                                            var extent = fEdit.GetShape()?.Extent;
                                                            if (extent != null)
                                                            {
                                                                bbox = bbox == null ? extent : bbox.Union(extent);
                                                                continue;
                                                            }
                                                        }

                                                        throw new Exception(string.Format(Db.Properties.Resources.ExceptionUpdateEditFeature, EditDetails.Instance.Database.QualifyTableName(tableInfo.DataSourceSchema, tableInfo.DataSource, true), currentOid, fLayerEdit.Name));
                                                    }
                                                }
                                            }

                                            currentOid = null;
                                        }

                                        if (EditDetails.Instance.DeletedFeatures.TryGetValue(fLayerEdit.URI, out var oidsDeleted) && oidsDeleted != null && oidsDeleted.Any())
                                        {
                                            foreach (var oid in oidsDeleted)
                                            {
                                                // A deleted OID with no original mapping, or a
                                                // delete that returns false, throws and aborts the
                                                // whole save.
                                                if (!origEditFeatures.TryGetValue(oid, out var originalOid) || !EditDetails.Instance.Database.DeleteFeature(tableInfo, originalOid))
                                                {
                                                    throw new Exception(string.Format(Db.Properties.Resources.ExceptionDeleteEditFeature, originalOid, EditDetails.Instance.Database.QualifyTableName(tableInfo.DataSourceSchema, tableInfo.DataSource, true)));
                                                }
                                            }
                                        }
                                    }

                                    // Locks are released per table inside the transaction, as in
                                    // the bulk path.
                                    if (hasLockedByColumn)
                                    {
                                        EditDetails.Instance.Database.UnlockUsersFeatures(tableInfo);
                                    }

                                    updateExtents.Add(tableInfo, bbox);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            if (fLayerEdit != null && currentOid.HasValue)
                            {
                                fLayerEdit.Select(new QueryFilter() { ObjectIDs = new List<long> { currentOid.Value } });
                            }

                            result = (fLayerEdit != null ? fLayerEdit.Name + "\t" : string.Empty) + ex.Message;
                            throw;
                        }
                    }
                }, progressor.Progressor);

                // Commit happens only after every edit layer has been written, so any layer
                // failure rolls back all of them.
                EditDetails.Instance.Database.CommitTransaction();

                foreach (var kv in updateExtents)
                {
                    await EditDetails.Instance.Database.RebuildSpatialIndexAfterEditing(kv.Key, kv.Value, showMsg);
                }
            }
            catch (Exception ex)
            {
                if (string.IsNullOrEmpty(result))
                {
                    result = ex.Message;
                }

                EditDetails.Instance.Database.RollbackTransaction();
            }
            finally
            {
                EditDetails.Instance.Database?.CloseConnection();
            }

            return result;
        }

        #endregion Private Methods
    }
}
