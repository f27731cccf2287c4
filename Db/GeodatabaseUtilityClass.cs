using System.Text.RegularExpressions;
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.DDL;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;

namespace Seldanix.GISquirrel.Pro.Db
{
    /// <summary>
    /// Copies feature classes and their features into a geodatabase (the edit workspace).
    /// </summary>
    public static class GeodatabaseUtilityClass
    {
        #region Public Methods

        /// <summary>
        /// Creates an empty feature class like the layer's, without the excluded fields (case-insensitive) and those the geodatabase maintains
        /// (not editable: length, area, global id), its fields taking the domains of their names.
        /// </summary>
        /// <returns>The new feature class's name: the layer's feature class name made unique; null if it couldn't be created.</returns>
        public static Task<string?> CloneFeatureClass(FeatureLayer layer, Geodatabase gdb, HashSet<string> excludedFields, Dictionary<string, DomainDescription>? domains)
        {
            // Geodatabase, schema and layer calls in ArcGIS Pro must run on the queued worker
            // thread, so the whole body runs inside QueuedTask.Run.
            return QueuedTask.Run(() =>
            {
                try
                {
                    using FeatureClass featureClass = layer.GetFeatureClass();
                    using FeatureClassDefinition definition = featureClass.GetDefinition();
                    List<FieldDescription> fields = [];
                    // The new feature class makes its own object id and shape fields from the
                    // shape description. Fields the geodatabase maintains are not editable.
                    // Excluded names match in any case.
                    foreach (Field field in definition.GetFields().Where(f => f.FieldType is not (FieldType.OID or FieldType.Geometry) && f.IsEditable
                        && !excludedFields.Contains(f.Name, StringComparer.OrdinalIgnoreCase)))
                    {
                        FieldDescription description = new(field);
                        // A domain is set only when one is found under the field's name and has
                        // the field's type. A domain of another type is skipped rather than set.
                        if (domains?.TryGetValue(field.Name, out DomainDescription? domain) == true && domain.FieldType == field.FieldType)
                        {
                            description.SetDomainDescription(domain);
                        }
                        fields.Add(description);
                    }
                    // Keeps the part after the last dot and turns every non-word character into an
                    // underscore, so "owner.my-roads" becomes "my_roads".
                    string baseName = Regex.Replace(featureClass.GetName().Split('.').Last(), @"\W", "_");
                    // Names must start with a letter, so "2020_roads" becomes "fc_2020_roads". An
                    // empty base name throws here, and the method returns null.
                    baseName = char.IsLetter(baseName[0]) ? baseName : $"fc_{baseName}";
                    string name = baseName;
                    // Appends _1, _2 and so on until no dataset opens under the name: roads,
                    // roads_1, roads_2.
                    for (int i = 1; Exists(gdb, name); i++)
                    {
                        name = $"{baseName}_{i}";
                    }
                    SchemaBuilder builder = new(gdb);
                    builder.Create(new FeatureClassDescription(name, fields,
                        new ShapeDescription(definition.GetShapeType(), definition.GetSpatialReference()) { HasZ = definition.HasZ(), HasM = definition.HasM() }));
                    // A failed build yields null, the same as any exception.
                    return builder.Build() ? name : null;
                }
                catch (Exception)
                {
                    return null;
                }
            });
        }

        /// <summary>
        /// Copies the layer's selected features into the feature class.
        /// </summary>
        /// <returns>The new object id of each copied feature by its original object id.</returns>
        public static Task<Dictionary<long, long>> ExportSelectedFeaturesToFgdb(FeatureLayer layer, Geodatabase gdb, string featureClassName, bool copyAttributes, bool copyShapes)
        {
            return QueuedTask.Run(() =>
            {
                using Selection selection = layer.GetSelection();
                using RowCursor cursor = selection.Search(null, false);
                // Non-recycling rows keep each feature valid while its values are read.
                return Export(cursor, gdb, featureClassName, copyAttributes, copyShapes);
            });
        }

        /// <summary>
        /// Copies all features of the layer's feature class into the feature class.
        /// </summary>
        /// <returns>The new object id of each copied feature by its original object id.</returns>
        public static Task<Dictionary<long, long>> ExportAllFeaturesToFgdb(FeatureLayer layer, Geodatabase gdb, string featureClassName, bool copyAttributes, bool copyShapes)
        {
            return QueuedTask.Run(() =>
            {
                using FeatureClass featureClass = layer.GetFeatureClass();
                using RowCursor cursor = featureClass.Search(null, false);
                return Export(cursor, gdb, featureClassName, copyAttributes, copyShapes);
            });
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Any failure to open the name counts as no dataset having it.
        /// </summary>
        private static bool Exists(Geodatabase gdb, string name)
        {
            try
            {
                gdb.OpenDataset<Table>(name).Dispose();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Copies the features of the cursor, the values of the editable fields of the same name and the shapes, as asked.
        /// </summary>
        private static Dictionary<long, long> Export(RowCursor cursor, Geodatabase gdb, string featureClassName, bool copyAttributes, bool copyShapes)
        {
            using FeatureClass target = gdb.OpenDataset<FeatureClass>(featureClassName);
            using FeatureClassDefinition definition = target.GetDefinition();
            int shapeIndex = definition.FindField(definition.GetShapeField());
            // Pairs each editable target field with the source field of the same name, by index,
            // and looks the indexes up once rather than per row. FindField gives -1 for a missing
            // source field, so target fields without a source keep their defaults.
            List<(int Target, int Source)> fields = copyAttributes
                ? definition.GetFields().Select((f, i) => (Field: f, Target: i)).Where(f => f.Field.FieldType is not (FieldType.OID or FieldType.Geometry) && f.Field.IsEditable)
                    .Select(f => (f.Target, Source: cursor.FindField(f.Field.Name))).Where(f => f.Source >= 0).ToList()
                : [];
            Dictionary<long, long> ids = [];
            while (cursor.MoveNext())
            {
                using Feature feature = (Feature)cursor.Current;
                using RowBuffer buffer = target.CreateRowBuffer();
                foreach ((int targetIndex, int sourceIndex) in fields)
                {
                    buffer[targetIndex] = feature[sourceIndex];
                }
                if (copyShapes)
                {
                    buffer[shapeIndex] = feature.GetShape();
                }
                using Feature created = target.CreateRow(buffer);
                // Maps the source object id to the new one, so callers can relate each copy back
                // to its original.
                ids[feature.GetObjectID()] = created.GetObjectID();
            }
            return ids;
        }

        #endregion Private Methods
    }
}
