// Stand-in for the ArcGIS Pro SDK (the host program), written from GISquirrel's callers: datastores, tables and rows, kept in memory.
using ArcGIS.Core.Data.DDL;
using ArcGIS.Core.Geometry;

namespace ArcGIS.Core.Data
{
    /// <summary>Field data types.</summary>
    public enum FieldType
    {
        SmallInteger, Integer, Single, Double, String, Date, OID, Geometry, Blob, Raster, GUID, GlobalID, XML
    }

    /// <summary>Characters whose spelling depends on the SQL dialect.</summary>
    public enum SQLSpecialCharacter
    {
        WildcardManyMatch, WildcardSingleMatch, DelimitedIdentifierPrefix, DelimitedIdentifierSuffix
    }

    /// <summary>Optional SQL clauses.</summary>
    public enum SQLClause
    {
        Distinct, OrderBy
    }

    /// <summary>SQL comparison predicates.</summary>
    public enum SQLPredicate
    {
        EqualTo, NotEqualTo, LessThan, GreaterThan, LessThanOrEqualTo, GreaterThanOrEqualTo, Like, NotLike, In, NotIn, IsNull, IsNotNull
    }

    /// <summary>SQL dialect of a datastore (PostgreSQL/SQL Server-neutral).</summary>
    public sealed class SQLSyntax
    {
        internal SQLSyntax()
        {
        }

        /// <summary>
        /// Every datastore gets the same syntax here: % and _ as wildcards and a double quote as
        /// both delimited identifier prefix and suffix. In ArcGIS, SQLSyntax follows the dialect of
        /// the datastore it comes from.
        /// </summary>
        public string GetSpecialCharacter(SQLSpecialCharacter character) => character switch
        {
            SQLSpecialCharacter.WildcardManyMatch => "%",
            SQLSpecialCharacter.WildcardSingleMatch => "_",
            _ => "\""
        };

        /// <summary>Splits <c>[database.][owner.]table</c>; missing parts are empty.</summary>
        public Tuple<string, string, string> ParseTableName(string tableName)
        {
            var parts = tableName.Split('.');
            string Part(int fromEnd) => parts.Length >= fromEnd ? parts[^fromEnd] : "";
            return Tuple.Create(Part(3), Part(2), Part(1));
        }

        public string QualifyColumnName(string tableName, string columnName) => $"{tableName}.{columnName}";

        /// <summary>
        /// This is a fixed list here; in ArcGIS, the supported clauses depend on the datastore.
        /// </summary>
        public IReadOnlyList<SQLClause> GetSupportedClauses() => [SQLClause.Distinct, SQLClause.OrderBy];
    }

    /// <summary>The path or properties a datastore is opened with.</summary>
    public abstract class Connector
    {
    }

    /// <summary>A data source.</summary>
    public abstract class Datastore : IDisposable
    {
        private readonly string _connectionString;
        private readonly Connector _connector;

        private protected Datastore(string connectionString, Connector connector)
        {
            _connectionString = connectionString;
            _connector = connector;
        }

        public string GetConnectionString() => _connectionString;

        public Connector GetConnector() => _connector;

        public SQLSyntax GetSQLSyntax() => new SQLSyntax();

        /// <summary>
        /// Does nothing in this stub, whereas in ArcGIS Dispose releases the datastore's underlying
        /// connection.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>Path of a file geodatabase.</summary>
    public sealed class FileGeodatabaseConnectionPath : Connector
    {
        public FileGeodatabaseConnectionPath(Uri path)
        {
            Path = path;
        }

        public Uri Path { get; }
    }

