// Stand-in for the ArcGIS Pro SDK (the host program), written from GISquirrel's callers: maps and layers kept as values, no display; editing events.
using System.Collections.ObjectModel;
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Events;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Mapping;

namespace ArcGIS.Desktop.Mapping
{
    /// <summary>Where a new layer goes.</summary>
    public enum MapMemberPosition
    {
        AddToTop
    }

    /// <summary>Something that holds layers.</summary>
    public interface ILayerContainer
    {
        ReadOnlyObservableCollection<Layer> Layers { get; }
    }

    /// <summary>A layer container that layers can be added to.</summary>
    public interface ILayerContainerEdit : ILayerContainer
    {
    }

    /// <summary>A data source whose metadata an item can use.</summary>
    public interface IMetadataSource
    {
        bool GetUseSourceMetadata();

        void SetUseSourceMetadata(bool useSource);
    }

    /// <summary>The map view shown in the host; null until set.</summary>
    public sealed class MapView
    {
        public MapView(Map map)
        {
            Map = map;
        }

        public static MapView Active { get; set; }

        public Map Map { get; }

        /// <summary>
        /// Returns at once without drawing anything, where the host redraws the view.
        /// </summary>
        public Task RedrawAsync(bool clearCache) => Task.CompletedTask;

        /// <summary>
        /// Does nothing, where the host selects these layers in the Contents pane.
        /// </summary>
        public void SelectLayers(IReadOnlyCollection<Layer> layers)
        {
        }

        /// <summary>
        /// Answers true without moving the view, where the host zooms the view to the layer.
        /// </summary>
        public Task<bool> ZoomToAsync(Layer layer, bool selectedOnly = false) => Task.FromResult(true);
    }

    /// <summary>A map and its layers.</summary>
    public sealed class Map : ILayerContainerEdit
    {
        internal readonly ObservableCollection<Layer> LayerList = new();

        public Map()
        {
            Layers = new ReadOnlyObservableCollection<Layer>(LayerList);
        }

        public ReadOnlyObservableCollection<Layer> Layers { get; }

        public SpatialReference SpatialReference { get; set; }

        public ReadOnlyObservableCollection<Layer> GetLayersAsFlattenedList()
            => new(new ObservableCollection<Layer>(Flatten(LayerList)));

        public void ClearSelection()
        {
            foreach (var layer in Flatten(LayerList).OfType<FeatureLayer>())
            {
                layer.ClearSelection();
            }
        }

        public bool RemoveLayer(Layer layer) => LayerFactory.Children(layer.Parent)?.Remove(layer) == true;

        private static IEnumerable<Layer> Flatten(IEnumerable<Layer> layers)
            => layers.SelectMany(l => l is GroupLayer g ? Flatten(g.LayerList).Prepend(l) : new[] { l });
    }

    /// <summary>A map of the project.</summary>
    public sealed class MapProjectItem : Item
    {
        private readonly Map _map;

        internal MapProjectItem(string name, Map map) : base(name, null)
        {
            _map = map;
        }

        public Map GetMap() => _map;
    }

    /// <summary>A member of a map.</summary>
    public abstract class MapMember
    {
        public string Name { get; internal set; }

        public string URI { get; } = "CIMPATH=" + Guid.NewGuid().ToString("N");
    }

    /// <summary>A layer of a map.</summary>
    public abstract class Layer : MapMember
    {
        public Map Map { get; internal set; }

        public ILayerContainer Parent { get; internal set; }
    }

    /// <summary>A layer holding other layers.</summary>
    public sealed class GroupLayer : Layer, ILayerContainerEdit
    {
        internal readonly ObservableCollection<Layer> LayerList = new();

        internal GroupLayer()
        {
            Layers = new ReadOnlyObservableCollection<Layer>(LayerList);
        }

        public ReadOnlyObservableCollection<Layer> Layers { get; }

        public bool IsExpanded { get; private set; }

        public void SetExpanded(bool expand) => IsExpanded = expand;

        public bool RemoveLayer(Layer layer) => LayerList.Remove(layer);
    }

