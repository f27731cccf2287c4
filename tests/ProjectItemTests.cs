/*
 * Tests three connection window view models without a server. The PostgreSQL view model splits the
 * connection file's Server into host and port and writes edits back. The SQL Server view model is
 * built with the last-used file setting pointing at a file that does not exist. The feature class
 * administration view model raises change notifications when an item is added to its selection.
 */
using Seldanix.GISquirrel.Pro.Db;
using Xunit;

namespace Seldanix.GISquirrel.Pro.Tests
{
    /// <summary>
    /// The connection windows: PostgreSQL's host and port, kept together as the connection file's server; a new SQL Server connection; the
    /// administration window's selection.
    /// </summary>
    public sealed class ProjectItemTests
    {
        [Fact]
        public void ConnectionViewModelPgsql_HostAndPort_KeptAsServer()
        {
            ConnectionFile file = new() { DatabaseType = DatabaseType.Pgsql, Server = "db.example:5433", Database = "gis" };
            ConnectionViewModelPgsql viewModel = new(file);
            // Host and port are read by splitting Server at the colon.
            Assert.Equal(("db.example", "5433"), (viewModel.Host, viewModel.Port));

            // With the port cleared, Server is written back as the host alone, without a trailing
            // colon.
            viewModel.Port = "";
            Assert.Equal("db.example", file.Server);
            viewModel.Host = "localhost";
            viewModel.Port = "6000";
            Assert.Equal("localhost:6000", file.Server);
        }

        [Fact]
        public void ConnectionViewModelMssql_NoLastUsedFile_StartsNewConnection()
        {
            // Settings.Default is shared by the process, so the value is saved here and restored
            // in finally.
            string lastUsed = Db.Properties.Settings.Default.LastUsedConnectionFile;
            // A GUID-named path under the temp directory points at no file, so the view model
            // begins a new connection.
            Db.Properties.Settings.Default.LastUsedConnectionFile = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.asq");
            try
            {
                ConnectionViewModelMssql viewModel = new();
                viewModel.SqlServerAuthentication = true;
                viewModel.Username = "ann";
                Assert.Equal((true, "ann"), (viewModel.SqlServerAuthentication, viewModel.Username));
            }
            finally
            {
                Db.Properties.Settings.Default.LastUsedConnectionFile = lastUsed;
            }
        }

        [Fact]
        public void FeatureClassesAdmin_SelectionChanged_NotifiesTheSelectionAndEditingGroup()
        {
            // Adding to the assigned collection, not replacing it, is what the expected
            // notifications follow.
            FeatureClassesAdminViewModel viewModel = new() { Selection = [] };
            List<string?> changed = [];
            viewModel.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            viewModel.Selection.Add(new GISquirrelTableInfo { Name = "roads", EditingGroup = "streets" });
            Assert.Equal("streets", viewModel.SelectedEditingGroup);
            // The notifications must come in this order: the selection, then its editing group,
            // then both add-to-map commands.
            Assert.Equal(["SelectedFeatureClasses", "SelectedEditingGroup", "AddToMapCommand", "AddEditingGroupToMapCommand"], changed);
        }
    }
}
