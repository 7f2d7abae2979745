/*
 * Integration tests of Connector against the real sshd that the SshRelay fixture starts;
 * IClassFixture shares that one relay between both tests. The first test checks what the store
 * accepts, rejects and cascades, using relays that never answer. The second sends bytes through a
 * real tunnel to a local listener. It then reopens the same directory to check that stored
 * connections and forwards come back, and that a relay with the wrong fingerprint is refused.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging.Abstractions;
using ag.jalvevo.sshtunnel.client.win.connectorservice;
using Xunit;

namespace ag.jalvevo.sshtunnel.client.win.tests
{
    /// <summary>
    /// Each Connector keeps ./config.db, so every test runs in a temp working directory of its own;
    /// the tests of this class run one after another.
    /// </summary>
    public class ConnectorTests : IClassFixture<SshRelay>
    {
        private readonly SshRelay _relay;

        public ConnectorTests(SshRelay relay)
        {
            _relay = relay;
        }

        /// <summary>
        /// A new Connector on a directory that was used before reads the config.db left there; that
        /// is how the tests check what was persisted.
        /// </summary>
        private static Connector ConnectorIn(string dir)
        {
            Directory.SetCurrentDirectory(dir);
            // Pooled connections keep the file that ./config.db named in the last directory.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            return new Connector(NullLoggerFactory.Instance);
        }

        [Fact]
        public void StoreJobsShowInStatusAndRemovalsTakeTheirConnections()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            var connector = ConnectorIn(dir);
            // No relay answers on these ports: the connections are stored and stay unconnected.
            var relayA = connector.addRelay("127.0.0.1", SshRelay.FreePort(), "SHA256:a", "A").Relays.Single().Relay.Id;
            // FreePort returns a port that nothing listens on afterwards, so this relay is
            // unreachable as well.
            var status = connector.addRelay("127.0.0.1", SshRelay.FreePort(), "SHA256:b", "B");
            var relayB = status.Relays.Single(r => r.Relay.Displayname == "B").Relay.Id;
            // Every user is listed under every relay; the assertions below expect the user under
            // each relay even when it has no connection there.
            var user = connector.addUser("alice", 7).Relays.First().Users.Single().User.Id;
            // A duplicate name is rejected even with a new customer number, and the next line
            // rejects a duplicate customer number with a new name.
            Assert.Equal("User with this Name or CustomerNr allready exists", connector.addUser("alice", 8).lastChange.Message);
            Assert.False(connector.addUser("bob", 7).lastChange.Success);

            // An unparsable key is refused outright, and no connection is stored under any relay.
            status = connector.addConnection(user, "not a key", relayA);
            Assert.False(status.lastChange.Success);
            Assert.All(status.Relays, r => Assert.Empty(r.Users.Single().Connections));
            // A valid key against an unreachable relay is stored anyway: IsConnected is false and
            // Message holds the reason.
            status = connector.addConnection(user, _relay.ClientKey, relayA);
            var connection = status.Relays.Single(r => r.Relay.Id == relayA).Users.Single().Connections.Single();
            Assert.False(connection.IsConnected);
            Assert.NotNull(connection.Message);

            connector.addPortForward("127.0.0.1", 3, 8080, "web", connection.ConfigId);
            // The connection object read from the earlier status already shows the new forward, so
            // status entries are live objects rather than copies.
            var forward = connection.Forwards.Single();
            Assert.Equal(("web", "127.0.0.1", 8080, 10073), (forward.Name, forward.Host, forward.ForwardedPort, forward.BoundPort));
            Assert.True(connector.removePortForward(forward.Id).lastChange.Success);
            // The removal also shows on the object the test already holds.
            Assert.Empty(connection.Forwards);
            status = connector.removeConnection(connection.ConfigId);
            Assert.Empty(status.Relays.Single(r => r.Relay.Id == relayA).Users.Single().Connections);

            connector.addConnection(user, _relay.ClientKey, relayA);
            connection = connector.addConnection(user, _relay.ClientKey, relayB).Relays.Single(r => r.Relay.Id == relayB).Users.Single().Connections.Single();
            connector.addPortForward("127.0.0.1", 1, 8080, "web", connection.ConfigId);
            // Removing relay A cascades to the connection made through it, while the connection on
            // relay B and its forward stay.
            status = connector.removeRelay(relayA);
            Assert.Equal("Relay removed", status.lastChange.Message);
            Assert.Single(status.Relays.Single().Users.Single().Connections);
            // Removing the user takes its last connection and that connection's forward with it.
            status = connector.removeUser(user);
            Assert.Equal("User removed", status.lastChange.Message);
            Assert.Empty(status.Relays.Single().Users);
            connector.stopConnections();
            // A fresh Connector on the same directory still sees relay B and no users, so the
            // deletions reached the database.
            Assert.Empty(ConnectorIn(dir).getStatus().Relays.Single().Users);
        }

        [Fact]
        public void TunnelReachesTheTargetAndComesBackAfterRestart()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            var connector = ConnectorIn(dir);
            var target = new TcpListener(IPAddress.Loopback, 0);
            target.Start();
            var relay = connector.addRelay("127.0.0.1", _relay.Port, _relay.Fingerprint, "relay").Relays.Single().Relay.Id;
            // The sshd from SshRelay authorizes the client key for the account that runs the
            // tests, so the user must be named after that account.
            var user = connector.addUser(Environment.UserName, 2000).Relays.Single().Users.Single().User.Id;
            var connection = connector.addConnection(user, _relay.ClientKey, relay).Relays.Single().Users.Single().Connections.Single();
            // The connection's Message is the failure text if the tunnel did not come up.
            Assert.True(connection.IsConnected, connection.Message);
            connector.addPortForward("127.0.0.1", 5, ((IPEndPoint)target.LocalEndpoint).Port, "target", connection.ConfigId);
            Assert.True(connection.Forwards.Single().IsStarted, connection.Forwards.Single().Message);
            AssertReaches(30005, target);

            // Stopping must close the locally bound port, not just idle it.
            connector.stopConnections();
            Assert.False(SshRelay.Answers(30005));
            var restarted = ConnectorIn(dir);
            // startConnections on the reopened store rebuilds the stored connection and its
            // forward, and the same bound port works again.
            connection = restarted.startConnections().Relays.Single().Users.Single().Connections.Single();
            AssertReaches(30005, target);
            // Removing a forward closes its bound port at once, without a restart.
            restarted.removePortForward(connection.Forwards.Single().Id);
            Assert.False(SshRelay.Answers(30005));

            // This is the same working sshd with a wrong expected fingerprint, so the refusal can
            // only come from the host key check.
            var wrongRelay = restarted.addRelay("127.0.0.1", _relay.Port, "SHA256:wrong", "wrong").Relays.Single(r => r.Relay.Displayname == "wrong").Relay.Id;
            // The refused connection is still stored: Single finds it under the new relay.
            var refused = restarted.addConnection(user, _relay.ClientKey, wrongRelay).Relays.Single(r => r.Relay.Id == wrongRelay).Users.Single().Connections.Single();
            Assert.False(refused.IsConnected);
            Assert.Contains("does not match the relay's fingerprint SHA256:wrong", refused.Message);
            restarted.stopConnections();
        }

        /// <summary>
        /// Writes three bytes into the bound port before accepting. They wait in socket buffers
        /// until the tunnel opens a connection to the target, which must happen within 10 seconds
        /// and carry the same bytes.
        /// </summary>
        private static void AssertReaches(int boundPort, TcpListener target)
        {
            using var client = new TcpClient("127.0.0.1", boundPort);
            client.GetStream().Write(new byte[] { 1, 2, 3 });
            var accept = target.AcceptTcpClientAsync();
            Assert.True(accept.Wait(10000), "nothing reached the target");
            using var accepted = accept.Result;
            var received = new byte[3];
            accepted.GetStream().ReadExactly(received);
            Assert.Equal(new byte[] { 1, 2, 3 }, received);
        }
    }
}
