/*
 * Fills the SQL Server window's database list by reading the user databases the login can open
 * from the server's master database. It needs a server in the connection file and shows the wait
 * cursor while the query runs.
 */
using Seldanix.GISquirrel.Pro.Db;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace Seldanix.GISquirrel.Pro
{
    internal partial class ConnectionViewModelMssql
    {

        #region Methods

        /// <summary>
        /// Fills the database list with the user databases of the server that the user may access.
        /// </summary>
        private void LoadDatabases()
        {
            // Without a server there is nothing to query, so the list stays as it is.
            if (String.IsNullOrEmpty(_connectionFile?.Server))
                return;

            try
            {
                this.WindowCursor = Cursors.Wait;
                // Copies the connection but points it at master, where sys.databases lives,
                // whatever database the file names. database_id above 4 leaves out SQL Server's
                // four system databases.
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(_connectionFile.ConnectionString) { InitialCatalog = "master" };
                using (SqlConnection conn = new SqlConnection(builder.ConnectionString))
                using (SqlCommand cmd = new SqlCommand("SELECT name FROM sys.databases WHERE database_id > 4 AND HAS_DBACCESS(name) = 1 ORDER BY name", conn))
                {
                    conn.Open();
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        _databases = new List<String>();
                        while (reader.Read())
                            _databases.Add(reader.GetString(0));
                    }
                }

                OnPropertyChanged(nameof(Databases));
            }
            catch (Exception exc)
            {
                // The cursor is reset before the message box so the box is not shown under a wait
                // cursor.
                WindowCursor = Cursors.Arrow;
                MapHelpers.ShowMessageBox("SQL Server responded with an error:\n" + exc.Message, null, MessageBoxButton.OK, MessageBoxImage.Error);
                // Any failure empties the list rather than keeping the databases of an earlier
                // server.
                _databases = new List<String>();
                OnPropertyChanged(nameof(Databases));
            }
            finally
            {
                WindowCursor = Cursors.Arrow;
            }
        }

        #endregion

    }
}
