/*
 * Tests UDP sessions against a server on a free loopback port. The constructor logs each
 * ClientConnected as "user:password" and each message as "user:text". It also echoes whatever
 * follows an "echo " prefix back to the sender. Login creates a UDPClient that feeds its messages
 * into the given inbox and keeps the client for disposal. Tests cover logins with a null password
 * and a host name, a large message in both directions, excluding one client from a broadcast,
 * repeated logins and a port that is already taken.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using EvleRio.Network.Client;
using EvleRio.Network.Server;
using Xunit;

namespace EvleRio.Network.Tests
{
    public class UdpTests : IDisposable
    {
        readonly int port = Net.FreeUdpPort();
        readonly UDPServer server;
        readonly ConcurrentQueue<string> connected = new ConcurrentQueue<string>();
        readonly ConcurrentQueue<string> serverInbox = new ConcurrentQueue<string>();
        readonly List<UDPClient> clients = new List<UDPClient>();

        public UdpTests()
        {
            server = new UDPServer(port, new UDPServerSettings { Server_IPAddress = IPAddress.Loopback });
            // The cast is needed to read Password, which IServerConnection does not expose.
            server.ClientConnected += conn => connected.Enqueue(conn.Username + ":" + ((UDPServerConnection) conn).Password);
            server.MessageReceived += (conn, message, offset, count) =>
            {
                var text = Encoding.ASCII.GetString(message, offset, count);
                serverInbox.Enqueue(conn.Username + ":" + text);
                if (text.StartsWith("echo "))
                    conn.SendText(text.Substring(5));
            };
            server.StartServer();
        }

        public void Dispose()
        {
            clients.ForEach(c => c.Dispose());
            server.Dispose();
        }

        UDPClient Login(string user, string password, ConcurrentQueue<string> inbox, string host = "127.0.0.1")
        {
            var client = new UDPClient(host, port) { Username = user, Password = password };
            client.MessageReceived += (message, offset, count) => inbox.Enqueue(Encoding.ASCII.GetString(message, offset, count));
            client.StartClient();
            clients.Add(client);
            return client;
        }

        [Fact]
        public void ClientsLogInAndTextIsAnswered()
        {
            // This handler is added after the constructor's, and multicast delegates run in the
            // order they were added, so the log entry comes before the welcome.
            server.ClientConnected += conn => conn.SendText("welcome " + conn.Username);
            var inbox = new ConcurrentQueue<string>();
            var alice = Login("alice", "secret", inbox);
            var bobInbox = new ConcurrentQueue<string>();
            // Either way "bob:" is expected, because concatenating a null Password adds nothing.
            Login("bob", null, bobInbox, "localhost");
            Assert.True(Net.Until(() => connected.Count == 2));
            // Sorted because the two logins race each other.
            Assert.Equal(new[] { "alice:secret", "bob:" }, connected.OrderBy(c => c));
            Assert.True(Net.Until(() => inbox.Contains("welcome alice") && bobInbox.Contains("welcome bob")));

            alice.SendText("echo hi");
            Assert.True(Net.Until(() => serverInbox.Contains("alice:echo hi") && inbox.Contains("hi")));
            Assert.Equal(2, server.GetClientCount());
        }

        [Fact]
        public void CompressedMessageArrivesWholeBothWays()
        {
            var inbox = new ConcurrentQueue<string>();
            var alice = Login("alice", "pw", inbox);
            Assert.True(Net.Until(() => connected.Count == 1));
            // With the prefix, the outgoing text is 6005 characters; the test expects it to arrive
            // as a single message in each direction.
            var big = new string('a', 6000);

            alice.SendText("echo " + big);
            // Waiting for exactly one inbox entry, then comparing it to big, shows the reply was
            // not split.
            Assert.True(Net.Until(() => inbox.Count == 1));
            Assert.Equal("alice:echo " + big, serverInbox.Single());
            Assert.Equal(big, inbox.Single());
        }

        [Fact]
        public void BroadcastExcludeSkipsOnlyTheExcludedClient()
        {
            var inboxes = new[] { new ConcurrentQueue<string>(), new ConcurrentQueue<string>(), new ConcurrentQueue<string>() };
            for (int i = 0; i < inboxes.Length; i++)
                Login("user" + i, "pw", inboxes[i]);
            Assert.True(Net.Until(() => connected.Count == 3));

            // The name lookups find user0 both for the exclusion and for the direct send.
            server.BroadcastExclude(server.ClientByName("user0"), "news");
            server.SendToClient(server.IndexOfClientByName("user0"), "direct");
            Assert.True(Net.Until(() => inboxes[0].Contains("direct") && inboxes[1].Contains("news") && inboxes[2].Contains("news")));
            // This check runs only after user0 has its direct message and the others have the
            // news.
            Assert.DoesNotContain("news", inboxes[0]);
        }

        [Theory]
        [InlineData(true, 2)]
        [InlineData(false, 1)]
        public void SecondLoginRaisesClientConnectedOnlyWhenRaiseConnectAlways(bool raiseConnectAlways, int expected)
        {
            // The flag is set before any login, so it governs both logins in this test.
            server.UDPSettings.UDPServer_RaiseConnectAlways = raiseConnectAlways;
            var alice = Login("alice", "pw", new ConcurrentQueue<string>());
            Assert.True(Net.Until(() => connected.Count == 1));

            // A repeated login from the same client raises ClientConnected again only when the
            // flag is true (2 rather than 1); GetClientCount stays 1 either way.
            alice.SendLoginMessage();
            // The marker follows the login, and the assertion waits for it before counting
            // connections.
            alice.SendText("marker");
            Assert.True(Net.Until(() => serverInbox.Contains("alice:marker")));
            Assert.Equal(expected, connected.Count);
            Assert.Equal(1, server.GetClientCount());

            // A second login that AllowConnection refuses leaves the identity as it was.
            server.AllowConnection = conn => conn.Username != "mallory";
            alice.Username = "mallory";
            alice.SendLoginMessage();
            alice.SendText("marker 2");
            Assert.True(Net.Until(() => serverInbox.Contains("alice:marker 2")));
            // The refused login raises no ClientConnected, so the count stays at expected.
            Assert.Equal(expected, connected.Count);
        }

        [Fact]
        public void StartServerThrowsWhenThePortIsTaken()
        {
            using (var taken = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                taken.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                var busy = new UDPServer(((IPEndPoint) taken.LocalEndPoint).Port, new UDPServerSettings { Server_IPAddress = IPAddress.Loopback });
                // A bind failure is expected to surface from StartServer as a SocketException;
                // busy is disposed by hand because it sits outside a using.
                Assert.Throws<SocketException>(() => busy.StartServer());
                busy.Dispose();
            }
        }
    }
}
