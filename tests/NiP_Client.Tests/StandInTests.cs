using System;
using System.Net;
using System.Net.Sockets;
using EvvaLix.NiP.Stub;
using Xunit;

namespace EvvaLix.NiP.Client.Tests
{
    /// <summary>
    /// The client's session jobs against the NiP server stand-in, started in-process on a free port.
    /// </summary>
    public class StandInTests
    {
        internal static NiPServer Start(String mode = NiPServer.DefaultMode)
        {
            // Binding to port 0 lets the system pick a free port, and the probe is stopped so the
            // server can listen on that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return new NiPServer(port, mode);
        }

        internal static Client LoggedIn(NiPServer server, bool encryptionDisabled = false)
        {
            // The hash is that of the certificate the server put into the current user's store, so
            // the client can find it there.
            var client = new Client(server.Hash("user1"), server.Url, encryptionDisabled);
            Assert.True(client.Login());
            return client;
        }

        [Fact]
        public void GetVersionReturnsTheServersVersion()
        {
            using var server = Start();

            // GetVersion needs no login, so the client gets no certificate hash.
            Assert.Equal(NiPServer.Version, new Client(null, server.Url, false).GetVersion());
        }

        [Fact]
        public void LoginWithTheIssuedCertificateSucceeds()
        {
            using var server = Start();

            Assert.True(new Client(server.Hash("user1"), server.Url, false).Login());
        }

        [Fact]
        public void OneTimePasswordLogsInOnceThenIsRefused()
        {
            using var server = Start();
            var password = server.Password("user1");

            Assert.True(new Client(null, server.Url, false).LoginWithOTP(password, "user1"));
            Assert.Throws<Exception>(() => new Client(null, server.Url, false).LoginWithOTP(password, "user1"));
        }

        [Fact]
        public void SwitchOrganizationChangesTheLoginStatusAndRefusesAnUnknownId()
        {
            using var server = Start();
            var client = LoggedIn(server);

            Assert.True(client.SwitchOrganization("2"));
            Assert.Contains("<OrganizationId>2</OrganizationId>", client.GetLoginStatus());
            Assert.Throws<ArgumentException>(() => client.SwitchOrganization("99"));
        }

        [Fact]
        public void GetLoginStatusFailsAfterLogout()
        {
            using var server = Start();
            var client = LoggedIn(server);

            client.Logout();

            Assert.Throws<Exception>(() => Utility.VerifySuccess(client.GetLoginStatus()));
        }

        [Fact]
        public void LoginAndStatusWorkInXmlModeWithoutCompressionAndWithEncryptionDisabled()
        {
            // This mode uses a SHA1 HMAC, no compression and XML blobs, where the default mode
            // uses SHA256, GZ and JSON.
            using (var server = Start("AES|256|CBC|SHA1-HMAC|NONE|XML"))
            {
                Assert.True(Utility.VerifySuccess(LoggedIn(server).GetLoginStatus()));
            }
            using (var server = Start())
            {
                Assert.True(Utility.VerifySuccess(LoggedIn(server, true).GetLoginStatus()));
            }
        }
    }
}
