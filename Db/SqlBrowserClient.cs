using System.Net;
using System.Net.Sockets;
using System.Text;
using Seldanix.GISquirrel.Pro.Db.Properties;

namespace Seldanix.GISquirrel.Pro.Db
{
    /// <summary>
    /// Asks the SQL Server Browser services at <see cref="Settings.SqlBrowserAddress"/> (by default every server of the network) for their instances.
    /// </summary>
    public class SqlBrowserClient
    {
        #region Private Fields

        private const int BrowserPort = 1434;

        /// <summary>
        /// How long to wait for another reply, in milliseconds.
        /// </summary>
        private const int Timeout = 2000;

        #endregion Private Fields

        #region Properties

        /// <summary>
        /// The instances that replied to <see cref="GetInstances"/>.
        /// </summary>
        public List<(string ServerName, string InstanceName)> Instances { get; } = [];

        #endregion Properties

        #region Public Methods

        /// <summary>
        /// Sends the enumeration request (CLNT_BCAST_EX) and collects the replies (SVR_RESP) until none comes within the timeout.
        /// </summary>
        public void GetInstances()
        {
            IPEndPoint browser = IPEndPoint.Parse(Settings.Default.SqlBrowserAddress);
            if (browser.Port == 0)
            {
                browser.Port = BrowserPort;
            }
            using UdpClient client = new() { EnableBroadcast = true };
            client.Client.ReceiveTimeout = Timeout;
            client.Send([0x02], browser);
            IPEndPoint? sender = null;
            while (true)
            {
                byte[] reply;
                try
                {
                    reply = client.Receive(ref sender);
                }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
                {
                    return;
                }
                // 0x05, the length (2 bytes), then records "ServerName;S;InstanceName;I;IsClustered;No;Version;…;tcp;1433;;"
                if (reply.Length > 3 && reply[0] == 0x05)
                {
                    foreach (string record in Encoding.UTF8.GetString(reply, 3, reply.Length - 3).Split(";;", StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] values = record.Split(';');
                        if (values.Length > 3 && values[0] == "ServerName" && values[2] == "InstanceName")
                        {
                            Instances.Add((values[1], values[3]));
                        }
                    }
                }
            }
        }

        #endregion Public Methods
    }
}