    /// <summary>A named where clause limiting a layer's features.</summary>
    public sealed class DefinitionQuery
    {
        public DefinitionQuery(string name, string whereClause)
        {
            Name = name;
            WhereClause = whereClause;
        }

        public string Name { get; }

        public string WhereClause { get; }
    }

    /// <summary>A layer showing a feature class; keeps its selection, queries and renderer.</summary>
    public sealed class FeatureLayer : Layer
    {
        private readonly FeatureClass _featureClass;
        private readonly List<DefinitionQuery> _definitionQueries = new();
        private List<long> _selection = new();
        private CIMRenderer _renderer;

        internal FeatureLayer(FeatureClass featureClass)
        {
            _featureClass = featureClass;
        }

        public long SelectionCount => _selection.Count;

        public bool IsVisible { get; private set; } = true;

        public esriGeometryType ShapeType => _featureClass?.GetDefinition().GetShapeType() switch
        {
            GeometryType.Point => esriGeometryType.esriGeometryPoint,
            GeometryType.Multipoint => esriGeometryType.esriGeometryMultipoint,
            GeometryType.Polyline => esriGeometryType.esriGeometryPolyline,
            GeometryType.Polygon => esriGeometryType.esriGeometryPolygon,
            _ => esriGeometryType.esriGeometryNull
        };

        public IReadOnlyList<DefinitionQuery> DefinitionQueries => _definitionQueries;

        public FeatureClass GetFeatureClass() => _featureClass;

        public Table GetTable() => _featureClass;

        public Selection GetSelection() => new(_featureClass, _selection);

        public void SetSelection(Selection selection) => _selection = selection?.GetObjectIDs().ToList() ?? new();

        /// <summary>Selects the features matching <paramref name="queryFilter"/> (all when null).</summary>
        public Selection Select(QueryFilter queryFilter = null)
        {
            _selection = _featureClass?.Ids(queryFilter) ?? new();
            return GetSelection();
        }

        public void ClearSelection() => _selection = new();

        public void ClearDisplayCache()
        {
        }

        /// <summary>
        /// The makeDefault argument is ignored and no query becomes the active one, where the host
        /// makes the inserted query the layer's active query when it is true.
        /// </summary>
        public void InsertDefinitionQuery(DefinitionQuery definitionQuery, bool makeDefault = false) => _definitionQueries.Add(definitionQuery);

        public void RemoveDefinitionQueries(IEnumerable<string> names)
        {
            var remove = names.ToHashSet();
            _definitionQueries.RemoveAll(q => remove.Contains(q.Name));
        }

        public CIMRenderer GetRenderer() => _renderer;

        public void SetRenderer(CIMRenderer renderer) => _renderer = renderer;

        public void SetVisibility(bool visible) => IsVisible = visible;
    }

    /// <summary>A table shown in a map.</summary>
    public sealed class StandaloneTable : MapMember
    {
        internal StandaloneTable()
        {
        }
    }

    /// <summary>Base of layer creation parameters.</summary>
    public abstract class LayerCreationParams
    {
        public string Name { get; set; }

        public MapMemberPosition MapMemberPosition { get; set; }
    }

    /// <summary>Creates a feature layer from a feature class or its path (<c>gdb path/name</c>).</summary>
    public sealed class FeatureLayerCreationParams : LayerCreationParams
    {
        public FeatureLayerCreationParams(FeatureClass featureClass)
        {
            FeatureClass = featureClass;
        }

        public FeatureLayerCreationParams(Uri uri)
        {
            FeatureClass = Geodatabase.Find(uri) as FeatureClass;
        }

        internal FeatureClass FeatureClass { get; }
    }

    /// <summary>Creates a standalone table.</summary>
    public sealed class StandaloneTableCreationParams
    {
        public StandaloneTableCreationParams(Table table)
        {
            Table = table;
        }

        internal Table Table { get; }
    }

    /// <summary>Creates layers and adds them on top of a map or group layer.</summary>
    public sealed class LayerFactory
    {
        private LayerFactory()
        {
        }

        public static LayerFactory Instance { get; } = new();

