using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using EvleRio.Network.Discovery;
using Xunit;

namespace EvleRio.Network.Tests
{
    public class SsdpTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test picks its own port.
        /// </summary>
        readonly int port = Net.FreeUdpPort();

        SSDPClient NewClient()
        {
            // Sending to the loopback broadcast address lets one request reach both servers on the
            // port, as the first test expects.
            return new SSDPClient { RemotePort = port, RemoteAddress = IPAddress.Parse("127.255.255.255"), RequestTimeout = TimeSpan.FromSeconds(1) };
        }

        [Fact]
        public void DiscoveryFindsBothServersOnThePort()
        {
            var requests = new ConcurrentQueue<string>();
            using (var fixedServer = new StaticSSDPServer("LOCATION: fixed") { Port = port })
            using (var dynamicServer = new DynamicSSDPServer(m => { requests.Enqueue(m); return m.Contains("X-WANT: yes") ? "LOCATION: dynamic" : null; }) { Port = port })
            using (var client = NewClient())
            {
                fixedServer.StartAnnouncing();
                dynamicServer.StartAnnouncing();
                // The servers bind on their own threads, so discovery is tried again until both answer.
                Assert.True(Net.Until(() =>
                {
                    client.StartDiscovery(() => "X-WANT: yes");
                    // Each attempt waits 500 ms for both answers; the outer Until repeats the
                    // discovery request for up to 5 s.
                    return Net.Until(() => client.DiscoveredServers().Count == 2, 500);
                }));

                // The results are keyed by LOCATION, so fixed and dynamic tell the two USNs apart;
                // a repeated location would make ToDictionary throw.
                var found = client.DiscoveredServers().ToDictionary(r => r.ExtractHeader(SSDPResponse.HEADER_LOCATION), r => r.ExtractHeader(SSDPResponse.HEADER_USN));
                Assert.Equal(fixedServer.USN, found["fixed"]);
                Assert.Equal(dynamicServer.USN, found["dynamic"]);
                Assert.NotEqual(fixedServer.USN, dynamicServer.USN);
                // The dynamic responder sees the full request text, including the header line
                // given by the StartDiscovery callback.
                Assert.Contains("M-SEARCH * HTTP/1.1\r\nST:EvleRioing Sockets\r\nX-WANT: yes\r\n\r\n", requests);

                client.StopDiscovery();
                // StopDiscovery is expected to clear the collected responses.
                Assert.Empty(client.DiscoveredServers());
            }
        }

        [Fact]
        public void DynamicServerWhoseResponderReturnsNullSendsNoReply()
        {
            var requests = new ConcurrentQueue<string>();
            // Counts reply callbacks; a responder that returns null must lead to none.
            var replies = 0;
            using (var silent = new DynamicSSDPServer(m => { requests.Enqueue(m); return null; }) { Port = port })
            using (var client = NewClient())
            {
                silent.StartAnnouncing();
                Assert.True(Net.Until(() =>
                {
                    client.PingServer(IPAddress.Loopback, r => Interlocked.Increment(ref replies), () => "X-WANT: yes");
                    return Net.Until(() => requests.Count > 0, 500);
                }));
                // False here means no reply arrived within the 300 ms window.
                Assert.False(Net.Until(() => replies > 0, 300));
                // Unlike a discovery request, a ping carries a HOST header with the target address
                // and port, and an empty ST header.
                Assert.Equal("M-SEARCH * HTTP/1.1\r\nHOST:127.0.0.1:" + port + "\r\nST:\r\nX-WANT: yes\r\n\r\n", requests.First());
            }
        }

        [Fact]
        public void PingServerReportsTheReplyAndChecksItsArguments()
        {
            var replies = new ConcurrentQueue<SSDPResponse>();
            using (var server = new StaticSSDPServer("LOCATION: fixed") { Port = port })
            using (var client = NewClient())
            {
                server.StartAnnouncing();
                Assert.True(Net.Until(() =>
                {
                    // A null header callback is allowed; the last two assertions show that only
                    // the address and the reply callback are required.
                    client.PingServer(IPAddress.Loopback, replies.Enqueue, null);
                    return Net.Until(() => replies.Count > 0, 500);
                }));
                Assert.Equal(server.USN, replies.First().ExtractHeader(SSDPResponse.HEADER_USN));
                Assert.Equal("fixed", replies.First().ExtractHeader(SSDPResponse.HEADER_LOCATION));

                Assert.Throws<ArgumentNullException>(() => client.PingServer(null, r => { }, null));
                Assert.Throws<ArgumentNullException>(() => client.PingServer(IPAddress.Loopback, null, null));
            }
        }

        [Fact]
        public void ServerOutlivesATakenPortAndAFailedReply()
        {
            using (var taken = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            using (var busy = new StaticSSDPServer("LOCATION: busy"))
            {
                // The port is already bound by another socket, so StartAnnouncing and
                // StopAnnouncing must cope with a port that is taken without throwing out of the
                // using block.
                taken.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                busy.Port = ((IPEndPoint) taken.LocalEndPoint).Port;
                busy.StartAnnouncing();
                busy.StopAnnouncing();
            }

            // A reply too large for one datagram cannot be sent; the next request is still answered.
            var bigAsked = 0;
            var replies = new ConcurrentQueue<SSDPResponse>();
            // Interlocked.Increment always yields more than 0, so it only counts X-BIG requests
            // without changing the choice; 70000 characters exceeds the 65507-byte payload limit
            // of an IPv4 UDP datagram.
            using (var server = new DynamicSSDPServer(m => m.Contains("X-BIG") && Interlocked.Increment(ref bigAsked) > 0 ? new string('x', 70000) : "LOCATION: small") { Port = port })
            using (var client = NewClient())
            {
                server.StartAnnouncing();
                Assert.True(Net.Until(() =>
                {
                    client.PingServer(IPAddress.Loopback, replies.Enqueue, () => "X-BIG: yes");
                    // Waiting on bigAsked shows the server handled the big request, since that
                    // reply never arrives.
                    return Net.Until(() => bigAsked > 0, 500);
                }));
                client.PingServer(IPAddress.Loopback, replies.Enqueue, null);
                Assert.True(Net.Until(() => replies.Count > 0));
                // Single holds because the oversized reply was never delivered and only the small
                // one was queued.
                Assert.Equal("small", replies.Single().ExtractHeader(SSDPResponse.HEADER_LOCATION));
            }
        }
    }
}