    /// <summary>A geodatabase kept in memory; instances opened on the same path share their contents.</summary>
    public sealed class Geodatabase : Datastore
    {
        private static readonly Dictionary<string, Geodatabase> _open = new(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, Table> Tables;
        internal readonly Dictionary<string, Domain> Domains;

        /// <summary>Opens the geodatabase at <paramref name="path"/>, empty if none was created there.</summary>
        public Geodatabase(FileGeodatabaseConnectionPath path) : base(path.Path.AbsolutePath, path)
        {
            lock (_open)
            {
                // A path that was never created still opens here, as an empty geodatabase, and it
                // is registered so later opens of the path share it; after that, CreateGeodatabase
                // on the same path throws. ArcGIS throws when no geodatabase exists at the path.
                var first = _open.TryGetValue(GetConnectionString(), out var g) ? g : _open[GetConnectionString()] = this;
                Tables = first.Tables ?? new(StringComparer.OrdinalIgnoreCase);
                Domains = first.Domains ?? new(StringComparer.OrdinalIgnoreCase);
            }
        }

        internal static bool Exists(FileGeodatabaseConnectionPath path)
        {
            lock (_open)
            {
                return _open.ContainsKey(path.Path.AbsolutePath);
            }
        }

        internal static void Remove(FileGeodatabaseConnectionPath path)
        {
            lock (_open)
            {
                _open.Remove(path.Path.AbsolutePath);
            }
        }

        internal static Table Find(Uri uri)
        {
            var path = uri.IsAbsoluteUri ? uri.AbsolutePath : uri.OriginalString;
            var i = path.LastIndexOfAny(['/', '\\']);
            lock (_open)
            {
                return i > 0 && _open.TryGetValue(path[..i], out var g) && g.Tables.TryGetValue(path[(i + 1)..], out var t) ? t : null;
            }
        }

        public T OpenDataset<T>(string name) where T : Dataset
        {
            lock (Tables)
            {
                return Tables.TryGetValue(name, out var t) && t is T d ? d : throw new ArgumentException($"No {typeof(T).Name} named '{name}'.", nameof(name));
            }
        }
    }

    /// <summary>Base of tables.</summary>
    public abstract class Dataset : IDisposable
    {
        public void Dispose()
        {
        }
    }

    /// <summary>Criteria for searches and selections.</summary>
    public class QueryFilter
    {
        public string WhereClause { get; set; }

        public IReadOnlyList<long> ObjectIDs { get; set; }

        public string SubFields { get; set; }

        public string PrefixClause { get; set; }

        public string PostfixClause { get; set; }
    }

    /// <summary>A table whose rows are kept in memory.</summary>
    public class Table : Dataset
    {
        private readonly Datastore _datastore;
        private readonly TableDefinition _definition;
        private readonly SortedDictionary<long, object[]> _rows = new();
        private long _lastOid;

        internal Table(Datastore datastore, TableDefinition definition)
        {
            _datastore = datastore;
            _definition = definition;
        }

        internal TableDefinition Definition => _definition;

        public string GetName() => _definition.Name;

        public Uri GetPath() => new(System.IO.Path.Combine(_datastore.GetConnectionString(), GetName()), UriKind.RelativeOrAbsolute);

        public TableDefinition GetDefinition() => _definition;

        public Datastore GetDatastore() => _datastore;

        /// <summary>The search of a plug-in datastore's table (see PluginDatastore.OpenTable), or null.</summary>
        internal Func<QueryFilter, RowCursor> PluginSearch { get; set; }

        /// <summary>Rows matching <see cref="QueryFilter.ObjectIDs"/> (a where clause is not evaluated: NotSupportedException), or the plug-in table's.</summary>
        public RowCursor Search(QueryFilter queryFilter = null, bool useRecyclingCursor = true) => PluginSearch?.Invoke(queryFilter) ?? Cursor(Ids(queryFilter));

        public long GetCount(QueryFilter queryFilter = null) => Ids(queryFilter).Count;

        public RowBuffer CreateRowBuffer() => new(_definition);

        public Row CreateRow(RowBuffer rowBuffer)
        {
            var values = (object[])rowBuffer.Values.Clone();
            long oid;
            lock (_rows)
            {
                oid = ++_lastOid;
                var oidIndex = _definition.FindField(_definition.GetObjectIDField());
                if (oidIndex >= 0)
                {
                    values[oidIndex] = oid;
                }
                Maintain(values);
                _rows[oid] = (object[])values.Clone();
            }
            ArcGIS.Desktop.Editing.Events.EditCompletedEvent.Raise(this, oid, 0);
            return NewRow(oid, values);
        }

        public void DeleteRows(QueryFilter queryFilter)
        {
            foreach (var oid in Ids(queryFilter))
            {
                Remove(oid);
            }
        }

        internal virtual Row NewRow(long oid, object[] values) => new(this, oid, values);

        internal List<long> Ids(QueryFilter filter)
        {
            // Of the filter, only the where clause and ObjectIDs are read. A where clause throws
            // NotSupportedException, while ArcGIS evaluates it. SubFields, PrefixClause and
            // PostfixClause are ignored, so every field is returned and rows always come in
            // ascending object id order. This holds for Search, GetCount, DeleteRows and
            // Selection.Search.
            if (!string.IsNullOrWhiteSpace(filter?.WhereClause))
            {
                throw new NotSupportedException("The ArcGIS stand-in does not evaluate where clauses.");
            }
            lock (_rows)
            {
                return filter?.ObjectIDs is { Count: > 0 } ids ? ids.Where(_rows.ContainsKey).Distinct().Order().ToList() : _rows.Keys.ToList();
            }
        }

