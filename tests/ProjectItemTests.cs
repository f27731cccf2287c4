using Seldanix.GISquirrel.Pro.Db;
using Xunit;

namespace Seldanix.GISquirrel.Pro.Tests
{
    /// <summary>
    /// The PostgreSQL connection window's host and port, kept together as the connection file's server.
    /// </summary>
    public sealed class ProjectItemTests
    {
        [Fact]
        public void ConnectionViewModelPgsql_HostAndPort_KeptAsServer()
        {
            ConnectionFile file = new() { DatabaseType = DatabaseType.Pgsql, Server = "db.example:5433", Database = "gis" };
            ConnectionViewModelPgsql viewModel = new(file);
            Assert.Equal(("db.example", "5433"), (viewModel.Host, viewModel.Port));

            viewModel.Port = "";
            Assert.Equal("db.example", file.Server);
            viewModel.Host = "localhost";
            viewModel.Port = "6000";
            Assert.Equal("localhost:6000", file.Server);
        }
    }
}
