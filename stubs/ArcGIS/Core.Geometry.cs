// Stand-in for the ArcGIS Pro SDK (the host program), written from GISquirrel's callers: geometry, handed on to NetTopologySuite.
using NetTopologySuite.IO;
using Nts = NetTopologySuite.Geometries;

namespace ArcGIS.Core.Geometry
{
    /// <summary>Geometry types.</summary>
    public enum GeometryType
    {
        Unknown, Point, Envelope, Multipoint, Polyline, Polygon
    }

    /// <summary>Filters for the predefined coordinate system list.</summary>
    [Flags]
    public enum CoordinateSystemFilter
    {
        GeographicCoordinateSystem = 1, ProjectedCoordinateSystem = 2
    }

    /// <summary>WKB export options.</summary>
    [Flags]
    public enum WkbExportFlags
    {
        WkbExportDefaults = 0, WkbExportStripZs = 1, WkbExportStripMs = 2
    }

    /// <summary>WKB import options.</summary>
    public enum WkbImportFlags
    {
        WkbImportDefaults = 0
    }

    /// <summary>WKT export options.</summary>
    [Flags]
    public enum WktExportFlags
    {
        WktExportDefaults = 0, WktExportStripZs = 1, WktExportStripMs = 2
    }

    /// <summary>A coordinate system, known by its well-known id (0: unknown).</summary>
    public sealed class SpatialReference
    {
        internal SpatialReference(int wkid)
        {
            Wkid = wkid;
        }

        public int Wkid { get; }

        /// <summary>
        /// In this stub the name is "Unknown" or "WKID" followed by the number; in ArcGIS Pro, Name
        /// gives the coordinate system's own name.
        /// </summary>
        public string Name => IsUnknown ? "Unknown" : $"WKID {Wkid}";

        public bool IsUnknown => Wkid == 0;

        /// <summary>
        /// In this stub the tolerance is fixed at 0.001 for every coordinate system; in ArcGIS Pro
        /// it depends on the spatial reference and its units.
        /// </summary>
        public double XYTolerance => 0.001;

        public bool IsEqual(SpatialReference other, bool ignoreUnknown = false) => other != null && other.Wkid == Wkid;
    }

    /// <summary>Creates spatial references.</summary>
    public static class SpatialReferenceBuilder
    {
        /// <summary>
        /// This stub accepts any number, including 0, without a check; ArcGIS Pro throws for a WKID
        /// it does not know.
        /// </summary>
        public static SpatialReference CreateSpatialReference(int wkid) => new(wkid);
    }

    /// <summary>An entry of the predefined coordinate system list.</summary>
    public sealed class CoordinateSystemListEntry
    {
        private CoordinateSystemListEntry()
        {
        }

        public int Wkid { get; }
    }

    /// <summary>Base of geometries; wraps a NetTopologySuite geometry.</summary>
    public abstract class Geometry
    {
        private protected Geometry(Nts.Geometry nts, SpatialReference spatialReference)
        {
            NtsGeometry = nts;
            SpatialReference = spatialReference;
        }

        internal Nts.Geometry NtsGeometry { get; }

        public SpatialReference SpatialReference { get; }

        public abstract GeometryType GeometryType { get; }

        public bool IsEmpty => NtsGeometry.IsEmpty;

        /// <summary>
        /// In this stub HasZ and HasM follow whether the first coordinate has a value that is not
        /// NaN, and an empty geometry gives false; in ArcGIS Pro they report whether the geometry
        /// is Z-aware or M-aware.
        /// </summary>
        public bool HasZ => !NtsGeometry.IsEmpty && !double.IsNaN(NtsGeometry.Coordinate.Z);

        public bool HasM => !NtsGeometry.IsEmpty && !double.IsNaN(NtsGeometry.Coordinate.M);

        public Envelope Extent => new(NtsGeometry.EnvelopeInternal, SpatialReference);