        /// <summary>
        /// Always builds a FeatureLayer and inserts it at index 0, so any T other than FeatureLayer
        /// or one of its bases fails the cast. The host only allows this call on its worker thread
        /// (QueuedTask.Run) and throws elsewhere; this stub runs on any thread.
        /// </summary>
        public T CreateLayer<T>(LayerCreationParams layerParams, ILayerContainerEdit container) where T : Layer
        {
            var fc = (layerParams as FeatureLayerCreationParams)?.FeatureClass;
            return (T)(Layer)Add(new FeatureLayer(fc) { Name = layerParams.Name ?? fc?.GetName() }, container, 0);
        }

        public GroupLayer CreateGroupLayer(ILayerContainerEdit container, int index, string layerName)
            => Add(new GroupLayer { Name = layerName }, container, index);

        internal static ObservableCollection<Layer> Children(ILayerContainer container) => container switch
        {
            Map m => m.LayerList,
            GroupLayer g => g.LayerList,
            _ => null
        };

        private static TLayer Add<TLayer>(TLayer layer, ILayerContainerEdit container, int index) where TLayer : Layer
        {
            var children = Children(container);
            children.Insert(Math.Min(index, children.Count), layer);
            layer.Parent = container;
            layer.Map = container as Map ?? ((GroupLayer)container).Map;
            return layer;
        }
    }

    /// <summary>Creates standalone tables.</summary>
    public sealed class StandaloneTableFactory
    {
        private StandaloneTableFactory()
        {
        }

        public static StandaloneTableFactory Instance { get; } = new();

        /// <summary>
        /// The container is ignored and the new table is not added to it, where the host adds the
        /// table to the map.
        /// </summary>
        public StandaloneTable CreateStandaloneTable(StandaloneTableCreationParams tableParams, Map container)
            => new() { Name = tableParams.Table.GetName() };
    }

    /// <summary>Object ids per map member.</summary>
    public sealed class SelectionSet
    {
        private readonly Dictionary<MapMember, List<long>> _ids;

        internal SelectionSet(Dictionary<MapMember, List<long>> ids)
        {
            _ids = ids;
        }

        public Dictionary<MapMember, List<long>> ToDictionary() => new(_ids);
    }
}

namespace ArcGIS.Desktop.Mapping.Events
{
    /// <summary>Arguments of <see cref="LayersRemovingEvent"/>.</summary>
    public sealed class LayersRemovingEventArgs : EventArgs
    {
        internal LayersRemovingEventArgs(IEnumerable<Layer> layers)
        {
            Layers = layers;
        }

        public IEnumerable<Layer> Layers { get; }

        public bool Cancel { get; set; }
    }

    /// <summary>Raised before layers are removed; the stand-in never raises it.</summary>
    public static class LayersRemovingEvent
    {
        public static SubscriptionToken Subscribe(Func<LayersRemovingEventArgs, Task> action, bool keepSubscriberAlive = false) => new();

        public static bool Unsubscribe(SubscriptionToken token) => token != null;
    }
}

namespace ArcGIS.Desktop.Mapping.Controls
{
    /// <summary>Coordinate system picker; the stand-in shows nothing.</summary>
    public class CoordinateSystemsControl : System.Windows.Controls.UserControl
    {
        public static readonly System.Windows.DependencyProperty ConfigureControlProperty = System.Windows.DependencyProperty.Register(
            nameof(ConfigureControl), typeof(CoordinateSystemsControlProperties), typeof(CoordinateSystemsControl));

        public static readonly System.Windows.DependencyProperty SelectedSpatialReferenceProperty = System.Windows.DependencyProperty.Register(
            nameof(SelectedSpatialReference), typeof(ArcGIS.Core.Geometry.SpatialReference), typeof(CoordinateSystemsControl));

        /// <summary>The control's configuration; the stand-in selects its spatial reference.</summary>
        public CoordinateSystemsControlProperties ConfigureControl
        {
            get => (CoordinateSystemsControlProperties)GetValue(ConfigureControlProperty);
            // Only a set through this property copies the spatial reference. A WPF binding or
            // style writes the dependency property directly and skips this setter, so
            // SelectedSpatialReference then stays as it was.
            set { SetValue(ConfigureControlProperty, value); SelectedSpatialReference = value?.SpatialReference; }
        }

