/*
 * Covers the SQL Server code that runs without a server: the browser client's UDP enumeration, the
 * Windows-authentication connection string, and bracket quoting and naming. The browser test
 * points the process-wide Settings.Default.SqlBrowserAddress at a loopback responder and restores
 * the old value in finally.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.SqlClient;
using Seldanix.GISquirrel.Pro.Db;
using Seldanix.GISquirrel.Pro.Db.Properties;
using Xunit;

namespace Seldanix.GISquirrel.Pro.Tests
{
    using Settings = Seldanix.GISquirrel.Pro.Db.Properties.Settings;

    /// <summary>
    /// What of the SQL Server side runs without a server: the browser client (against a loopback responder), connection strings and naming.
    /// </summary>
    public class MssqlTests
    {
        [Fact]
        public async Task SqlBrowserClient_SendsEnumerationRequest_AndParsesReply()
        {
            using UdpClient responder = new(new IPEndPoint(IPAddress.Loopback, 0));
            string address = Settings.Default.SqlBrowserAddress;
            // Binding the responder to port 0 lets the OS choose a free port, and the client is
            // then sent to that port.
            Settings.Default.SqlBrowserAddress = $"127.0.0.1:{((IPEndPoint)responder.Client.LocalEndPoint!).Port}";
            try
            {
                Task<byte[]> respond = Task.Run(async () =>
                {
                    UdpReceiveResult request = await responder.ReceiveAsync();
                    // The text holds two instance records, each a run of key;value pairs ended by
                    // ;;. One record is reached over TCP and the other over a named pipe.
                    byte[] text = Encoding.ASCII.GetBytes("ServerName;GIS01;InstanceName;MSSQLSERVER;IsClustered;No;Version;16.0.1000.6;tcp;1433;;" +
                        @"ServerName;GIS01;InstanceName;SQLEXPRESS;IsClustered;No;Version;15.0.2000.5;np;\\GIS01\pipe\MSSQL$SQLEXPRESS\sql\query;;");
                    // The reply is a leading byte, then the text length in two bytes with the low
                    // byte first, then the text. For example, a 300-byte text gives 0x2C then
                    // 0x01.
                    byte[] reply = [0x05, (byte)text.Length, (byte)(text.Length >> 8), .. text];
                    await responder.SendAsync(reply, reply.Length, request.RemoteEndPoint);
                    return request.Buffer;
                });

                SqlBrowserClient client = new();
                // GetInstances runs synchronously, and the responder task captures the request
                // bytes it received.
                client.GetInstances();

                Assert.Equal([0x02], await respond);
                // Instances pairs ServerName with InstanceName for each record, in reply order.
                Assert.Equal([("GIS01", "MSSQLSERVER"), ("GIS01", "SQLEXPRESS")], client.Instances);
            }
            finally
            {
                Settings.Default.SqlBrowserAddress = address;
            }
        }

        [Fact]
        public void ConnectionString_WindowsAuthentication_HasNoCredentials()
        {
            // Username and Password are set, but OperatingSystem authentication leaves them out.
            // IntegratedSecurity becomes true, UserID and Password stay empty, and
            // TrustServerCertificate keeps its default of false.
            SqlConnectionStringBuilder builder = new(new ConnectionFile
            {
                DatabaseType = DatabaseType.Mssql, Server = @"gis01\SQLEXPRESS", Database = "gis", AuthenticationType = AuthenticationType.OperatingSystem,
                Username = "ann", Password = "secret"
            }.ConnectionString);
            Assert.Equal((@"gis01\SQLEXPRESS", "gis", true, "", "", false), (builder.DataSource, builder.InitialCatalog, builder.IntegratedSecurity,
                builder.UserID, builder.Password, builder.TrustServerCertificate));
        }

        [Fact]
        public void Naming_QuotesWithBrackets_AndKeepsCase()
        {
            IDatabase db = DbFactory.CreateDb(new ConnectionFile { DatabaseType = DatabaseType.Mssql, Server = "gis01", Database = "gis" })!;
            // A closing bracket inside a name is doubled within the brackets, and case is kept.
            Assert.Equal("[my]]schema].[Roads]", db.QualifyTableName("my]schema", "Roads", true));
            // Spaces and hyphens become underscores and case stays, whereas the PostgreSQL tests
            // expect lower case.
            Assert.Equal(("My_Roads_2", "OBJECTID", "Shape", "dbo"), (db.FormatTableName("My Roads-2", true), db.IdColumnName, db.GeometryColumnName, db.GlobalDefaultSchema));
        }
    }
}
