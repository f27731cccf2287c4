using System.Globalization;
using System.Windows;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using Seldanix.GISquirrel.Pro.Db.Properties;
using MessageBox = ArcGIS.Desktop.Framework.Dialogs.MessageBox;

namespace Seldanix.GISquirrel.Pro.Db
{
    /// <summary>
    /// Messages, progress and SQL helpers for working with ArcGIS Pro.
    /// </summary>
    public static class MapHelpers
    {
        #region Private Fields

        private static ProgressDialog? _progressDialog;

        #endregion Private Fields

        #region Messages

        /// <summary>
        /// Shows an error notification (toast).
        /// </summary>
        public static void ShowErrorToast(string message, string? title = null)
        {
            FrameworkApplication.AddNotification(new Notification
            {
                Title = title ?? Resources.ApplicationName,
                Message = message,
                ImageUrl = @"pack://application:,,,/ArcGIS.Desktop.Resources;component/Images/GenericError32.png"
            });
        }

        /// <summary>
        /// Shows the exception's message in an error message box.
        /// </summary>
        public static void ShowErrorMessage(this Exception ex, string? caption = null)
        {
            ex.Message.ShowMessageBox(caption, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Shows a message box; the caption defaults to the application name.
        /// </summary>
        public static MessageBoxResult ShowMessageBox(this string message, string? caption = null, MessageBoxButton button = MessageBoxButton.OK,
            MessageBoxImage icon = MessageBoxImage.None, MessageBoxResult defaultResult = MessageBoxResult.None, Window? owner = null)
        {
            return MessageBox.Show(message, caption ?? Resources.ApplicationName, button, icon, defaultResult, owner);
        }

        #endregion Messages

        #region Progress and panes

        public static void ShowProgressDialog(string message)
        {
            HideProgressDialog();
            _progressDialog = new ProgressDialog(message);
            _progressDialog.Show();
        }

        public static void HideProgressDialog()
        {
            _progressDialog?.Hide();
            _progressDialog?.Dispose();
            _progressDialog = null;
        }

        public static void ClosePane(string damlId)
        {
            FrameworkApplication.DockPaneManager.Find(damlId)?.Hide();
        }

        #endregion Progress and panes

        #region SQL and geometry

        /// <summary>
        /// Builds "field IN (values)" for the layer, the values quoted by the field's type.
        /// Without values it builds "field IS NULL".
        /// </summary>
        /// <param name="valuesAreExpressions">The values are SQL expressions: insert them unquoted.</param>
        /// <param name="negate">Build NOT IN / IS NOT NULL instead.</param>
        public static Task<string> BuildWhereClause(FeatureLayer layer, string fieldName, string[] values, bool valuesAreExpressions, bool negate)
        {
            return QueuedTask.Run(() =>
            {
                if (values.Length == 0)
                {
                    return $"{fieldName} IS {(negate ? "NOT " : "")}NULL";
                }
                using FeatureClass featureClass = layer.GetFeatureClass();
                FieldType type = featureClass.GetDefinition().GetFields().First(f => string.Equals(f.Name, fieldName, StringComparison.OrdinalIgnoreCase)).FieldType;
                SQLSyntax syntax = featureClass.GetDatastore().GetSQLSyntax();
                IEnumerable<string> list = valuesAreExpressions ? values : values.Select(v => QuoteValue(type, syntax, v));
                return $"{fieldName} {(negate ? "NOT " : "")}IN ({string.Join(", ", list)})";
            });
        }

        /// <summary>
        /// Writes the value as an SQL literal of the field type: numbers as they are, dates as 'yyyy-MM-dd HH:mm:ss',
        /// anything else as a quoted string.
        /// </summary>
        public static string QuoteValue(FieldType type, SQLSyntax syntax, string value)
        {
            switch (type)
            {
                case FieldType.SmallInteger:
                case FieldType.Integer:
                case FieldType.Single:
                case FieldType.Double:
                case FieldType.OID:
                    return value;
                case FieldType.Date when DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime date):
                    return $"'{date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)}'";
                default:
                    return $"'{value.Replace("'", "''")}'";
            }
        }

        /// <summary>
        /// Replaces the curves of the geometry by straight segments; other geometries are returned as they are.
        /// </summary>
        public static Geometry DensifyCurves(Geometry geometry)
        {
            return geometry is Multipart { HasCurves: true }
                ? GeometryEngine.Instance.DensifyByDeviation(geometry, geometry.SpatialReference?.XYTolerance ?? 0.001)
                : geometry;
        }

        #endregion SQL and geometry
    }
}
