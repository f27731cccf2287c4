/*
 * Preloads the native File Geodatabase API libraries once per AppDomain, then offers helpers that
 * create, open or delete a .gdb folder and copy a Pro feature layer's schema into a new table in
 * one. The static constructor runs before any member of the class is first used, and it swallows
 * every error, so IsFileGdbApiLoaded is how callers learn whether the managed wrapper assembly is
 * present. CloneFeatureClass opens or creates the target through CreateFileGdb and reads the
 * template layer on the QueuedTask. It maps each field with ToFgdbApiFieldType and the shape with
 * ToFgdbApiGeometryType, then creates the table. Most failures come back as null or false rather
 * than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Reflection;
using System.Runtime.InteropServices;

using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using Seldanix.GISquirrel.Pro.Db;
using ArcGIS.Desktop.Mapping;
using Esri.FileGDB;
using FieldType = Esri.FileGDB.FieldType;
using GeometryType = Esri.FileGDB.GeometryType;

namespace Seldanix.GISquirrel.Pro
{
    internal static class FileGdbUtilityClass
    {
        #region One-time library loading hacking

        // Path to the FGDB API binaries
        private const string _fileGeoDbSubDir = @"FileGdbApi";
        // Esri Assembly
        private const string _fileGeoDbApiAss = @"Esri.FileGDBAPI.dll";
        // FGDBAPI assembly
        private const string _fileGeoDbApiLib = @"FileGDBAPI.dll";
        /// <summary>
        /// The C++ runtime libraries come from the same subfolder and are loaded before
        /// FileGDBAPI.dll, so that its imports of these module names can bind to copies already in
        /// the process.
        /// </summary>
        private const string _vcpLib = @"msvcp140.dll";
        private const string _vcRuntimeLib = @"vcruntime140.dll";

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report why a load failed.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string libname);

        /// <summary>
        /// Loads one native DLL by absolute path. It throws FileNotFoundException when the file is
        /// absent, and a plain Exception carrying the Win32 error code when LoadLibrary returns a
        /// null handle. The static constructor catches both.
        /// </summary>
        private static void LoadNativeAssembly(string nativeBinaryPath, string assemblyName)
        {
            var architectureSpecificPath = Path.Combine(nativeBinaryPath, assemblyName);
            if (File.Exists(architectureSpecificPath))
            {
                if (LoadLibrary(architectureSpecificPath) == IntPtr.Zero)
                {
                    throw new Exception($@"Error loading {assemblyName} (ErrorCode: {Marshal.GetLastWin32Error()})");
                }
            }
            else
            {
                throw new FileNotFoundException(@"Failed to load native library.", architectureSpecificPath);
            }
        }

        /// <summary>
        /// Skips all work when an assembly whose name starts with Esri.FileGDBAPI is already in the
        /// AppDomain. Otherwise it loads the two runtime libraries, then the API library, and only
        /// then the managed wrapper, so the wrapper finds its native module already loaded. Any
        /// exception is discarded, and the only later sign of a failed preload is
        /// IsFileGdbApiLoaded returning false or later API calls failing.
        /// </summary>
        static FileGdbUtilityClass()
        {
            // This defends against the case that the add-in is unloaded & reloaded, 
            // which will otherwise cause a crash because the FGDBAPI DLLs have already been loaded once.
            try
            {
                // Check if the FGDBAPI has already been loaded in another iteration of the add-in
                if (AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName.StartsWith(@"Esri.FileGDBAPI")) == null)
                {
                    // Get directory of the current module
                    string currentModuleDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

                    // Check whether FGDB API binary is available.  Note: the Esri .dll must be available to preload libraries.
                    var esriApiFilePath = Path.Combine(currentModuleDir, _fileGeoDbApiAss);
                    // If the managed wrapper does not sit beside the executing assembly, nothing
                    // is preloaded at all.
                    if (File.Exists(esriApiFilePath))
                    {
                        // Preload FGDB binary libraries
                        var nativeBinaryPath = Path.Combine(currentModuleDir, _fileGeoDbSubDir);

                        LoadNativeAssembly(nativeBinaryPath, _vcpLib);
                        LoadNativeAssembly(nativeBinaryPath, _vcRuntimeLib);
                        LoadNativeAssembly(nativeBinaryPath, _fileGeoDbApiLib);

                        // Make sure Esri .dll is loaded
                        Assembly.Load(AssemblyName.GetAssemblyName(esriApiFilePath));
                    }
                }
            }
            catch (Exception) { }
        }
        #endregion One-time library loading hacking

        /// <summary>
        /// Uses the same name-prefix scan over loaded assemblies as the static constructor's guard.
        /// </summary>
        internal static bool IsFileGdbApiLoaded()
        {
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName.StartsWith(@"Esri.FileGDBAPI")) != null;
        }

        /// <summary>
        /// Returns null when the name is empty, the parent directory is missing or any API call
        /// throws. A name without the .gdb extension gets it, so "roads" and "roads.shp" both
        /// become "roads.gdb". Without overwrite, an existing folder is opened and a missing one is
        /// created.
        /// </summary>
        internal static Esri.FileGDB.Geodatabase CreateFileGdb(string fGdbPath, string fGdbName, bool overwrite = false)
        {
            if (!string.IsNullOrEmpty(fGdbName) && Directory.Exists(fGdbPath))
            {
                try
                {
                    // The comparison ignores case, so a name already ending in ".GDB" keeps its
                    // spelling.
                    if (0 != string.Compare(Path.GetExtension(fGdbName), @".gdb", StringComparison.InvariantCultureIgnoreCase))
                    { fGdbName = Path.ChangeExtension(fGdbName, (@"gdb")); }
                    // Backslashes become forward slashes, e.g. C:\data plus roads.gdb gives
                    // C:/data/roads.gdb.
                    string sFullPath = Path.Combine(fGdbPath, fGdbName).Replace('\\', '/');
                    if (overwrite)
                    {
                        if (Directory.Exists(sFullPath))
                        {
                            // A failed delete is ignored, and Create below still runs against the
                            // same path.
                            try { Esri.FileGDB.Geodatabase.Delete(sFullPath); }
                            catch { }
                        }
                        return Esri.FileGDB.Geodatabase.Create(sFullPath);
                    }
                    else
                    {
                        if (Directory.Exists(sFullPath))
                        { return Esri.FileGDB.Geodatabase.Open(sFullPath); }
                        return Esri.FileGDB.Geodatabase.Create(sFullPath);
                    }
                }
                catch (Exception) { };
            }
            return null;
        }

        /// <summary>
        /// Returns true only when the resolved folder exists and the API Delete call does not
        /// throw. The extension is forced on the combined path, e.g. C:\data plus roads gives
        /// C:\data\roads.gdb, and backslashes are passed on unchanged.
        /// </summary>
        internal static bool DeleteFileGdb(string fGdbPath, string fGdbName=null)
        {
            if (!String.IsNullOrEmpty(fGdbPath))
            {
                if (!string.IsNullOrEmpty(fGdbName))
                { fGdbPath = Path.Combine(fGdbPath, fGdbName); }
                if (0 != string.Compare(Path.GetExtension(fGdbPath), ".gdb", StringComparison.InvariantCultureIgnoreCase))
                { fGdbPath = Path.ChangeExtension(fGdbPath, (@"gdb")); }
                if (Directory.Exists(fGdbPath))
                {
                    try { Esri.FileGDB.Geodatabase.Delete(fGdbPath); return true; }
                    catch (Exception) { };
                }
            }
            return false;
        }

        /// <summary>
        /// Returns "&lt;gdb path&gt;/&lt;class name&gt;" on success. It returns null when the
        /// template cannot be described, the .gdb cannot be opened or created, or anything throws.
        /// The template is read inside QueuedTask.Run because Pro data access must run on its main
        /// CIM thread.
        /// </summary>
        internal static async Task<string> CloneFeatureClass(this FeatureLayer templateLayer, string fGdbPath, string fGdbName)
        {
            try
            {
                // Open the .gdb, creating it if it doesn't exist.
                using (Esri.FileGDB.Geodatabase fgdb = FileGdbUtilityClass.CreateFileGdb(fGdbPath, fGdbName))
                {
                    // This one SpatialReference object is filled once and shared by every geometry
                    // field's GeometryDef built below.
                    using (var spatRef = new Esri.FileGDB.SpatialReference())
                    {
                        using (var geomDef = new Esri.FileGDB.GeometryDef())
                        {
                            if (null != fgdb)
                            {
                                List<FieldDef> fieldDefs = new List<FieldDef> { };
                                try
                                {
                                    // Rebuilds the same forward-slash path that CreateFileGdb
                                    // used, so it can be returned to the caller.
                                    string fGdbFullPath = Path.Combine(fGdbPath, 0 != string.Compare(Path.GetExtension(fGdbName), @".gdb", StringComparison.InvariantCultureIgnoreCase) ? Path.ChangeExtension(fGdbName, @"gdb") : fGdbName).Replace('\\', '/');
                                    {
                                        bool hasM = false, hasZ = false;
                                        string fClassName = null;
                                        IReadOnlyList<ArcGIS.Core.Data.Field> fields = null;
                                        ArcGIS.Core.Geometry.SpatialReference templateSpatRef = null;
                                        // Get field info
                                        if (await QueuedTask.Run(() =>
                                        {
                                            return templateLayer.DescribeFeatureClass(out fClassName, out fields, out templateSpatRef, out hasM, out hasZ);
                                        }))
                                        {
                                            // Looks up the API's spatial reference by the
                                            // template's WKID and copies its WKT text and
                                            // authority SRID.
                                            using(Esri.FileGDB.SpatialReferenceInfo spatInfo = Esri.FileGDB.SpatialReferenceInfo.FindSpatialReferenceBySRID(templateSpatRef.Wkid))
                                            {
                                                spatRef.spatialReferenceText = spatInfo.srtext;
                                                spatRef.spatialReferenceID = spatInfo.auth_srid;
                                            }
                                            // Each template field is copied with its alias,
                                            // nullability, length, name and mapped type, including
                                            // the object-ID and geometry fields.
                                            foreach (var f in fields)
                                            {
                                                FieldDef fDef = new FieldDef
                                                {
                                                    Alias = f.AliasName,
                                                    IsNullable = f.IsNullable,
                                                    Length = f.Length,
                                                    Name = f.Name,
                                                    Type = ToFgdbApiFieldType(f.FieldType)
                                                };
                                                // Only the geometry field gets a GeometryDef. Its
                                                // type comes from the layer's ShapeType, and its M
                                                // and Z flags come from the describe step.
                                                if (ArcGIS.Core.Data.FieldType.Geometry == f.FieldType)
                                                {
                                                    fDef.geometryDef = new Esri.FileGDB.GeometryDef
                                                    {
                                                        geometryType = ToFgdbApiGeometryType(templateLayer.ShapeType),
                                                        HasM = hasM,
                                                        HasZ = hasZ,
                                                        spatialReference = spatRef
                                                    };
                                                }
                                                fieldDefs.Add(fDef);
                                            }

                                            // Create feature class
                                            using (Esri.FileGDB.Table fClass = fgdb.CreateTable(fClassName, fieldDefs.ToArray(), @"DEFAULTS"))
                                            {
                                                if (null != fClass)
                                                { fClass.Close(); }
                                            }
                                            // For example C:/data/out.gdb plus Parcels returns
                                            // C:/data/out.gdb/Parcels.
                                            return (fGdbFullPath + @"/" + fClassName);
                                        }
                                    }
                                }
                                finally
                                {
                                    // Runs on both the success and the failure path. It closes the
                                    // geodatabase and disposes each FieldDef, taking them from the
                                    // front until the list is empty.
                                    fgdb.Close();
                                    while (fieldDefs?.Any() == true)
                                    {
                                        fieldDefs[0].Dispose();
                                        fieldDefs.RemoveAt(0);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception) { };
            return null;
        }

        /// <summary>
        /// Only point, multipoint, polyline and polygon map across. Any other shape type, such as
        /// multipatch, yields GeometryType.Null.
        /// </summary>
        internal static Esri.FileGDB.GeometryType ToFgdbApiGeometryType(this ArcGIS.Core.CIM.esriGeometryType shapeType)
        {
            switch (shapeType)
            {
                case ArcGIS.Core.CIM.esriGeometryType.esriGeometryPoint: return Esri.FileGDB.GeometryType.Point;
                case ArcGIS.Core.CIM.esriGeometryType.esriGeometryMultipoint: return Esri.FileGDB.GeometryType.Multipoint;
                case ArcGIS.Core.CIM.esriGeometryType.esriGeometryPolyline: return Esri.FileGDB.GeometryType.Polyline;
                case ArcGIS.Core.CIM.esriGeometryType.esriGeometryPolygon: return Esri.FileGDB.GeometryType.Polygon;
                default: return Esri.FileGDB.GeometryType.Null;
            }
        }

        /// <summary>
        /// Field types not listed here fall back to String.
        /// </summary>
        internal static Esri.FileGDB.FieldType ToFgdbApiFieldType(this ArcGIS.Core.Data.FieldType fType)
        {
            switch (fType)
            {
                case ArcGIS.Core.Data.FieldType.SmallInteger: return Esri.FileGDB.FieldType.SmallInteger;
                case ArcGIS.Core.Data.FieldType.Integer: return Esri.FileGDB.FieldType.Integer;
                case ArcGIS.Core.Data.FieldType.Single: return Esri.FileGDB.FieldType.Single;
                case ArcGIS.Core.Data.FieldType.Double: return Esri.FileGDB.FieldType.Double;
                case ArcGIS.Core.Data.FieldType.String: return Esri.FileGDB.FieldType.String;
                case ArcGIS.Core.Data.FieldType.Date: return Esri.FileGDB.FieldType.Date;
                case ArcGIS.Core.Data.FieldType.OID: return Esri.FileGDB.FieldType.OID;
                case ArcGIS.Core.Data.FieldType.Geometry: return Esri.FileGDB.FieldType.Geometry;
                case ArcGIS.Core.Data.FieldType.Blob: return Esri.FileGDB.FieldType.Blob;
                case ArcGIS.Core.Data.FieldType.Raster: return Esri.FileGDB.FieldType.Raster;
                case ArcGIS.Core.Data.FieldType.GUID: return Esri.FileGDB.FieldType.GUID;
                case ArcGIS.Core.Data.FieldType.GlobalID: return Esri.FileGDB.FieldType.GlobalID;
                case ArcGIS.Core.Data.FieldType.XML: return Esri.FileGDB.FieldType.XML;
                default: return Esri.FileGDB.FieldType.String;
            }
        }
    }
}
