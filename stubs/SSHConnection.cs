// Stand-in for the host's SSH tunnel, handing the work to SSH.NET: an extension opens each
// connection inside one and points the connection at the tunnel's local end when it is connected.
using System;
using System.IO;
using System.Text;
using Renci.SshNet;

namespace BoldReports.Data
{
    public class SSHConnectionSettings
    {
        public string Host { get; set; }

        public int Port { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// The private key's text in OpenSSH format; when it is empty the password is used.
        /// </summary>
        public string PrivateKey { get; set; }
    }

    public class SSHConnection : IDisposable
    {
        private SshClient client;

        private ForwardedPortLocal forwardedPort;

        /// <summary>
        /// With settings, logs in to the SSH server and forwards a free port on 127.0.0.1 to the
        /// given host and port; a failed login throws. With no settings, opens nothing.
        /// </summary>
        public SSHConnection(SSHConnectionSettings settings, Tuple<string, string> hostDetails)
        {
            if (string.IsNullOrEmpty(settings?.Host))
            {
                return;
            }

            AuthenticationMethod authentication = string.IsNullOrEmpty(settings.PrivateKey)
                ? new PasswordAuthenticationMethod(settings.UserName, settings.Password ?? string.Empty)
                : new PrivateKeyAuthenticationMethod(settings.UserName, new PrivateKeyFile(new MemoryStream(Encoding.UTF8.GetBytes(settings.PrivateKey))));
            try
            {
                this.client = new SshClient(new ConnectionInfo(settings.Host, settings.Port, settings.UserName, authentication));
                this.client.Connect();
                this.forwardedPort = new ForwardedPortLocal("127.0.0.1", 0, hostDetails.Item1, uint.Parse(hostDetails.Item2));
                this.client.AddForwardedPort(this.forwardedPort);
                this.forwardedPort.Start();
            }
            catch
            {
                this.Dispose();
                throw;
            }

            this.IsConnected = true;
            this.SshForwardedPort = this.forwardedPort.BoundPort;
            this.Localhost = "127.0.0.1";
        }

        public bool IsConnected { get; private set; }

        public uint SshForwardedPort { get; private set; }

        public string Localhost { get; private set; }

        public void Dispose()
        {
            this.forwardedPort?.Stop();
            if (this.client != null && this.client.IsConnected)
            {
                this.client.Disconnect();
            }

            this.client?.Dispose();
            this.IsConnected = false;
        }
    }
}
