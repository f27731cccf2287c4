// Stand-in for Esri.FileGDB, the .NET wrapper of Esri's native File Geodatabase API (Esri.FileGDBAPI.dll): the members
// FileGdbUtilityClass calls. It touches no files: opening or creating hands back an object, deleting does nothing.

namespace Esri.FileGDB
{
    /// <summary>Field types of a file geodatabase.</summary>
    public enum FieldType
    {
        SmallInteger, Integer, Single, Double, String, Date, OID, Geometry, Blob, Raster, GUID, GlobalID, XML
    }

    /// <summary>Geometry types of a file geodatabase.</summary>
    public enum GeometryType
    {
        Null, Point, Multipoint, Polyline, Polygon
    }

    /// <summary>A file geodatabase (.gdb folder).</summary>
    public class Geodatabase : IDisposable
    {
        private Geodatabase(string path)
        {
            Path = path;
        }

        /// <summary>The geodatabase's path.</summary>
        public string Path { get; }

        /// <summary>Creates the geodatabase at <paramref name="path"/>.</summary>
        public static Geodatabase Create(string path) => new Geodatabase(path);

        /// <summary>Opens the geodatabase at <paramref name="path"/>.</summary>
        public static Geodatabase Open(string path) => new Geodatabase(path);

        /// <summary>Deletes the geodatabase at <paramref name="path"/>.</summary>
        public static void Delete(string path)
        {
        }

        /// <summary>Creates a table named <paramref name="name"/> with these fields.</summary>
        public Table CreateTable(string name, FieldDef[] fieldDefs, string configKeyword) => new Table(name, fieldDefs);

        /// <summary>Closes the geodatabase.</summary>
        public void Close()
        {
        }

        /// <inheritdoc/>
        public void Dispose() => Close();
    }

    /// <summary>A table of a geodatabase.</summary>
    public class Table : IDisposable
    {
        internal Table(string name, FieldDef[] fieldDefs)
        {
            Name = name;
            FieldDefs = fieldDefs;
        }

        /// <summary>The table's name.</summary>
        public string Name { get; }

        /// <summary>The table's fields.</summary>
        public FieldDef[] FieldDefs { get; }

        /// <summary>Closes the table.</summary>
        public void Close()
        {
        }

        /// <inheritdoc/>
        public void Dispose() => Close();
    }

    /// <summary>The definition of a field.</summary>
    public class FieldDef : IDisposable
    {
        /// <summary>Field name.</summary>
        public string Name { get; set; }

        /// <summary>Field alias.</summary>
        public string Alias { get; set; }

        /// <summary>Field type.</summary>
        public FieldType Type { get; set; }

        /// <summary>Length of a text field.</summary>
        public int Length { get; set; }

        /// <summary>Whether the field takes nulls.</summary>
        public bool IsNullable { get; set; }

        /// <summary>Geometry definition of a geometry field.</summary>
        public GeometryDef geometryDef { get; set; }

        /// <inheritdoc/>
        public void Dispose()
        {
        }
    }

    /// <summary>The definition of a geometry field.</summary>
    public class GeometryDef : IDisposable
    {
        /// <summary>Geometry type.</summary>
        public GeometryType geometryType { get; set; }

        /// <summary>Whether geometries have M values.</summary>
        public bool HasM { get; set; }

        /// <summary>Whether geometries have Z values.</summary>
        public bool HasZ { get; set; }

        /// <summary>Spatial reference.</summary>
        public SpatialReference spatialReference { get; set; }

        /// <inheritdoc/>
        public void Dispose()
        {
        }
    }

    /// <summary>A spatial reference.</summary>
    public class SpatialReference : IDisposable
    {
        /// <summary>Well-known text.</summary>
        public string spatialReferenceText { get; set; }

        /// <summary>Spatial reference id (WKID).</summary>
        public int spatialReferenceID { get; set; }

        /// <inheritdoc/>
        public void Dispose()
        {
        }
    }

    /// <summary>An entry of the API's spatial reference catalogue.</summary>
    public class SpatialReferenceInfo : IDisposable
    {
        /// <summary>Well-known text (empty here: there is no catalogue).</summary>
        public string srtext { get; private set; } = string.Empty;

        /// <summary>Authority id (WKID).</summary>
        public int auth_srid { get; private set; }

        /// <summary>The entry for <paramref name="srid"/>.</summary>
        public static SpatialReferenceInfo FindSpatialReferenceBySRID(int srid) => new SpatialReferenceInfo { auth_srid = srid };

        /// <inheritdoc/>
        public void Dispose()
        {
        }
    }
}
