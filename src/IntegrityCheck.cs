/*
 * Check runs synchronously, using one database object from DbFactory to test each feature class's
 * table existence, columns, geometry type and SRID, and adds one formatted message per problem.
 * PerformIntegrityCheck runs Check on a thread-pool thread and then shows the result in a modal
 * message window. For each feature class, a missing table ends its checks, id column problems
 * don't, and a missing or non-geometry geometry column skips the type and SRID checks.
 */
using ArcGIS.Core.Geometry;
using Seldanix.GISquirrel.Pro.Db;
using Seldanix.GISquirrel.Pro.Db.Properties;

namespace Seldanix.GISquirrel.Pro
{
    /// <summary>
    /// Checks feature classes against their database: table or view, id and geometry columns, geometry type and SRID.
    /// </summary>
    public class IntegrityCheck
    {
        #region Public Methods

        /// <summary>
        /// Checks the feature classes and shows the findings in a message window.
        /// </summary>
        public async Task PerformIntegrityCheck(ConnectionFile cf, IEnumerable<GISquirrelTableInfo> featureClasses)
        {
            // Enumerated once, before the background thread starts, so the count in the
            // no-problems message matches the items checked.
            List<GISquirrelTableInfo> list = featureClasses.ToList();
            List<string> findings = await Task.Run(() => Check(cf, list));

            MessageWindow window = new MessageWindow();
            MessageViewModel viewModel = new MessageViewModel(Resources.WindowTitleIntegrityCheck,
                findings.Count > 0 ? string.Join(Environment.NewLine, findings) : string.Format(Resources.IntegrityCheckNoProblems, list.Count));
            viewModel.CloseWindow += (s, e) => window.Close();
            window.DataContext = viewModel;
            // ShowDialog blocks until the window closes, and only then is the view model disposed.
            window.ShowDialog();
            viewModel.Dispose();
        }

        /// <summary>
        /// The problems found, one line each, naming the feature class; empty if there are none.
        /// </summary>
        public static List<string> Check(ConnectionFile cf, IEnumerable<GISquirrelTableInfo> featureClasses)
        {
            IDatabase db = DbFactory.CreateDb(cf)!;
            List<string> findings = new List<string>();
            foreach (GISquirrelTableInfo fc in featureClasses)
            {
                string schema = fc.DataSourceSchema!, table = fc.DataSource!, name = db.QualifyTableName(schema, table, false);
                if (!db.ObjectExists(ObjectTypes.Table, schema, table))
                {
                    findings.Add(string.Format(Resources.IntegrityCheckNoTable, fc.Name, name));
                    continue;
                }

                List<ColumnInfo> columns = db.GetColumns(schema, table);
                // Names are compared with ==, which is ordinal and case-sensitive, so a stored
                // name that differs only in case is reported as missing.
                ColumnInfo? id = columns.FirstOrDefault(c => c.ColumnName == fc.IdColumn);
                if (id is null)
                {
                    findings.Add(string.Format(Resources.IntegrityCheckNoIdColumn, fc.Name, name, fc.IdColumn));
                }
                else if (id.SpecialColumn != SpecialColumn.Identity)
                {
                    findings.Add(string.Format(Resources.IntegrityCheckIdColumnNotUnique, fc.Name, fc.IdColumn, name));
                }

                // A feature class without geometry column is a table
                if (string.IsNullOrEmpty(fc.GeometryColumn))
                {
                    continue;
                }
                if (columns.FirstOrDefault(c => c.ColumnName == fc.GeometryColumn)?.SpecialColumn != SpecialColumn.Geometry)
                {
                    findings.Add(string.Format(Resources.IntegrityCheckNoGeometryColumn, fc.Name, name, fc.GeometryColumn));
                    continue;
                }

                // Unknown and 0 (mixed, or no rows to tell) are not compared
                string column = fc.GeometryColumn;
                // column is passed by ref, and whatever TableGeometryType leaves in it is what
                // TableSrid receives.
                GeometryType type = db.TableGeometryType(table, ref column, schema);
                if (type != GeometryType.Unknown && type != fc.GeometryType)
                {
                    findings.Add(string.Format(Resources.IntegrityCheckGeometryTypeMismatch, fc.Name, name, type, fc.GeometryType));
                }
                int? srid = db.TableSrid(table, ref column, schema);
                // The pattern skips a null SRID as well as zero or negative ones; a table SRID of
                // 4326 against a feature class's 3857 is reported.
                if (srid is > 0 && srid != fc.Srid)
                {
                    findings.Add(string.Format(Resources.IntegrityCheckSridMismatch, fc.Name, name, srid, fc.Srid));
                }
            }
            return findings;
        }

        #endregion Public Methods
    }
}