        public ArcGIS.Core.Geometry.SpatialReference SelectedSpatialReference
        {
            get => (ArcGIS.Core.Geometry.SpatialReference)GetValue(SelectedSpatialReferenceProperty);
            set => SetValue(SelectedSpatialReferenceProperty, value);
        }
    }

    /// <summary>How a CoordinateSystemsControl is set up.</summary>
    public class CoordinateSystemsControlProperties
    {
        public ArcGIS.Core.Geometry.SpatialReference SpatialReference { get; set; }

        public bool ShowVerticalCSPicker { get; set; }
    }
}

namespace ArcGIS.Desktop.Editing
{
    /// <summary>An edit operation; the stand-in applies each edit at once.</summary>
    public sealed class EditOperation
    {
        internal EditOperation()
        {
        }

        public void Modify(Row row, int fieldIndex, object value)
        {
            row[fieldIndex] = value;
            row.Store();
        }
    }
}

namespace ArcGIS.Desktop.Editing.Events
{
    /// <summary>Arguments of row events.</summary>
    public sealed class RowChangedEventArgs : EventArgs
    {
        internal RowChangedEventArgs(Row row, EditOperation operation)
        {
            Row = row;
            Operation = operation;
        }

        public Guid Guid { get; } = Guid.NewGuid();

        public Row Row { get; }

        public EditOperation Operation { get; }
    }

    /// <summary>Raised when a row is created; the stand-in never raises it.</summary>
    public static class RowCreatedEvent
    {
        public static SubscriptionToken Subscribe(Action<RowChangedEventArgs> action, Table table, bool keepSubscriberAlive = false) => new();

        public static bool Unsubscribe(SubscriptionToken token) => token != null;
    }

    /// <summary>Arguments of <see cref="EditCompletedEvent"/>.</summary>
    public sealed class EditCompletedEventArgs : EventArgs
    {
        internal EditCompletedEventArgs(SelectionSet creates, SelectionSet modifies, SelectionSet deletes)
        {
            Creates = creates;
            Modifies = modifies;
            Deletes = deletes;
        }

        public SelectionSet Creates { get; }

        public SelectionSet Modifies { get; }

        public SelectionSet Deletes { get; }
    }

    /// <summary>Raised when edits complete; the stand-in raises it for each row created, stored or deleted in a table of a layer of the active map.</summary>
    public static class EditCompletedEvent
    {
        private static readonly Dictionary<SubscriptionToken, Func<EditCompletedEventArgs, Task>> _subscribers = new();

        public static SubscriptionToken Subscribe(Func<EditCompletedEventArgs, Task> action, bool keepSubscriberAlive = false)
        {
            var token = new SubscriptionToken();
            lock (_subscribers)
            {
                _subscribers[token] = action;
            }
            return token;
        }

        public static bool Unsubscribe(SubscriptionToken token)
        {
            lock (_subscribers)
            {
                return token != null && _subscribers.Remove(token);
            }
        }

        /// <summary>Tells the subscribers that the row <paramref name="oid"/> of <paramref name="table"/> was created (0), modified (1) or deleted (2), keyed by the active map's layers of the table.</summary>
        internal static void Raise(Table table, long oid, int change)
        {
            Func<EditCompletedEventArgs, Task>[] actions;
            lock (_subscribers)
            {
                actions = _subscribers.Values.ToArray();
            }
            var layers = MapView.Active?.Map?.GetLayersAsFlattenedList().OfType<FeatureLayer>().Where(l => l.GetTable() == table).ToList();
            if (actions.Length == 0 || layers is not { Count: > 0 })
            {
                return;
            }
            SelectionSet Set(int c) => new(c == change ? layers.ToDictionary(l => (MapMember)l, _ => new List<long> { oid }) : new());
            var args = new EditCompletedEventArgs(Set(0), Set(1), Set(2));
            foreach (var action in actions)
            {
                // Each call reports one row and blocks until every subscriber's task has finished,
                // where the host reports all rows of a completed edit operation in one event.
                action(args).GetAwaiter().GetResult();
            }
        }
    }
}
