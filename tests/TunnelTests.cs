/*
 * Runs the extension through an SSH tunnel to the test server, with Settings building
 * SSHConnectionSettings from environment values and a private key. One test reads data through the
 * tunnel and checks that the connection string is rewritten to the forwarded local port. The other
 * shows that a key the SSH server refuses makes TestConnection fail with the server's message,
 * which is also logged once.
 */
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BoldReports.Data;
using Npgsql;
using Xunit;

namespace Tests
{
    public class TunnelTests
    {
        private static SSHConnectionSettings Settings(string privateKey)
        {
            // The host is loopback, while the port and user come from environment settings.
            return new SSHConnectionSettings { Host = "127.0.0.1", Port = int.Parse(Server.Setting("TEST_SSH_PORT")), UserName = Server.Setting("TEST_SSH_USER"), PrivateKey = privateKey };
        }

        [Fact]
        public void GetData_RunsThroughTheTunnel()
        {
            var extension = Server.Extension();
            // The key file's PEM text is passed, not its path.
            extension.ConnectionProperties.SSHConnectionSettings = Settings(File.ReadAllText(Server.Setting("TEST_SSH_KEY")));
            extension.Command.Text = "select id from sales.orders order by id";
            var table = (DataTable)extension.GetData(out string error);
            Assert.Equal(string.Empty, error);
            Assert.Equal(new[] { 1, 2, 3, 4 }, table.Rows.Cast<DataRow>().Select(r => (int)r["id"]));

            // The tunnel is opened from the settings and the host details taken from the
            // connection string, and is disposed when the using block ends.
            using (var tunnel = new SSHConnection(extension.ConnectionProperties.SSHConnectionSettings, extension.GetHostDetails(extension.ConnectionProperties.ConnectionString)))
            {
                var builder = new NpgsqlConnectionStringBuilder(extension.GetConnectionString(tunnel));
                // The rewritten connection string points at loopback and the tunnel's forwarded
                // port, which differs from the server's own port.
                Assert.Equal(("127.0.0.1", (int)tunnel.SshForwardedPort), (builder.Host, builder.Port));
                Assert.NotEqual(new NpgsqlConnectionStringBuilder(Server.Setting()).Port, builder.Port);
            }
        }

        [Fact]
        public void TestConnection_FailsWithTheSshErrorForAKeySshdDoesNotAccept()
        {
            var logger = new Logger();
            var extension = Server.Extension(logger: logger);
            // A freshly generated 2048-bit key is not authorized on the SSH server, so
            // authentication must fail.
            extension.ConnectionProperties.SSHConnectionSettings = Settings(RSA.Create(2048).ExportRSAPrivateKeyPem());
            Assert.False(extension.TestConnection(out string error));
            Assert.Equal("Permission denied (publickey).", error);
            // The logger receives that same message exactly once.
            Assert.Equal(new[] { error }, logger.Messages);
        }
    }
}
