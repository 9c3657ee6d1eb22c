using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace EvleRio.Network.Discovery
{
    /// <summary>
    /// Listens on Port for M-SEARCH datagrams and answers each with the text from GetResponse;
    /// derived classes may return null to skip a reply.
    /// </summary>
    public abstract class SSDPServerBase
        : IDisposable
    {
        #region Consts

        /// <summary>
        ///     The amount of responses that the server sends.
        /// </summary>
        public static readonly int RESPONSE_COUNT = 1;

        #endregion

        #region Members

        Thread announceThread;
        /// <summary>
        /// Volatile so the listening thread sees the stop flag set by StopAnnouncing without a
        /// lock.
        /// </summary>
        volatile bool announceThreadAbort;
        int port;
        string usn;
        ServerSettings settings;

        #endregion

        #region Constructors

        protected SSDPServerBase( ServerSettings _settings )
        {
            Port = 1900;
            // A new random uuid per instance unless the caller sets USN.
            USN = string.Format( "uuid:{0}", Guid.NewGuid().ToString( "D" ) );
            Settings = _settings;
        }

        #endregion

        #region Properties

        public int Port
        {
            get { return port; }
            set { port = value; }
        }

        public string USN
        {
            get { return usn; }
            set { usn = value;  }
        }

        public ServerSettings Settings
        {
            get { return settings; }
            private set { settings = value; }
        }

        #endregion

        #region Operations

        public void StartAnnouncing()
        {
            StopAnnouncing();

            announceThreadAbort = false;
            announceThread = new Thread( startAnnouncingAsync );
            announceThread.IsBackground = true;
            announceThread.Name = "aSSDP Announcing Thread";
            announceThread.Start();
        }

        void startAnnouncingAsync()
        {
            try
            {
                using( var socket = new Socket( AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp ) )
                {
                    // ReuseAddress lets this bind to the port while other sockets on the machine
                    // share it.
                    socket.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1 );
                    socket.ReceiveTimeout = 1000;
                    socket.ReceiveBufferSize = 4096;
                    socket.SendBufferSize = 4096;
                    // Bind throws if the port is taken; that exception is caught below and ends
                    // the thread.
                    socket.Bind( new IPEndPoint( Settings.Server_IPAddress, Port ) );

                    var receivedData = new byte[ 4096 ];
                    var bytesReceived = 0;
                    EndPoint remoteEndPoint = new IPEndPoint( IPAddress.Any, 0 );
                    while( !announceThreadAbort )
                    {
                        // Sleeps only after an empty poll, so a burst of requests is served
                        // without delay.
                        if( bytesReceived == 0 )
                            Thread.Sleep( 1 );
                        bytesReceived = 0;
                        try
                        {
                            if( socket.Available > 0 )
                                bytesReceived = socket.ReceiveFrom( receivedData, ref remoteEndPoint );
                        }
                        catch( SocketException ex )
                        {
                            // Other socket errors are ignored and the loop keeps polling.
                            if( ex.SocketErrorCode == SocketError.MessageSize )
                            {
                                Console.WriteLine( "aDSSDP EXCEPTION - Datagram Was Larger Than Buffer." );
                            }
                        }

                        // Get message.
                        if( bytesReceived > 0 )
                        {
                            var msg = Encoding.ASCII.GetString( receivedData, 0, bytesReceived );

                            // Discovery message?
                            if( msg.StartsWith( "M-SEARCH", StringComparison.OrdinalIgnoreCase ) )
                            {
                                var response = GetResponse( msg );
                                if( response != null )
                                    sendResponse( socket, remoteEndPoint, response );
                            }
                        }
                    }
                }
            }
            catch( ThreadInterruptedException )
            {
            }
            catch( SocketException )
            {
            }
        }

        /// <summary>
        ///     Gets response from derived classes - this is sent to the client that sent our
        ///     request.
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        protected virtual string GetResponse( string message )
        {
            // Each reply carries this server's USN. The block ends with a single CRLF, so derived
            // classes can append more headers.
            return string.Format(
                "HTTP/1.1 200 OK\r\nST:" + Settings.UserAgent + "\r\nUSN:{1}\r\nDate:{0}\r\n",
                DateTime.UtcNow.ToString( "o" ),
                USN
            );
        }

        static void sendResponse( Socket sock, EndPoint ep, string response )
        {
            var responseBytes = Encoding.ASCII.GetBytes( response );

            try
            {
                for( int i = 0; i < RESPONSE_COUNT; i++ )
                    sock.SendTo( responseBytes, ep );
            }
            catch( SocketException )
            {
                // The reply is lost, as a datagram may be; the server keeps listening.
            }
        }

        public void StopAnnouncing()
        {
            // Set before Join so the loop sees it within one poll and the Join can return.
            announceThreadAbort = true;
            if( announceThread != null )
            {
                // By aborting the thread from a different thread, the announcement.Join() will not
                //	    return, thus the thread will just be abandoned and still alive some time.
                //      Instead use a volatile varabile for signaling to exit and in the receiving thread
                //      check for it. Set a timeout to the socket.
                if( Thread.CurrentThread != announceThread )
                    announceThread.Join();
                announceThread = null;
            }
        }

        public void Dispose()
        {
            StopAnnouncing();
        }

        #endregion
    }
}