        internal RowCursor Cursor(IEnumerable<long> ids)
        {
            var rows = new List<Row>();
            lock (_rows)
            {
                foreach (var oid in ids)
                {
                    if (_rows.TryGetValue(oid, out var values))
                    {
                        rows.Add(NewRow(oid, (object[])values.Clone()));
                    }
                }
            }
            return new RowCursor(_definition, rows);
        }

        internal object[] Stored(long oid)
        {
            lock (_rows)
            {
                return _rows.TryGetValue(oid, out var values) ? values : null;
            }
        }

        internal void Write(long oid, object[] values)
        {
            Maintain(values);
            lock (_rows)
            {
                _rows[oid] = (object[])values.Clone();
            }
        }

        /// <summary>Sets the length and area fields the geodatabase maintains from the shape.</summary>
        private void Maintain(object[] values)
        {
            if (_definition is FeatureClassDefinition definition)
            {
                var shape = values[definition.FindField(definition.GetShapeField())];
                var lengthIndex = definition.FindField(definition.GetLengthField());
                var areaIndex = definition.FindField(definition.GetAreaField());
                if (lengthIndex >= 0)
                {
                    values[lengthIndex] = (shape as Multipart)?.Length;
                }
                if (areaIndex >= 0)
                {
                    values[areaIndex] = (shape as Polygon)?.Area;
                }
            }
        }

        internal void Remove(long oid)
        {
            lock (_rows)
            {
                _rows.Remove(oid);
            }
        }
    }

    /// <summary>A table with a shape field.</summary>
    public sealed class FeatureClass : Table
    {
        internal FeatureClass(Datastore datastore, FeatureClassDefinition definition) : base(datastore, definition)
        {
        }

        public new FeatureClassDefinition GetDefinition() => (FeatureClassDefinition)Definition;

        public new Feature CreateRow(RowBuffer rowBuffer) => (Feature)base.CreateRow(rowBuffer);

        internal override Row NewRow(long oid, object[] values) => new Feature(this, oid, values);
    }

    /// <summary>Schema of a table.</summary>
    public class TableDefinition : IDisposable
    {
        private readonly List<Field> _fields;

        internal TableDefinition(string name, List<Field> fields)
        {
            Name = name;
            _fields = fields;
        }

        internal string Name { get; }

        public IReadOnlyList<Field> GetFields() => _fields;

        /// <summary>Index of the field (case-insensitive), -1 when none.</summary>
        public int FindField(string name) => _fields.FindIndex(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));

        public string GetObjectIDField() => _fields.Find(f => f.FieldType == FieldType.OID)?.Name ?? "";

        public bool HasObjectID() => _fields.Exists(f => f.FieldType == FieldType.OID);

        public void Dispose()
        {
        }
    }

    /// <summary>Schema of a feature class.</summary>
    public sealed class FeatureClassDefinition : TableDefinition
    {
        private readonly ShapeDescription _shape;

        internal FeatureClassDefinition(string name, List<Field> fields, ShapeDescription shape) : base(name, fields)
        {
            _shape = shape;
        }

        public GeometryType GetShapeType() => _shape.GeometryType;

        public SpatialReference GetSpatialReference() => _shape.SpatialReference;

        public bool HasZ() => _shape.HasZ;

        public bool HasM() => _shape.HasM;

        public string GetShapeField() => GetFields().First(f => f.FieldType == FieldType.Geometry).Name;

        /// <summary>The length field the geodatabase maintains (lines and polygons), or null.</summary>
        public string GetLengthField() => GetFields().FirstOrDefault(f => !f.IsEditable && f.Name == SchemaBuilder.LengthField)?.Name;

        /// <summary>The area field the geodatabase maintains (polygons), or null.</summary>
        public string GetAreaField() => GetFields().FirstOrDefault(f => !f.IsEditable && f.Name == SchemaBuilder.AreaField)?.Name;
    }

    /// <summary>A column of a table.</summary>
    public sealed class Field
    {
        private readonly Domain _domain;
        private readonly bool _editable;

