/*
 * Finds SSDP-style servers by sending an M-SEARCH datagram to a broadcast or configured address
 * and collecting the text replies, or pings one host and hands its first matching reply to a
 * callback. StartDiscovery runs Discover on a background thread, which fills a shared list under a
 * lock, and DiscoveredServers hands out snapshots of that list. PingServer starts its own thread
 * per call and never touches the list. Both paths append optional per-call and per-client text
 * through buildUserData, send the request RequestCount times, then poll the socket until
 * RequestTimeout has passed.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace EvleRio.Network.Discovery
{
    public class SSDPClient
        : IDisposable
    {
        #region Members

        /// <summary>
        /// Replies gathered by the current discovery run, at most one per USN value; read and
        /// written only while discoveredServersLock is held, because the discovery thread adds to
        /// it while callers read or clear it.
        /// </summary>
        List<SSDPResponse> discoveredServers;
        object discoveredServersLock;
        /// <summary>
        /// The running discovery thread, or null; replaced by each StartDiscovery and cleared by
        /// StopDiscovery.
        /// </summary>
        Thread discoveryThread;
        /// <summary>
        /// Supplies the user agent that Discover puts after "ST:" in broadcast requests.
        /// </summary>
        NetworkSettings networkSettings;

        #endregion

        #region Constructors

        /// <summary>
        /// Uses default NetworkSettings, so the ST value comes from their UserAgent.
        /// </summary>
        public SSDPClient()
            : this( new NetworkSettings() )
        {
        }

        public SSDPClient( NetworkSettings _settings )
        {
            networkSettings = _settings;
            // Defaults: each request is sent twice, replies are awaited for three seconds after
            // sending ends, and the target is the IPv4 broadcast address on port 1900.
            RequestCount = 2;
            RequestTimeout = TimeSpan.FromSeconds( 3 );
            RemotePort = 1900;
            RemoteAddress = IPAddress.Broadcast;
            ReceivedTimeUseStopwatch = false;

            discoveredServersLock = new object();
            discoveredServers = new List<SSDPResponse>();
        }

        #endregion

        #region Properties

        /// <summary>
        ///     The request count, determines how many times the discovery
        ///     packets will be sent. Default is two.
        /// </summary>
        public int RequestCount { get; set; }

        /// <summary>
        ///     Determines how long to wait for discovery responses.
        /// </summary>
        public TimeSpan RequestTimeout { get; set; }

        /// <summary>
        ///     A callback used to send custom data when requesting.
        /// </summary>
        public Func<string> UserData { get; set; }

        /// <summary>
        ///     The port to send request messages to.
        /// </summary>
        /// <remarks>
        ///     Default is <code>1900</code>
        /// </remarks>
        public int RemotePort { get; set; }

        /// <summary>
        ///     The address to send discovery requests to.
        /// </summary>
        /// <remarks>
        ///     Default is <code>IPAddress.Broadcast</code>
        /// </remarks>
        public IPAddress RemoteAddress { get; set; }

        /// <summary>
        ///     <para>
        ///         Determines if the received time should be based off the stopwatch class
        ///         or a datetime class.
        ///     </para>
        ///     <para>
        ///         Default is <c>UTC Ticks</c>
        ///     </para>
        /// </summary>
        public bool ReceivedTimeUseStopwatch { get; set; }

        #endregion

        #region Discovery

        /// <summary>
        /// Returns a copy taken under the lock, so the caller can enumerate it while the discovery
        /// thread keeps adding; later replies do not appear in a list already returned.
        /// </summary>
        public List<SSDPResponse> DiscoveredServers()
        {
            lock( discoveredServersLock ) return new List<SSDPResponse>( discoveredServers );
        }

        /// <summary>
        /// requestData may be null; when present, its text goes into the request before the
        /// UserData text.
        /// </summary>
        public void StartDiscovery( Func<string> requestData )
        {
            // Interrupts any earlier run and drops its results before the new run starts.
            StopDiscovery();

            // Clear discovered servers.
            lock( discoveredServersLock )
                discoveredServers.Clear();

            // Start discovery on a background thread.
            discoveryThread = new Thread(
                a => {
                    // The callback arrives through the thread's start argument as a one-item
                    // tuple, and Start below passes exactly that type.
                    var t = a as Tuple<Func<string>>;
                    var reqData = t.Item1;

                    // An Interrupt from StopDiscovery surfaces as ThreadInterruptedException at
                    // the next blocking call, such as the Thread.Sleep in the polling loop, and
                    // ends the thread quietly; the using block in Discover still disposes the
                    // socket.
                    try
                    {
                        Discover( reqData );
                    }
                    catch( ThreadInterruptedException )
                    {
                    }
                }
            );
            discoveryThread.Name = "aSSDP Client for Discovery";
            // Background, so a running discovery does not keep the process alive at exit.
            discoveryThread.IsBackground = true;
            discoveryThread.Start( new Tuple<Func<string>>( requestData ) );
        }

        /// <summary>
        /// Does not wait for the thread to end: Interrupt only takes effect once the thread blocks
        /// or sleeps.
        /// </summary>
        public void StopDiscovery()
        {
            // Interrupt the thread.
            if( discoveryThread != null )
            {
                discoveryThread.Interrupt();
                discoveryThread = null;
            }

            // Clear discovered servers
            lock( discoveredServersLock )
                discoveredServers.Clear();
        }

        /// <summary>
        ///     Stops discovery.
        /// </summary>
        public void Dispose()
        {
            StopDiscovery();
        }

        /// <summary>
        /// Runs on the discovery thread: sends the request, then polls until RequestTimeout has
        /// passed, adding each distinct reply to discoveredServers.
        /// </summary>
        void Discover( Func<string> requestData )
        {
            using( var socket = new Socket( AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp ) )
            {
                // Broadcast must be enabled, or sending to IPAddress.Broadcast fails with a
                // SocketException.
                socket.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1 );
                socket.ReceiveTimeout = 1000; // 1 second.
                // Non-blocking, so ReceiveFrom never waits; when nothing is queued it throws, and
                // the catch below treats that as no data.
                socket.Blocking = false;

                var endpoint = new IPEndPoint( RemoteAddress, RemotePort );
                // Example: with UserAgent "X", requestData returning "a" and UserData null, the
                // datagram is "M-SEARCH * HTTP/1.1\r\nST:X\r\na\r\n\r\n", ASCII-encoded so
                // non-ASCII characters become '?'.
                var request =
                    string.Concat(
                        "M-SEARCH * HTTP/1.1\r\nST:", networkSettings.UserAgent,
                        buildUserData( UserData, requestData ),
                        "\r\n\r\n"
                    );
                var requestBytes = Encoding.ASCII.GetBytes( request );
                var receiveData = new byte[ 4096 ];
                // ReceiveFrom overwrites this with each sender's address and port.
                EndPoint remoteEp = new IPEndPoint( IPAddress.Any, 0 );

                // Send requests.
                try
                {
                    // Every copy is the same datagram, so one lost UDP packet still leaves another
                    // to answer. A RequestCount of zero or less sends nothing, and the loop only
                    // waits out the timeout.
                    for( int i = 0; i < RequestCount; i++ )
                        socket.SendTo( requestBytes, endpoint );
                }
                catch( SocketException ex )
                {
                    // An unreachable network ends this run with an empty list instead of an
                    // exception; any other socket error is rethrown out of the thread.
                    if( ex.SocketErrorCode == SocketError.HostUnreachable )
                    {
                        lock( discoveredServersLock )
                            discoveredServers.Clear();
                        return;
                    }
                    else throw;
                }

                // Get responses.
                var start = DateTime.UtcNow;
                // Loops without pausing while data arrives; only a pass that received nothing
                // sleeps 1 ms and checks the deadline.
                do
                {
                    var receivedBytes = 0;
                    try
                    {
                        // Check if data is available.
                        if( socket.Available > 0 )
                            receivedBytes = socket.ReceiveFrom( receiveData, ref remoteEp );

                        // We have data!
                        if( receivedBytes > 0 )
                        {
                            // Read before entering the lock, so the stamp reflects arrival rather
                            // than time spent waiting for the lock.
                            var time = getReceivedTime();
                            lock( discoveredServersLock )
                                addDiscoveredServer(
                                    new SSDPResponse {
                                        data = Encoding.ASCII.GetString( receiveData, 0, receivedBytes ),
                                        host = remoteEp,
                                        recvTime = time
                                    }
                                );
                        }
                    }
                    catch( SocketException )
                    {
                        // No data available for reading currently.
                    }

                    // Wait a little while if no bytes available.
                    if( receivedBytes <= 0 )
                    {
                        Thread.Sleep( 1 );
                        // The deadline is measured from the end of sending and is checked only on
                        // passes that received nothing.
                        if( DateTime.UtcNow >= start + RequestTimeout )
                            break;
                    }
                } while( true );
            }
        }

        #endregion

        #region Ping

        /// <summary>
        /// Validates on the calling thread and returns at once; each call gets its own thread and
        /// socket, so several pings may run at the same time. requestData may be null.
        /// </summary>
        public void PingServer( IPAddress remoteHost, Action<SSDPResponse> onResponse, Func<string> requestData )
        {
            if( remoteHost == null ) throw new ArgumentNullException( "remoteHost" );
            if( onResponse == null ) throw new ArgumentNullException( "onResponse" );

            var pingThread = new Thread( startPing );
            pingThread.Name = "aSSDP Client for Ping";
            pingThread.IsBackground = true;
            pingThread.Start( new Tuple<IPAddress, Action<SSDPResponse>, Func<string>>( remoteHost, onResponse, requestData ) );
        }

        void startPing( object data )
        {
            var t = data as Tuple<IPAddress, Action<SSDPResponse>, Func<string>>;
            var remoteHost = t.Item1;
            var receiveCallback = t.Item2;
            var requestCallback = t.Item3;

            using( var socket = new Socket( AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp ) )
            {
                // No broadcast option or non-blocking mode here: the request goes to one unicast
                // address, and ReceiveFrom is reached only when Available reports queued data.
                socket.ReceiveTimeout = 1000; // 1 second.

                var endpoint = new IPEndPoint( remoteHost, RemotePort );
                var request = string.Concat(
                    "M-SEARCH * HTTP/1.1\r\nHOST:", endpoint.ToString(), "\r\nST:",
                    buildUserData( UserData, requestCallback ),
                    "\r\n\r\n"
                );
                var requestBytes = Encoding.ASCII.GetBytes( request );
                var receiveData = new byte[ 4096 ];
                EndPoint remoteEp = new IPEndPoint( IPAddress.Any, 0 );

                // Send requests.
                try
                {
                    for( int i = 0; i < RequestCount; i++ )
                        socket.SendTo( requestBytes, endpoint );
                }
                catch( SocketException ex )
                {
                    // An unreachable host ends the ping silently, so onResponse is never called;
                    // other socket errors are rethrown on the ping thread.
                    if( ex.SocketErrorCode == SocketError.HostUnreachable )
                        return;
                    else throw;
                }

                // Get responses.
                var start = DateTime.UtcNow;
                do
                {
                    var receivedBytes = 0;
                    // Replies from any other address are read and discarded, and the loop goes on
                    // without sleeping or checking the deadline.
                    try
                    {
                        // Check if data is available.
                        if( socket.Available > 0 )
                            receivedBytes = socket.ReceiveFrom( receiveData, ref remoteEp );

                        // We have data; if it came from the correct remote host.
                        if( receivedBytes > 0 && ( remoteEp as IPEndPoint ).Address.Equals( remoteHost ) )
                        {
                            var response = new SSDPResponse {
                                data = Encoding.ASCII.GetString( receiveData, 0, receivedBytes ),
                                host = remoteEp,
                                recvTime = getReceivedTime()
                            };
                            // The callback runs on the ping thread, and an exception it throws is
                            // not caught here.
                            receiveCallback( response );
                            // Only the first matching reply is delivered; if none arrives before
                            // the deadline, the callback is never called.
                            break;
                        }
                    }
                    catch( SocketException )
                    {
                        // No data available for reading currently.
                    }

                    // Wait a little while if no bytes available.
                    if( receivedBytes <= 0 )
                    {
                        Thread.Sleep( 1 );
                        if( DateTime.UtcNow >= start + RequestTimeout )
                            break;
                    }
                } while( true );
            }
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Must be called with discoveredServersLock held. Duplicates are found with SSDPResponse
        /// ==, which compares the USN header text, so a repeated reply from the same server is
        /// dropped; replies without a USN all compare equal, so only the first of those is kept.
        /// </summary>
        void addDiscoveredServer( SSDPResponse response )
        {
            for( int i = 0; i < discoveredServers.Count; i++ )
            {
                if( discoveredServers[ i ] == response ) return;
            }
            discoveredServers.Add( response );             
        }

        /// <summary>
        /// Joins the two texts, each prefixed with CRLF, per-call text first; example: requestData
        /// "a" and userData "b" give "\r\na\r\nb", and both null give "". Both callbacks run on the
        /// thread that builds the request.
        /// </summary>
        static string buildUserData( Func<string> userData, Func<string> requestData )
        {
            var builder = new StringBuilder();
            if( requestData != null )
                builder.Append( "\r\n" ).Append( requestData() );
            if( userData != null )
                builder.Append( "\r\n" ).Append( userData() );
            return builder.ToString();
        }

        /// <summary>
        /// DateTime ticks are 100 ns units, while Stopwatch timestamps count at
        /// Stopwatch.Frequency, so values from the two modes can't be compared with each other.
        /// </summary>
        long getReceivedTime()
        {
            if( ReceivedTimeUseStopwatch )
                return System.Diagnostics.Stopwatch.GetTimestamp();
            return DateTime.UtcNow.Ticks;
        }

        #endregion
    }
}
