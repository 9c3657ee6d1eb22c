/*
 * Tests TCP sessions against a server started on a free loopback port for each test instance. The
 * constructor wires the server: AllowConnection refuses mallory, ClientConnected logs
 * "user:password", and MessageReceived copies each payload to serverInbox and answers "ping" with
 * a pong. Login starts a client whose received payloads go to its own inbox, and keeps the client
 * for disposal. Tests cover refusal, lookups by name, deleting inactive clients, restarting a
 * client, frames cut off in either direction and packed command messages.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using EvleRio.Network.Client;
using EvleRio.Network.Helpers;
using EvleRio.Network.Server;
using Xunit;

namespace EvleRio.Network.Tests
{
    public class TcpTests : IDisposable
    {
        /// <summary>
        /// Packs to fixed text, so that the field can be recognised after unpacking.
        /// </summary>
        class Point : INetworkPackable
        {
            public string ToNetworkPackedString()
            {
                return "1,2";
            }
        }

        /// <summary>
        /// The JSON text expected for the anonymous object { Name = "n", Count = 3 }.
        /// </summary>
        const string Json = "{\"Name\":\"n\",\"Count\":3}";
        readonly int port = Net.FreeTcpPort();
        readonly TCPServer server;
        readonly ConcurrentQueue<string> connected = new ConcurrentQueue<string>();
        readonly ConcurrentQueue<byte[]> serverInbox = new ConcurrentQueue<byte[]>();
        readonly List<TCPClient> clients = new List<TCPClient>();

        public TcpTests()
        {
            server = new TCPServer(port, new TCPServerSettings { Server_IPAddress = IPAddress.Loopback });
            server.AllowConnection = conn => conn.Username != "mallory";
            // The cast is needed to read Password, which IServerConnection does not expose.
            server.ClientConnected += conn => connected.Enqueue(conn.Username + ":" + ((TCPServerConnection) conn).Password);
            server.MessageReceived += (conn, message, offset, count) =>
            {
                // Copies only the offset/count slice, so each entry holds exactly one payload.
                serverInbox.Enqueue(message.Skip(offset).Take(count).ToArray());
                if (Encoding.ASCII.GetString(message, offset, count) == "ping")
                    conn.SendText("pong from " + conn.Username);
            };
            server.StartServer();
        }

        public void Dispose()
        {
            // Clients are disposed before the server.
            clients.ForEach(c => c.Dispose());
            server.Dispose();
        }

        ConcurrentQueue<byte[]> Login(string user)
        {
            var inbox = new ConcurrentQueue<byte[]>();
            // The password is derived from the user name, so the connected log shows which
            // credentials reached the server.
            var client = new TCPClient("127.0.0.1", port) { Username = user, Password = "pw-" + user };
            client.MessageReceived += (message, offset, count) => inbox.Enqueue(message.Skip(offset).Take(count).ToArray());
            client.StartClient();
            clients.Add(client);
            return inbox;
        }

        static bool Has(ConcurrentQueue<byte[]> inbox, string text)
        {
            // Compares whole payloads; a message matches only if it is exactly the given text.
            return inbox.Any(m => Encoding.ASCII.GetString(m) == text);
        }

        [Fact]
        public void SessionLogsInExchangesTextAndKeepsRefusedClientsOut()
        {
            Login("mallory");
            // The test expects a 200-character user name to be refused as well, leaving exactly
            // two connections.
            Login(new string('x', 200));
            var alice = Login("alice");
            var bob = Login("bob");
            Assert.True(Net.Until(() => connected.Count == 2));
            // Sorted because the two logins can finish in either order.
            Assert.Equal(new[] { "alice:pw-alice", "bob:pw-bob" }, connected.OrderBy(c => c));

            // clients[2] is alice, since mallory and the long name were added first.
            clients[2].SendText("ping");
            Assert.True(Net.Until(() => Has(serverInbox, "ping") && Has(alice, "pong from alice")));
            server.Broadcast("to all");
            Assert.True(Net.Until(() => Has(alice, "to all") && Has(bob, "to all")));
            // The pong goes only to the sender, never to bob.
            Assert.False(Has(bob, "pong from alice"));
            // Refused clients are not counted.
            Assert.Equal(2, server.GetClientCount());
        }

        [Fact]
        public void LookupsIgnoreCaseAndSendToClientReachesOnlyThatClient()
        {
            var alice = Login("alice");
            var bob = Login("bob");
            Assert.True(Net.Until(() => server.GetClientCount() == 2));

            // The name lookup ignores case, and the ID it returns also works with GetClientByID
            // and SendToClient.
            var id = server.IndexOfClientByName("ALICE");
            Assert.Equal("alice", server.GetClientByID(id).Username);
            Assert.Equal("bob", server.ClientByName("Bob").Username);
            // A missing name gives -1 from IndexOfClientByName and null from ClientByName.
            Assert.Equal(-1, server.IndexOfClientByName("nobody"));
            Assert.Null(server.ClientByName("nobody"));

            server.SendToClient(id, Encoding.ASCII.GetBytes("only alice"));
            server.Broadcast("after");
            Assert.True(Net.Until(() => Has(alice, "only alice") && Has(bob, "after")));
            // The direct message is sent before the broadcast, so once bob has "after", the
            // absence of "only alice" in his inbox means it was not sent to him.
            Assert.False(Has(bob, "only alice"));
        }

        [Fact]
        public void ClientThatLeftBecomesInactiveAndIsDeleted()
        {
            Login("alice");
            var bob = Login("bob");
            Assert.True(Net.Until(() => server.GetActiveClientCount() == 2));

            clients[0].Close();
            // Broadcast runs on every poll, so the server keeps writing to alice's closed
            // connection until it counts only one active client.
            Assert.True(Net.Until(() => { server.Broadcast("still there?"); return server.GetActiveClientCount() == 1; }));
            // The first delete removes alice and returns true; the second finds nothing left to
            // delete and returns false.
            Assert.True(server.ForEachClientDelete(kv => !kv.Value.IsActive()));
            Assert.False(server.ForEachClientDelete(kv => !kv.Value.IsActive()));
            // After the delete only bob remains in the client map.
            Assert.Equal(1, server.GetClientCount());
            Assert.Equal("bob", server.ClientByName("bob").Username);
            Assert.Null(server.ClientByName("alice"));
        }

        [Fact]
        public void ClientStartsAgainAfterCloseAndAfterAFailedConnect()
        {
            Login("alice");
            Assert.True(Net.Until(() => connected.Count == 1));
            clients[0].Close();
            // The same TCPClient instance is started again after Close and logs in a second time,
            // giving a second ClientConnected.
            clients[0].StartClient();
            Assert.True(Net.Until(() => connected.Count == 2));

            // A port that was just freed has no listener, so this connect fails.
            var nowhere = new TCPClient("127.0.0.1", Net.FreeTcpPort()) { Username = "bob", Password = "pw" };
            nowhere.StartClient();
            Assert.False(nowhere.Connected);
            // A second start after a failed connect is expected to leave the client disconnected,
            // not to throw.
            nowhere.StartClient();
            Assert.False(nowhere.Connected);
        }

        [Fact]
        public void ClientStopsReadingWhenTheServerLeavesMidMessage()
        {
            // A partial length header, then a length header with a partial body.
            foreach (var partial in new[] { new byte[] { 5, 0 }, new byte[] { 100, 0, 0, 0, 1, 2, 3 } })
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                // A plain TcpListener accepts the client, so the test controls exactly which bytes
                // it receives.
                var client = new TCPClient("127.0.0.1", ((IPEndPoint) listener.LocalEndpoint).Port) { Username = "alice", Password = "pw" };
                client.StartClient();
                using (var peer = listener.AcceptSocket())
                {
                    peer.Send(partial);
                    // Shutting down the send side makes the client's read reach end of stream
                    // partway through a frame.
                    peer.Shutdown(SocketShutdown.Send);
                    Assert.True(Net.Until(() => !client.Connected));
                }
                listener.Stop();
            }
        }

        [Fact]
        public void ServerClosesAConnectionThatLeavesMidMessage()
        {
            // The login is written by hand: the user name and then the password, each as a 4-byte
            // little-endian length followed by ASCII bytes.
            using (var peer = new TcpClient("127.0.0.1", port))
            {
                var stream = peer.GetStream();
                foreach (var text in new[] { "alice", "pw" })
                {
                    stream.Write(LittleEndianBitConverter.GetBytes(text.Length), 0, 4);
                    stream.Write(Encoding.ASCII.GetBytes(text), 0, text.Length);
                }
                Assert.True(Net.Until(() => server.GetActiveClientCount() == 1));
                // This frame header announces 100 bytes, but only 3 are sent before end of stream.
                stream.Write(new byte[] { 100, 0, 0, 0, 1, 2, 3 }, 0, 7);
                peer.Client.Shutdown(SocketShutdown.Send);
                Assert.True(Net.Until(() => server.GetActiveClientCount() == 0));
            }
        }

        [Fact]
        public void CommandPacketsUnpackInBothDirections()
        {
            var alice = Login("alice");
            Assert.True(Net.Until(() => server.GetClientCount() == 1));
            var obj = new { Name = "n", Count = 3 };

            // Command 7 and every value arrive as strings: 1.5 as "1.5", the anonymous object as
            // JSON and Point as its packed text.
            clients[0].SendDataCmdMulti(7, "text", 1.5, obj, new Point());
            Assert.True(Net.Until(() => serverInbox.Count == 1));
            Assert.Equal(new[] { "7", "text", "1.5", Json, "1,2" }, NetPack.Unpack2(serverInbox.Single()));

            // Alice's packet is expected to hold only 8, "all" and the Point text, so the boolean
            // after the command is not packed as a field.
            server.BroadcastCmdMulti(8, false, "all", new Point());
            server.ClientByName("alice").SendDataCmdMulti(9, obj);
            Assert.True(Net.Until(() => alice.Count == 2));
            var packets = alice.ToArray();
            // Both Unpack2 overloads, whole array and offset/count, are exercised.
            Assert.Equal(new[] { "8", "all", "1,2" }, NetPack.Unpack2(packets[0], 0, packets[0].Length));
            Assert.Equal(new[] { "9", Json }, NetPack.Unpack2(packets[1]));

            // Dropping the last byte, either by copying or by count, must throw instead of
            // returning short fields.
            var truncated = packets[1].Take(packets[1].Length - 1).ToArray();
            Assert.Throws<ArgumentOutOfRangeException>(() => NetPack.Unpack2(truncated));
            Assert.Throws<ArgumentOutOfRangeException>(() => NetPack.Unpack2(packets[1], 0, packets[1].Length - 1));
        }
    }
}