        internal static Geometry Wrap(Nts.Geometry nts, SpatialReference sr) => nts switch
        {
            Nts.Point p => new MapPoint(p, sr),
            Nts.MultiPoint => new Multipoint(nts, sr),
            Nts.LineString or Nts.MultiLineString => new Polyline(nts, sr),
            Nts.Polygon or Nts.MultiPolygon => new Polygon(nts, sr),
            _ => throw new NotSupportedException($"Geometry type {nts.GeometryType} is not supported.")
        };
    }

    /// <summary>A point.</summary>
    public sealed class MapPoint : Geometry
    {
        internal MapPoint(Nts.Point point, SpatialReference sr) : base(point, sr)
        {
        }

        public override GeometryType GeometryType => GeometryType.Point;

        public double Z => ((Nts.Point)NtsGeometry).Z;
    }

    /// <summary>A set of points.</summary>
    public sealed class Multipoint : Geometry
    {
        internal Multipoint(Nts.Geometry nts, SpatialReference sr) : base(nts, sr)
        {
        }

        public override GeometryType GeometryType => GeometryType.Multipoint;
    }

    /// <summary>Base of polylines and polygons.</summary>
    public abstract class Multipart : Geometry
    {
        private protected Multipart(Nts.Geometry nts, SpatialReference sr) : base(nts, sr)
        {
        }

        /// <summary>Length, or perimeter of a polygon.</summary>
        public double Length => NtsGeometry.Length;

        /// <summary>Always false: NetTopologySuite geometries have straight segments only.</summary>
        public bool HasCurves => false;
    }

    /// <summary>A line of one or more parts.</summary>
    public sealed class Polyline : Multipart
    {
        internal Polyline(Nts.Geometry nts, SpatialReference sr) : base(nts, sr)
        {
        }

        public override GeometryType GeometryType => GeometryType.Polyline;
    }

    /// <summary>An area of one or more rings.</summary>
    public sealed class Polygon : Multipart
    {
        internal Polygon(Nts.Geometry nts, SpatialReference sr) : base(nts, sr)
        {
        }

        public override GeometryType GeometryType => GeometryType.Polygon;

        public double Area => NtsGeometry.Area;
    }

    /// <summary>An axis-aligned rectangle.</summary>
    public sealed class Envelope : Geometry
    {
        private readonly Nts.Envelope _envelope;

        internal Envelope(Nts.Envelope envelope, SpatialReference sr) : base(Nts.GeometryFactory.Default.ToGeometry(envelope), sr)
        {
            _envelope = envelope;
        }

        public override GeometryType GeometryType => GeometryType.Envelope;

        public double XMin => _envelope.MinX;

        public double YMin => _envelope.MinY;

        public double XMax => _envelope.MaxX;

        public double YMax => _envelope.MaxY;

        public new bool IsEmpty => _envelope.IsNull;

        public Envelope Union(Envelope other)
        {
            var union = new Nts.Envelope(_envelope);
            union.ExpandToInclude(other._envelope);
            return new Envelope(union, SpatialReference);
        }
    }

    /// <summary>Creates points.</summary>
    public static class MapPointBuilderEx
    {
        public static MapPoint CreateMapPoint(double x, double y, SpatialReference spatialReference = null)
            => new(Nts.GeometryFactory.Default.CreatePoint(new Nts.Coordinate(x, y)), spatialReference);
    }

    /// <summary>Creates polylines.</summary>
    public static class PolylineBuilderEx
    {
        public static Polyline CreatePolyline(IEnumerable<MapPoint> points, SpatialReference spatialReference = null)
            => new(Nts.GeometryFactory.Default.CreateLineString(points.Select(p => p.NtsGeometry.Coordinate).ToArray()), spatialReference);
    }

    /// <summary>Creates polygons (the ring is closed when open).</summary>
    public static class PolygonBuilderEx
    {
        public static Polygon CreatePolygon(IEnumerable<MapPoint> points, SpatialReference spatialReference = null)
        {
            var ring = points.Select(p => p.NtsGeometry.Coordinate).ToList();
            if (!ring[0].Equals2D(ring[^1]))
            {
                ring.Add(ring[0]);
            }
            return new(Nts.GeometryFactory.Default.CreatePolygon(ring.ToArray()), spatialReference);
        }
    }

