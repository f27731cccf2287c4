using System.Reflection;
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.DDL;
using ArcGIS.Core.Data.PluginDatastore;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Mapping;
using Seldanix.GISquirrel.Pro.Db;
using Xunit;

namespace Seldanix.GISquirrel.Pro.Tests
{
    /// <summary>
    /// The Start editing / Stop editing job on a GISquirrel layer of the server of GISQUIRREL_TEST_PG. Tests that set the stand-in's MapView.Active share a collection.
    /// </summary>
    [Collection("MapView.Active")]
    public sealed class EditingJobTests : PgsqlTest
    {
        private readonly GISquirrelTableInfo _tableInfo;

        public EditingJobTests()
        {
            Sql($@"CREATE TABLE {_schema}.roads (id serial PRIMARY KEY, name text, locked_by varchar(128), geom geometry(LineString, 28992));
                INSERT INTO {_schema}.roads (name, geom) VALUES ('a', 'SRID=28992;LINESTRING(0 0, 10 5)'), ('b', 'SRID=28992;LINESTRING(20 20, 30 30)'), ('c', 'SRID=28992;LINESTRING(1 1, 2 2)');");
            _db.CheckMetadataTable(false);
            _tableInfo = new GISquirrelTableInfo
            {
                Name = $"{_schema}_roads", DataSourceSchema = _schema, DataSource = "roads", IdColumn = "id", GeometryColumn = "geom",
                GeometryType = GeometryType.Polyline, Srid = 28992, DataSourceType = DataSourceType.FeatureClass
            };
            _db.InsertFeatureClass(_tableInfo);
            PluginDatastore.Register("seldanix_GISquirrel_PluginDatasource", typeof(GISquirrelPluginDatasource));
        }

        /// <summary>
        /// Editor.StartEditing and StopEditing name WPF types (Application, DispatcherPriority, MessageBoxResult) and can't load here, nor can LockEditFeatures'
        /// AllFeaturesLocked: the session runs their steps below those (the locks as LockEditFeatures takes them), saving in bulk, row by row, and discarding.
        /// </summary>
        [Fact]
        public async Task EditSession_SavedInBulkRowByRowOrDiscarded_DatabaseHoldsEditsAndNoLocks()
        {
            Map map = new();
            // Tests that set the static MapView.Active share one xUnit collection, so they never
            // run in parallel and replace each other's map.
            MapView.Active = new MapView(map);
            FeatureLayer layer = (await Db.GISquirrelHelpers.AddLayerToActiveMap(_tableInfo, _connectionFile))!;
            // The Start editing window's lookup of editable layers gives its connection back: a second lookup opens no new one
            Npgsql.NpgsqlConnection.ClearAllPools();
            await GISquirrelHelpers.GetEditableGISquirrelLayers();
            List<int> backends = Rows("SELECT pid FROM pg_stat_activity WHERE backend_type = 'client backend'", r => r.GetInt32(0));
            Assert.Equal([layer], (await GISquirrelHelpers.GetEditableGISquirrelLayers()).Item1);
            Assert.Empty(Rows("SELECT pid FROM pg_stat_activity WHERE backend_type = 'client backend'", r => r.GetInt32(0)).Except(backends));
            EditDetails details = EditDetails.Instance;
            // Each row reads id:name:locked_by:geometry. In the bulk pass, row 1 is renamed and
            // moved, row 2 is deleted and row 4 is created. In the row-by-row pass, row 1 is
            // changed again, row 3 is deleted and row 5 is created. The discard pass changes
            // nothing and leaves every locked_by as '-'.
            string[] expected = ["1:a!:-:LINESTRING(0 0,5 5) 3:c:-:LINESTRING(1 1,2 2) 4:SaveFeaturesBulk:-:LINESTRING(7 7,8 8)",
                "1:a!!:-:LINESTRING(0 0,5 5) 4:SaveFeaturesBulk:-:LINESTRING(7 7,8 8) 5:SaveFeatures:-:LINESTRING(7 7,8 8)"];
            // The three passes run on the same table, so each one starts from the rows that the
            // pass before it saved.
            foreach (string? save in new[] { "SaveFeaturesBulk", "SaveFeatures", null })
            {
                await details.Initialize();
                // set a second time without a reset: the layer's table info is noted anew
                Assert.True(await details.SetSourceLayers([layer]));
                Assert.True(await details.SetSourceLayers([layer]));
                // LockEditFeatures locks the rows and notes the layer's columns; then its AllFeaturesLocked (MessageBoxResult) fails to load without WPF
                try
                {
                    await Step<bool>("LockEditFeatures", false);
                }
                catch (FileNotFoundException)
                {
                }
                // This counts the rows locked by the user. There are always 3: rows 1, 2 and 3 in
                // the first pass, then 1, 3, 4 and 1, 4, 5 in the later ones.
                Assert.Equal(3, Rows().Split($":{details.Database.UserName}:").Length - 1);
                // CreateEditLayers as it goes on Windows: AddEditLayersToMap's new Uri(path.Replace('/', '\\')) throws on Linux
                Geodatabase gdb = SchemaBuilder.CreateGeodatabase(new FileGeodatabaseConnectionPath(new Uri(Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.gdb"))));
                // locked_by is left out of the edit copy, so the lock column can't be edited
                // there.
                string name = (await GeodatabaseUtilityClass.CloneFeatureClass(layer, gdb, ["locked_by"], null))!;
                // a feature added again for the layer takes its new edit copy
                details.AddFeatures(layer, new() { [1] = 99 });
                details.AddFeatures(layer, await GeodatabaseUtilityClass.ExportAllFeaturesToFgdb(layer, gdb, name, true, true));
                // all records copied: all originals are hidden, the selected ones and the others
                layer.SetSelection((Selection)Activator.CreateInstance(typeof(Selection), BindingFlags.NonPublic | BindingFlags.Instance, null, [layer.GetFeatureClass(), new long[] { 1 }], null)!);
                Assert.True(await Step<bool>("HideOriginalFeatures", layer, false));
                // The clause 1 > 2 is false for every row, so the original layer shows nothing.
                Assert.Equal("1 > 2", layer.DefinitionQueries.Last().WhereClause);
                details.AddEditLayer(layer, LayerFactory.Instance.CreateLayer<FeatureLayer>(new FeatureLayerCreationParams(gdb.OpenDataset<FeatureClass>(name)), map));
                details.StartTracking();

                FeatureClass edit = details.EditLayer(layer).GetFeatureClass();
                using (RowCursor cursor = edit.Search())
                {
                    // The first row of the copy is changed and the second is deleted. In later
                    // passes that second row is the next surviving id, not id 2.
                    Assert.True(cursor.MoveNext());
                    Feature first = (Feature)cursor.Current;
                    first["name"] += "!";
                    first.SetShape(Line(0, 0, 5, 5));
                    first.Store();
                    Assert.True(cursor.MoveNext());
                    cursor.Current.Delete();
                }
                RowBuffer buffer = edit.CreateRowBuffer();
                // The new row is named after the save step, so the expected rows show which pass
                // created it; in the discard pass the name is null.
                buffer["name"] = save;
                buffer[edit.GetDefinition().GetShapeField()] = Line(7, 7, 8, 8);
                edit.CreateRow(buffer);
                Assert.True(details.HasChanges);

                if (save != null)
                {
                    // a connection that can't be opened fails the save with the server's message
                    IDatabase database = details.Database;
                    // A role that can't log in makes the save return the server's error text
                    // instead of an empty string.
                    details.Database = DbFactory.CreateDb(Connection("gisq_nobody"))!;
                    Assert.Contains("gisq_nobody", await Step<string>(save, false));
                    details.Database = database;
                    // An empty string means the save succeeded.
                    Assert.Equal("", await Step<string>(save, false));
                    Assert.Equal(expected[save == "SaveFeatures" ? 1 : 0], Rows());
                }
                else
                {
                    // StopEditing(false): the edit layer's edits are dropped, the locks released
                    await details.UnlockUserFeatures();
                    Assert.Equal(expected[1], Rows());
                }
                details.StopTracking();
                // Initialize removes the edit layer, so only the original layer stays in the map.
                await details.Initialize();
                Assert.Equal([layer], map.GetLayersAsFlattenedList());
            }
        }

        /// <summary>
        /// One edit operation that deletes an original feature and a feature created in the session: the original is to be deleted, the created one no longer saved.
        /// </summary>
        [Fact]
        public async Task EditCompleted_DeletesOriginalAndCreatedFeature_CreatedOneDropped()
        {
            Map map = new();
            MapView.Active = new MapView(map);
            FeatureLayer layer = (await Db.GISquirrelHelpers.AddLayerToActiveMap(_tableInfo, _connectionFile))!;
            FeatureLayer editLayer = LayerFactory.Instance.CreateLayer<FeatureLayer>(new FeatureLayerCreationParams(layer.GetFeatureClass()), map);
            EditDetails details = EditDetails.Instance;
            await details.Initialize();
            details.AddFeatures(layer, new() { [1] = 1, [2] = 2 });
            details.AddEditLayer(layer, editLayer);
            details.StartTracking();

            // SelectionSet has no public constructor, so it is built by reflection from a map of
            // layer to object ids.
            object Set(params long[] oids) => Activator.CreateInstance(typeof(SelectionSet), BindingFlags.NonPublic | BindingFlags.Instance, null,
                [new Dictionary<MapMember, List<long>> { [editLayer] = [.. oids] }], null)!;
            // This calls the private OnEditComplete with a creates set, an empty modifies set and
            // a deletes set.
            Task Edit(object creates, object deletes) => (Task)typeof(EditDetails).GetMethod("OnEditComplete", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(details,
                [Activator.CreateInstance(typeof(ArcGIS.Desktop.Editing.Events.EditCompletedEventArgs), BindingFlags.NonPublic | BindingFlags.Instance, null, [creates, Set(), deletes], null)])!;
            await Edit(Set(3), Set());
            // Id 2 was noted as an original through AddFeatures, so it is recorded as deleted. Id
            // 3 was created in the session, so it is dropped from CreatedFeatures and never marked
            // deleted.
            await Edit(Set(), Set(2, 3));
            Assert.Equal([2L], details.DeletedFeatures[editLayer.URI]);
            Assert.Empty(details.CreatedFeatures[editLayer.URI]);
            details.StopTracking();
            await details.Initialize();
        }

        /// <summary>
        /// The overload is chosen by the runtime types of the arguments, so a null argument throws
        /// at GetType.
        /// </summary>
        private static Task<T> Step<T>(string name, params object[] args)
            => (Task<T>)typeof(Editor).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static, [.. args.Select(a => a.GetType())])!.Invoke(null, args)!;

        private static Polyline Line(double x0, double y0, double x1, double y1)
        {
            // 28992 matches the SRID of the geom column, so the stored shapes need no projection.
            SpatialReference sr = SpatialReferenceBuilder.CreateSpatialReference(28992);
            return PolylineBuilderEx.CreatePolyline([MapPointBuilderEx.CreateMapPoint(x0, y0, sr), MapPointBuilderEx.CreateMapPoint(x1, y1, sr)], sr);
        }

        private string Rows()
        {
            // Rows are joined with spaces in id order, and a null locked_by is shown as '-' so the
            // rows can be compared as one string.
            return Rows($"SELECT string_agg(id || ':' || name || ':' || coalesce(locked_by, '-') || ':' || ST_AsText(geom), ' ' ORDER BY id) FROM {_schema}.roads",
                r => r.GetString(0))[0];
        }
    }
}
