using System;
using System.Data;
using System.Net.Sockets;

namespace Devart.Common {

    /// <summary>
    /// Base data source enumerator. It looks for a server on this machine only: a TCP connect to
    /// 127.0.0.1 at the default port of the server.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public abstract class DbDataSourceEnumerator : System.Data.Common.DbDataSourceEnumerator {

        private const string LocalHost = "127.0.0.1";

        private readonly string providerName;
        private readonly string serverTypeName;
        private readonly int defaultPort;

        protected DbDataSourceEnumerator(string providerName, string serverTypeName, int defaultPort) {
            this.providerName = providerName;
            this.serverTypeName = serverTypeName;
            this.defaultPort = defaultPort;
        }

        /// <summary>
        /// The standard data sources table (ServerName, InstanceName, IsClustered, Version,
        /// FactoryName) with one row for a server that answers on this machine.
        /// </summary>
        public override DataTable GetDataSources() {
            DataTable table = new DataTable(serverTypeName + "DataSources");
            table.Locale = System.Globalization.CultureInfo.InvariantCulture;
            table.Columns.Add("ServerName", typeof(string));
            table.Columns.Add("InstanceName", typeof(string));
            table.Columns.Add("IsClustered", typeof(bool));
            table.Columns.Add("Version", typeof(string));
            table.Columns.Add("FactoryName", typeof(string));

            if (Probe())
                table.Rows.Add(LocalHost, null, false, null, providerName);
            return table;
        }

        private bool Probe() {
            try {
                using (TcpClient client = new TcpClient()) {
                    client.Connect(LocalHost, defaultPort);
                    return true;
                }
            } catch (Exception) {
                return false;
            }
        }
    }
}
