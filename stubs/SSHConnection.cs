// Stand-in for the host's SSH tunnel: an extension opens each connection inside one and points
// the connection at the tunnel's local end when it is connected.
using System;

namespace BoldReports.Data
{
    public class SSHConnectionSettings
    {
    }

    public class SSHConnection : IDisposable
    {
        public SSHConnection(SSHConnectionSettings settings, Tuple<string, string> hostDetails)
        {
        }

        public bool IsConnected { get; private set; }

        public uint SshForwardedPort { get; private set; }

        public string Localhost { get; private set; }

        public void Dispose()
        {
        }
    }
}