        internal Field(FieldDescription description, Domain domain, bool editable = true)
        {
            _editable = editable;
            Name = description.Name;
            AliasName = description.AliasName ?? description.Name;
            FieldType = description.FieldType;
            Length = description.Length;
            Precision = description.Precision;
            Scale = description.Scale;
            IsNullable = description.IsNullable && FieldType != FieldType.OID;
            _domain = domain;
        }

        public string Name { get; }

        public string AliasName { get; }

        public FieldType FieldType { get; }

        public int Length { get; }

        public int Precision { get; }

        public int Scale { get; }

        public bool IsNullable { get; }

        public bool IsEditable => _editable && FieldType is not (FieldType.OID or FieldType.GlobalID);

        public Domain GetDomain() => _domain;
    }

    /// <summary>A rule for a field's values.</summary>
    public abstract class Domain
    {
        private readonly DomainDescription _description;

        private protected Domain(DomainDescription description)
        {
            _description = description;
        }

        public string GetName() => _description.Name;

        public FieldType GetFieldType() => _description.FieldType;
    }

    /// <summary>A domain listing the allowed values with their names.</summary>
    public sealed class CodedValueDomain : Domain
    {
        private readonly SortedList<object, string> _pairs;

        internal CodedValueDomain(CodedValueDomainDescription description) : base(description)
        {
            _pairs = new SortedList<object, string>(description.CodedValuePairs);
        }

        public SortedList<object, string> GetCodedValuePairs() => new(_pairs);
    }

    /// <summary>A domain bounding the allowed values.</summary>
    public sealed class RangeDomain : Domain
    {
        private readonly RangeDomainDescription _description;

        internal RangeDomain(RangeDomainDescription description) : base(description)
        {
            _description = description;
        }

        public object GetMinValue() => _description.MinValue;

        public object GetMaxValue() => _description.MaxValue;
    }

    /// <summary>Values for a new row.</summary>
    public sealed class RowBuffer : IDisposable
    {
        private readonly TableDefinition _definition;

        internal RowBuffer(TableDefinition definition)
        {
            _definition = definition;
            Values = new object[definition.GetFields().Count];
        }

        internal object[] Values { get; }

        /// <summary>Only an editable field's value can be set.</summary>
        public object this[int index]
        {
            get => Values[index];
            set => Values[index] = _definition.GetFields()[index].IsEditable ? value
                : throw new InvalidOperationException($"Field '{_definition.GetFields()[index].Name}' is not editable.");
        }

        public object this[string fieldName]
        {
            get => Values[_definition.FindField(fieldName)];
            set => this[_definition.FindField(fieldName)] = value;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>A row read from a table; changes are kept on <see cref="Store"/>.</summary>
    public class Row : IDisposable
    {
        private readonly Table _table;
        private readonly long _oid;
        private readonly object[] _values;

        internal Row(Table table, long oid, object[] values)
        {
            _table = table;
            _oid = oid;
            _values = values;
        }

        public object this[int index]
        {
            get => _values[index];
            set => _values[index] = value;
        }

        public object this[string fieldName]
        {
            get => _values[FindField(fieldName)];
            set => _values[FindField(fieldName)] = value;
        }

        public long GetObjectID() => _oid;

        public IReadOnlyList<Field> GetFields() => _table.Definition.GetFields();

        public int FindField(string name) => _table.Definition.FindField(name);

        /// <summary>The value as last stored.</summary>
        public object GetOriginalValue(int index) => _table.Stored(_oid)?[index];

        public void Store()
        {
            _table.Write(_oid, _values);
            ArcGIS.Desktop.Editing.Events.EditCompletedEvent.Raise(_table, _oid, 1);
        }

