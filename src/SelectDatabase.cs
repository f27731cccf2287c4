using Seldanix.GISquirrel.Pro.Controls;
using Seldanix.GISquirrel.Pro.Db;
using System.Windows;

namespace Seldanix.GISquirrel.Pro
{
    /// <summary>
    /// Asks for a database connection: its database type, then the connection window of that type.
    /// </summary>
    internal static class SelectDatabase
    {
        #region Methods

        /// <summary>
        /// Asks for the database type, then for a connection of that type.
        /// </summary>
        /// <param name="owner">The window asking; null for ArcGIS Pro's main window.</param>
        /// <returns>The connection file saved, or null if cancelled.</returns>
        internal static ConnectionFile? GetDatabaseConnection(Window? owner)
        {
            SelectDatabaseTypeWindow window = new SelectDatabaseTypeWindow { Title = Db.Properties.Resources.ApplicationName, Owner = owner ?? Application.Current.MainWindow };
            window.ComboBoxDatabaseType.ItemsSource = ConnectionFile.DatabaseTypeFullnames;
            window.ComboBoxDatabaseType.DisplayMemberPath = "Value";
            window.ComboBoxDatabaseType.SelectedValuePath = "Key";
            window.ComboBoxDatabaseType.SelectedValue = Enum.TryParse(Db.Properties.Settings.Default.LastUsedDatabaseType, out DatabaseType lastUsed) ? lastUsed : DatabaseType.Mssql;
            window.ButtonOk.Click += (s, e) => window.DialogResult = true;
            return window.ShowDialog() == true && window.ComboBoxDatabaseType.SelectedValue is DatabaseType databaseType
                ? EditConnection(databaseType, null, owner)
                : null;
        }

        /// <summary>
        /// Shows the connection window of the database type; on OK it saves the connection file.
        /// </summary>
        /// <param name="connectionFile">The connection to edit; null for a new one.</param>
        /// <returns>The connection file saved, or null if cancelled.</returns>
        internal static ConnectionFile? EditConnection(DatabaseType databaseType, ConnectionFile? connectionFile, Window? owner = null)
        {
            ConnectionFile? result = null;
            GISquirrelWindow window = databaseType == DatabaseType.Pgsql ? new ConnectionWindowPgsql() : new ConnectionWindowMssql();
            window.Owner = owner ?? Application.Current.MainWindow;
            ConnectionViewModelMssql.CloseWindowEventHandler handler = file =>
            {
                result = file;
                window.Close();
            };
            ViewModelBase viewModel;
            if (databaseType == DatabaseType.Pgsql)
            {
                ConnectionViewModelPgsql pgsql = new ConnectionViewModelPgsql(connectionFile);
                pgsql.CloseWindowEvent += handler;
                viewModel = pgsql;
            }
            else
            {
                ConnectionViewModelMssql mssql = connectionFile is null ? new ConnectionViewModelMssql() : new ConnectionViewModelMssql(connectionFile);
                mssql.CloseWindowEvent += handler;
                viewModel = mssql;
            }
            window.DataContext = viewModel;
            window.ShowDialog();
            viewModel.Dispose();
            return result;
        }

        #endregion
    }
}