    /// <summary>Creates envelopes.</summary>
    public sealed class EnvelopeBuilderEx(SpatialReference spatialReference)
    {
        /// <summary>The envelope built: empty, as nothing is added here.</summary>
        public Envelope ToGeometry() => new(new Nts.Envelope(), spatialReference);

        public static Envelope CreateEnvelope(double xMin, double yMin, double xMax, double yMax, SpatialReference spatialReference = null)
            => new(new Nts.Envelope(xMin, xMax, yMin, yMax), spatialReference);
    }

    /// <summary>Geometry operations.</summary>
    public sealed class GeometryEngine
    {
        private GeometryEngine()
        {
        }

        public static GeometryEngine Instance { get; } = new();

        /// <summary>The stand-in knows no predefined coordinate systems: always empty.</summary>
        public IReadOnlyList<CoordinateSystemListEntry> GetPredefinedCoordinateSystemList(CoordinateSystemFilter filter) => [];

        /// <summary>Returns the geometry as it is: it has no curves to densify.</summary>
        public Geometry DensifyByDeviation(Geometry geometry, double maxDeviation) => geometry;

        public byte[] ExportToWKB(WkbExportFlags exportFlags, Geometry geometry)
        {
            var z = geometry.HasZ && !exportFlags.HasFlag(WkbExportFlags.WkbExportStripZs);
            var m = geometry.HasM && !exportFlags.HasFlag(WkbExportFlags.WkbExportStripMs);
            return new WKBWriter(ByteOrder.LittleEndian, false, z, m).Write(geometry.NtsGeometry);
        }

        public Geometry ImportFromWKB(WkbImportFlags importFlags, byte[] buffer, SpatialReference spatialReference)
            => Geometry.Wrap(new WKBReader().Read(buffer), spatialReference);

        public string ExportToWKT(WktExportFlags exportFlags, Geometry geometry)
        {
            var ordinates = Nts.Ordinates.XY;
            if (geometry.HasZ && !exportFlags.HasFlag(WktExportFlags.WktExportStripZs))
            {
                ordinates |= Nts.Ordinates.Z;
            }
            if (geometry.HasM && !exportFlags.HasFlag(WktExportFlags.WktExportStripMs))
            {
                ordinates |= Nts.Ordinates.M;
            }
            return new WKTWriter(4) { OutputOrdinates = ordinates }.Write(geometry.NtsGeometry);
        }
    }
}

namespace ArcGIS.Core.CIM
{
    /// <summary>Geometry types of a feature layer.</summary>
    public enum esriGeometryType
    {
        esriGeometryNull, esriGeometryPoint, esriGeometryMultipoint, esriGeometryPolyline, esriGeometryPolygon
    }

    /// <summary>Base of layer renderers.</summary>
    public abstract class CIMRenderer
    {
    }
}

namespace ArcGIS.Core.Internal.CIM
{
    /// <summary>A CIM spatial reference.</summary>
    public abstract class SpatialReference
    {
    }

    /// <summary>The unknown coordinate system.</summary>
    public sealed class UnknownCoordinateSystem : SpatialReference
    {
    }

    /// <summary>Converts CIM geometry objects (name as the SDK spells it).</summary>
    public static class CIMGeomertyHelper
    {
        /// <summary>The stand-in knows only the unknown coordinate system (WKID 0).</summary>
        public static Geometry.SpatialReference ToCoreSpatialReference(SpatialReference spatialReference) => Geometry.SpatialReferenceBuilder.CreateSpatialReference(0);
    }
}

namespace ArcGIS.Core.Events
{
    /// <summary>Identifies an event subscription.</summary>
    public sealed class SubscriptionToken
    {
        internal SubscriptionToken()
        {
        }
    }
}