        public void Delete()
        {
            _table.Remove(_oid);
            ArcGIS.Desktop.Editing.Events.EditCompletedEvent.Raise(_table, _oid, 2);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>A row of a feature class.</summary>
    public sealed class Feature : Row
    {
        private readonly int _shapeIndex;

        internal Feature(FeatureClass featureClass, long oid, object[] values) : base(featureClass, oid, values)
        {
            _shapeIndex = FindField(featureClass.GetDefinition().GetShapeField());
        }

        public Geometry.Geometry GetShape() => this[_shapeIndex] as Geometry.Geometry;

        public void SetShape(Geometry.Geometry shape) => this[_shapeIndex] = shape;
    }

    /// <summary>Forward-only rows of a search.</summary>
    public sealed class RowCursor : IDisposable
    {
        private readonly TableDefinition _definition;
        private readonly IEnumerator<Row> _rows;

        internal RowCursor(TableDefinition definition, IEnumerable<Row> rows)
        {
            _definition = definition;
            _rows = rows.GetEnumerator();
        }

        public Row Current { get; private set; }

        public bool MoveNext()
        {
            var moved = _rows.MoveNext();
            Current = moved ? _rows.Current : null;
            return moved;
        }

        public int FindField(string name) => _definition.FindField(name);

        public void Dispose() => _rows.Dispose();
    }

    /// <summary>Selected object ids of a table.</summary>
    public sealed class Selection : IDisposable
    {
        private readonly Table _table;
        private readonly List<long> _ids;

        internal Selection(Table table, IEnumerable<long> ids)
        {
            _table = table;
            _ids = ids.ToList();
        }

        public IReadOnlyList<long> GetObjectIDs() => _ids;

        public RowCursor Search(QueryFilter queryFilter = null, bool useRecyclingCursor = true) => _table.Cursor(_table.Ids(queryFilter).Intersect(_ids));

        public void Remove(IEnumerable<long> oids)
        {
            var remove = oids.ToHashSet();
            _ids.RemoveAll(remove.Contains);
        }

        public void Dispose()
        {
        }
    }
}

namespace ArcGIS.Core.Data.DDL
{
    /// <summary>Describes a field to create.</summary>
    public sealed class FieldDescription
    {
        public FieldDescription(string name, FieldType fieldType)
        {
            Name = name;
            AliasName = name;
            FieldType = fieldType;
        }

        /// <summary>Describes a copy of an existing field (without its domain).</summary>
        public FieldDescription(Field field)
        {
            Name = field.Name;
            AliasName = field.AliasName;
            FieldType = field.FieldType;
            Length = field.Length;
            Precision = field.Precision;
            Scale = field.Scale;
            IsNullable = field.IsNullable;
        }

        public string Name { get; set; }

        public string AliasName { get; set; }

        public FieldType FieldType { get; set; }

        public int Length { get; set; }

        public int Precision { get; set; }

        public int Scale { get; set; }

        public bool IsNullable { get; set; } = true;

        internal string DomainName { get; private set; }

        public void SetDomainDescription(DomainDescription domainDescription) => DomainName = domainDescription?.Name;
    }

    /// <summary>Describes the shape field of a feature class.</summary>
    public sealed class ShapeDescription
    {
        public ShapeDescription(GeometryType geometryType, SpatialReference spatialReference)
        {
            GeometryType = geometryType;
            SpatialReference = spatialReference;
        }

        public GeometryType GeometryType { get; }

        public SpatialReference SpatialReference { get; }

        public bool HasZ { get; set; }

        public bool HasM { get; set; }
    }

    /// <summary>Describes a table to create (an OBJECTID field is added when none is given).</summary>
    public class TableDescription
    {
        public TableDescription(string name, IEnumerable<FieldDescription> fieldDescriptions)
        {
            Name = name;
            FieldDescriptions = fieldDescriptions.ToList();
        }

        public string Name { get; }

        public IReadOnlyList<FieldDescription> FieldDescriptions { get; }
    }

    /// <summary>Describes a feature class to create (a SHAPE field is added when none is given, and the length and area fields of lines and polygons).</summary>
    public sealed class FeatureClassDescription : TableDescription
    {
        public FeatureClassDescription(string name, IEnumerable<FieldDescription> fieldDescriptions, ShapeDescription shapeDescription)
            : base(name, fieldDescriptions)
        {
            ShapeDescription = shapeDescription;
        }

        public ShapeDescription ShapeDescription { get; }
    }

    /// <summary>Describes a domain to create.</summary>
    public abstract class DomainDescription
    {
        private protected DomainDescription(string name, FieldType fieldType)
        {
            Name = name;
            FieldType = fieldType;
        }

        public string Name { get; }

        public FieldType FieldType { get; }
    }

    /// <summary>Describes a coded value domain.</summary>
    public sealed class CodedValueDomainDescription : DomainDescription
    {
        public CodedValueDomainDescription(string name, FieldType fieldType, SortedList<object, string> codedValuePairs) : base(name, fieldType)
        {
            CodedValuePairs = codedValuePairs;
        }

        public SortedList<object, string> CodedValuePairs { get; }
    }

    /// <summary>Describes a range domain.</summary>
    public sealed class RangeDomainDescription : DomainDescription
    {
        public RangeDomainDescription(string name, FieldType fieldType, object minValue, object maxValue) : base(name, fieldType)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public object MinValue { get; }

