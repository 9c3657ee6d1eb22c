/*
 * Exchanges datagrams with one UDP endpoint from a single background thread that owns the socket.
 * StartClient stops any earlier thread, resolves the host to its first IPv4 address and starts
 * Process. Process sends a login datagram directly, then loops: it sends every queued Message
 * asynchronously and reads every waiting datagram, raising MessageReceived. SendData only wraps
 * and queues the payload, compressing it at or above a threshold. The first byte of a received
 * datagram says whether the rest must be decompressed. Close sets the closing flag and joins the
 * thread.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using EvleRio.Network.Helpers;

namespace EvleRio.Network.Client
{
    public class UDPClient : IClient, IDisposable
    {
        /// <summary>
        /// Filled by SendData and SendLoginMessage on any thread and drained only by Process. Close
        /// replaces it with an empty queue, dropping unsent messages.
        /// </summary>
        private ConcurrentQueue<Message> sendQueue;
        private volatile bool closing;
        private Thread processThread;
        private IPEndPoint remoteEndPoint;

        public event ClientMessageReceived MessageReceived;

        public UDPClient(
            string _remoteHost,
            int _remotePort)
            : this(
                _remoteHost,
                _remotePort,
                new UDPClientSettings())
        { }

        public UDPClient(
            string _remoteHost,
            int _remotePort,
            UDPClientSettings _settings)
        {
            RemoteHost = _remoteHost;
            RemotePort = _remotePort;
            processThread = null;
            UDPSettings = _settings;
            sendQueue = new ConcurrentQueue<Message>();
        }

        public string RemoteHost { get; private set; }

        public int RemotePort { get; private set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public NetworkSettings Settings
        {
            get { return UDPSettings; }
        }

        public UDPClientSettings UDPSettings { get; private set; }

        public void StartClient()
        {
            // Stops any loop already running, so calling StartClient twice leaves only the new
            // thread.
            Close();

            // resolved here, so a host name that can't be resolved throws to the caller
            remoteEndPoint = new IPEndPoint(Dns.GetHostAddresses(RemoteHost, AddressFamily.InterNetwork)[0], RemotePort);
            closing = false;
            processThread = new Thread(Process);
            processThread.Name = "UDP/Sending";
            processThread.IsBackground = true;
            processThread.Start();
        }

        public void Close()
        {
            // Set even when no thread is running; StartClient clears it before starting the next
            // loop.
            this.closing = true;

            if (processThread != null)
            {
                // Close can run on the process thread itself, and joining there would never
                // return.
                if (Thread.CurrentThread != processThread)
                    processThread.Join();

                processThread = null;
                sendQueue = new ConcurrentQueue<Message>();
            }
        }

        public void Dispose()
        {
            Close();
        }

        public void SendData(
            byte[] data)
        {
            var messageType = MessageType.Default_UnReliable;
            // A threshold of -1 turns compression off. With 512, a 512-byte payload is compressed
            // and a 511-byte one is sent as is.
            if (data.Length >= UDPSettings.UDPClient_CompressThreshold && UDPSettings.UDPClient_CompressThreshold != -1)
            {
                data = Compression.Compress(data);
                messageType = MessageType.Default_UnReliable_Compressed;
            }
            var message = new Message();
            message.MessageType = messageType;
            message.Data = data;
            sendQueue.Enqueue(message);
        }

        private void Process()
        {
            // The socket is created and disposed inside the thread, so it lives for exactly one
            // Process run. It is not bound explicitly; the first SendTo assigns its local port.
            using (Socket sender = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                sender.ReceiveTimeout = UDPSettings.UDPClient_ReceiveTimeout;
                sender.ReceiveBufferSize = sender.SendBufferSize = UDPSettings.UDPClient_BufferSize;
                sender.Blocking = true;

                // Shared by every receive; uncompressed payloads are handed to handlers straight
                // out of this array.
                var readBuffer = new byte[UDPSettings.UDPClient_BufferSize];

                // Only gives ReceiveFrom a place to write each datagram's source; its value is not
                // used afterwards.
                EndPoint ep = new IPEndPoint(IPAddress.Any, 0);

                try
                {
                    // sends the login message

                    InternalSendLoginMessage(
                        sender,
                        remoteEndPoint);

                    // starts a loop for sending and receiving
                    while (!closing)
                    {
                        // Sleeps only when nothing is waiting in either direction, so a busy
                        // connection is not slowed.
                        if (sender.Available == 0 && sendQueue.Count == 0)
                            Thread.Sleep(UDPSettings.UDPClient_SleepTime);

                        Message msg;
                        while (sendQueue.TryDequeue(out msg))
                        {
                            // Each send gets its own SocketAsyncEventArgs. OnSendCompleted
                            // disposes it, either from the Completed event or directly when
                            // SendToAsync returns false, which means it finished at once and will
                            // not raise Completed.
                            var args = new SocketAsyncEventArgs();
                            args.RemoteEndPoint = remoteEndPoint;

                            var data = msg.GetData();
                            args.SetBuffer(data, 0, data.Length);

                            args.Completed += OnSendCompleted;

                            if (UDPSettings.Debug_WarnUDPSize.HasValue)
                                if (data.Length > UDPSettings.Debug_WarnUDPSize.Value)
                                    Console.WriteLine(
                                        "[Warning] UDP Size > " + data.Length);

                            if (!sender.SendToAsync(args))
                                OnSendCompleted(this, args);
                        }

                        // check received
                        int res;
                        // Reads every waiting datagram before the next send pass. The loop ends
                        // when none is left (res 0); a SocketException also leaves res at 0 and
                        // ends this pass.
                        do
                        {
                            res = 0;
                            try
                            {
                                if (sender.Available > 0)
                                    res = sender.ReceiveFrom(readBuffer, ref ep);

                                if (res > 0)
                                {
                                    // Byte 0 holds the message type and the payload starts at byte
                                    // 1.
                                    var messageType = (MessageType) readBuffer[0];
                                    if (messageType == MessageType.Default_UnReliable_Compressed)
                                    {
                                        // Compressed payloads are handed on as a newly
                                        // decompressed array; other payloads are passed as
                                        // readBuffer with offset 1 and length res - 1.
                                        var decompressed = Compression.Decompress(readBuffer, 1, res - 1);
                                        if (MessageReceived != null)
                                            MessageReceived.Invoke(
                                                decompressed,
                                                0,
                                                decompressed.Length);
                                    }
                                    else
                                    {
                                        if (MessageReceived != null)
                                            MessageReceived.Invoke(
                                                readBuffer,
                                                1,
                                                res - 1);
                                    }
                                }
                            }
                            catch (SocketException) { }
                        } while (res > 0);
                    }
                }
                catch (ThreadInterruptedException) { }
            }
        }

        private void OnSendCompleted(object sender, SocketAsyncEventArgs args)
        {
            args.Dispose();
        }

        /// <summary>
        /// Queues another login through the normal send path, unlike the first login, which Process
        /// sends directly.
        /// </summary>
        public void SendLoginMessage()
        {
            var data = GetLoginMessage();
            sendQueue.Enqueue(data);
        }

        private Message GetLoginMessage()
        {
            var data = new Message();
            // The username is prefixed with its length. User "bob" with password "pw" gives
            // "3|bob|pw"; a null password gives "3|bob|".
            var str = Username.Length + "|" + Username + "|" + (Password == null ? string.Empty : Password);
            data.MessageType = MessageType.Login;
            data.Data = UDPSettings.Encoding.GetBytes(str);
            return data;
        }

        /// <summary>
        /// Sent synchronously before the loop starts, so the login reaches the socket before any
        /// queued message.
        /// </summary>
        private void InternalSendLoginMessage(
            Socket socket,
            IPEndPoint remoteEndPoint)
        {
            var data = GetLoginMessage().GetData();
            socket.SendTo(
                data,
                remoteEndPoint);
        }
    }
}