        public object MaxValue { get; }
    }

    /// <summary>Creates geodatabases, and tables and domains in them; <see cref="Build"/> applies all or nothing.</summary>
    public sealed class SchemaBuilder
    {
        internal const string LengthField = "Shape_Length";
        internal const string AreaField = "Shape_Area";

        private readonly Geodatabase _geodatabase;
        private readonly List<DomainDescription> _domains = new();
        private readonly List<TableDescription> _tables = new();
        private readonly List<string> _errors = new();

        public SchemaBuilder(Geodatabase geodatabase)
        {
            _geodatabase = geodatabase;
        }

        public static Geodatabase CreateGeodatabase(FileGeodatabaseConnectionPath path)
        {
            if (Geodatabase.Exists(path))
            {
                throw new InvalidOperationException($"Geodatabase '{path.Path}' already exists.");
            }
            return new Geodatabase(path);
        }

        /// <summary>
        /// This only forgets the path in the shared registry. A Geodatabase instance already opened
        /// keeps its tables, and the next open of the path starts empty. ArcGIS deletes the
        /// geodatabase itself.
        /// </summary>
        public static void DeleteGeodatabase(FileGeodatabaseConnectionPath path) => Geodatabase.Remove(path);

        public void Create(TableDescription tableDescription) => _tables.Add(tableDescription);

        public void Create(DomainDescription domainDescription) => _domains.Add(domainDescription);

        public bool Build()
        {
            _errors.Clear();
            lock (_geodatabase.Tables)
            {
                var domainNames = new HashSet<string>(_geodatabase.Domains.Keys, StringComparer.OrdinalIgnoreCase);
                var tableNames = new HashSet<string>(_geodatabase.Tables.Keys, StringComparer.OrdinalIgnoreCase);
                _errors.AddRange(_domains.Where(d => !domainNames.Add(d.Name)).Select(d => $"Domain '{d.Name}' already exists."));
                _errors.AddRange(_tables.Where(t => !tableNames.Add(t.Name)).Select(t => $"Table '{t.Name}' already exists."));
                _errors.AddRange(_tables.SelectMany(t => t.FieldDescriptions)
                    .Where(f => f.DomainName != null && !domainNames.Contains(f.DomainName))
                    .Select(f => $"Domain '{f.DomainName}' of field '{f.Name}' does not exist."));
                _errors.AddRange(_tables.SelectMany(t => t.FieldDescriptions.Select(f => f.Name).Concat(SystemFields(t))
                    .GroupBy(n => n, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).Select(g => $"Field '{g.Key}' of table '{t.Name}' is not unique.")));
                if (_errors.Count == 0)
                {
                    foreach (var d in _domains)
                    {
                        _geodatabase.Domains[d.Name] = d is CodedValueDomainDescription c ? new CodedValueDomain(c) : new RangeDomain((RangeDomainDescription)d);
                    }
                    foreach (var t in _tables)
                    {
                        _geodatabase.Tables[t.Name] = NewTable(t);
                    }
                }
            }
            _domains.Clear();
            _tables.Clear();
            return _errors.Count == 0;
        }

        private Table NewTable(TableDescription description)
        {
            var fields = description.FieldDescriptions
                .Select(f => new Field(f, f.DomainName == null ? null : _geodatabase.Domains[f.DomainName]))
                .ToList();
            if (!fields.Exists(f => f.FieldType == FieldType.OID))
            {
                fields.Insert(0, new Field(new FieldDescription("OBJECTID", FieldType.OID), null));
            }
            if (description is not FeatureClassDescription fc)
            {
                return new Table(_geodatabase, new TableDefinition(description.Name, fields));
            }
            if (!fields.Exists(f => f.FieldType == FieldType.Geometry))
            {
                fields.Add(new Field(new FieldDescription("SHAPE", FieldType.Geometry), null));
            }
            fields.AddRange(SystemFields(description).Select(n => new Field(new FieldDescription(n, FieldType.Double), null, false)));
            return new FeatureClass(_geodatabase, new FeatureClassDefinition(description.Name, fields, fc.ShapeDescription));
        }

        /// <summary>The fields a geodatabase adds and maintains: the length of lines and polygons, the area of polygons.</summary>
        private static string[] SystemFields(TableDescription description) => (description as FeatureClassDescription)?.ShapeDescription.GeometryType switch
        {
            GeometryType.Polyline => [LengthField],
            GeometryType.Polygon => [LengthField, AreaField],
            _ => []
        };
    }
}
