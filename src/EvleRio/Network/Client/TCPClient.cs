/*
 * Connects to one TCP host and exchanges messages that each start with a 4-byte little-endian
 * length. StartClient opens the socket and starts a background receive thread. Unless
 * TCPClient_SendInstantly is set, it also starts a send thread that drains a shared queue at
 * intervals. It then sends Username and Password as the first two text frames. SendData either
 * queues a frame for that thread or writes it at once. Dispose sets the volatile closing flag,
 * joins both threads, and closes the stream and socket; a failed read or write also calls Close.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using EvleRio.Network.Helpers;

namespace EvleRio.Network.Client
{
    public class TCPClient : IClient, IDisposable
    {
        /// <summary>
        /// Makes StartClient refuse a second start; it is cleared when the connect fails and in
        /// Dispose.
        /// </summary>
        private bool running;
        /// <summary>
        /// Read by the receive and send loops on their own threads to decide when to stop, hence
        /// volatile.
        /// </summary>
        private volatile bool closing;
        /// <summary>
        /// Replaced with an empty queue in Dispose, so frames still waiting there are dropped
        /// rather than sent after a later StartClient.
        /// </summary>
        private ConcurrentQueue<byte[]> sendingQueue;
        private Thread sendingThread;
        private Thread receivingThread;
        private System.Net.Sockets.TcpClient client;
        private NetworkStream stream;

        public event ClientMessageReceived MessageReceived;

        public TCPClient(
            string _remoteHost,
            int _remotePort)
            : this(
                  _remoteHost,
                  _remotePort,
                  new TCPClientSettings())
        { }

        public TCPClient(
            string _remoteHost,
            int _remotePort,
            TCPClientSettings _settings)
        {
            RemoteHost = _remoteHost;
            RemotePort = _remotePort;
            sendingQueue = new ConcurrentQueue<byte[]>();
            TCPSettings = _settings;
        }

        public string Username { get; set; }

        public string Password { get; set; }

        public string RemoteHost { get; private set; }

        public int RemotePort { get; private set; }

        public NetworkSettings Settings
        {
            get { return TCPSettings; }
        }

        public TCPClientSettings TCPSettings { get; private set; }

        public bool Connected
        {
            get { return client != null && client.Connected; }
        }

        public void SendData(byte[] data)
        {
            // When a send thread exists, the frame waits for its next drain; otherwise it is
            // written on the caller's thread.
            if (sendingThread != null)
                sendingQueue.Enqueue(data);
            else
                InternalSendMessage(data);
        }

        public void Close()
        {
            Dispose();
        }

        public void Dispose()
        {
            // Acts only while a socket exists, so a second Dispose, or Close after a failed
            // connect, does nothing.
            if (client != null)
            {
                // Set before the joins so both loops leave on their next check; without it the
                // joins would not return.
                closing = true;

                if (sendingThread != null)
                {
                    // Dispose can run on this thread itself, because a read or write error calls
                    // Close there; joining itself would block forever, so only the reference is
                    // dropped.
                    if (Thread.CurrentThread != sendingThread)
                        sendingThread.Join();

                    sendingThread = null;
                }

                if (receivingThread != null)
                {
                    if (Thread.CurrentThread != receivingThread)
                        receivingThread.Join();

                    receivingThread = null;
                }

                if (stream != null)
                {
                    stream.Close();
                    stream = null;
                }

                client.Close();
                client = null;

                sendingQueue = new ConcurrentQueue<byte[]>();
                running = false;
            }
        }

        public void StartClient()
        {
            if (running)
                throw new InvalidOperationException(
                    "Cannot start the TCPClient if it's already running.");

            running = true;
            closing = false;
            // A SocketException while connecting is swallowed: client stays null, running is
            // reset, no thread starts and Connected reports false.
            try
            {
                client = new System.Net.Sockets.TcpClient(RemoteHost, RemotePort);
                // With no timeout configured, the socket keeps its default timeouts.
                if (TCPSettings.TCPClient_Timeout.HasValue)
                {
                    client.ReceiveTimeout = TCPSettings.TCPClient_Timeout.Value;
                    client.SendTimeout = TCPSettings.TCPClient_Timeout.Value;
                }

                client.NoDelay = TCPSettings.TCPClient_NoDelay;
                stream = client.GetStream();
            }
            catch (SocketException)
            {
                client = null;
                running = false;
            }
            if (client != null)
            {
                receivingThread = new Thread(Receive);
                receivingThread.Name =
                    "TCP/Receive(" + client.Client.RemoteEndPoint;
                receivingThread.IsBackground = true;

                if (!TCPSettings.TCPClient_SendInstantly)
                {
                    sendingThread = new Thread(Send);
                    sendingThread.Name =
                        "TCP/Send(" + client.Client.RemoteEndPoint;
                    sendingThread.IsBackground = true;
                }

                // Both threads start before the credentials go out, so with queueing on, Username
                // and Password pass through the send thread like any other frame.
                if (sendingThread != null)
                    sendingThread.Start();

                receivingThread.Start();

                // Username and then Password are sent as two separate text frames, in that order,
                // right after connecting.
                this.SendText(Username);
                this.SendText(Password);
            }
        }

        /// <summary>
        /// Reused across messages. Each frame overwrites the array that InternalReceive returned
        /// before, so MessageReceived handlers must copy whatever they keep.
        /// </summary>
        private byte[] receiveBuffer;

        /// <summary>
        /// Reads one whole frame: four length bytes, then exactly len payload bytes into
        /// receiveBuffer. A negative length returns null with length 0. Any exception, including a
        /// zero-byte read, closes the client and also returns null.
        /// </summary>
        private byte[] InternalReceive(
            out int length)
        {
            try
            {
                var lengthGrab = new byte[4];
                int got = stream.Read(
                    lengthGrab,
                    0,
                    4);

                // Read may deliver fewer bytes than asked, so the loop continues until all four
                // length bytes are in; a read of 0 means the peer closed.
                while (got != 4)
                {
                    var read = stream.Read(
                        lengthGrab,
                        got,
                        4 - got);
                    if (read == 0)
                        throw new IOException("Connection closed");
                    got += read;
                }

                var len = LittleEndianBitConverter.ToInt32(
                    lengthGrab,
                    0);

                if (len < 0)
                {
                    length = 0;
                    return null;
                }

                // The first buffer is no larger than the first message or 4096 bytes, and it is
                // never shrunk afterwards.
                if (receiveBuffer == null)
                    receiveBuffer = new byte[Math.Min(len, 4096)];

                if (len != 0)
                {
                    got = 0;
                    do
                    {
                        // A full buffer grows to double its size, at least 4096 and at most len.
                        // For a 10-byte buffer and a 10000-byte frame, it goes 10 → 4096 → 8192 →
                        // 10000.
                        if (got == receiveBuffer.Length)
                        {
                            var grown = new byte[(int)Math.Min(
                                (long)len,
                                Math.Max(4096L, receiveBuffer.Length * 2L))];
                            Buffer.BlockCopy(
                                receiveBuffer,
                                0,
                                grown,
                                0,
                                got);
                            receiveBuffer = grown;
                        }

                        // The count stops at len even when the buffer is larger, so bytes of the
                        // next frame stay in the stream.
                        var read = stream.Read(
                            receiveBuffer,
                            got,
                            Math.Min(receiveBuffer.Length, len) - got);
                        if (read == 0)
                            throw new IOException("Connection closed");
                        got += read;

                        // While a frame is only partly read, waits 1 ms before the next Read.
                        if (got != len)
                            Thread.Sleep(1);
                    } while (got != len);
                }

                length = len;
                return receiveBuffer;
            }
            catch
            {
                // the message can't be finished, so the stream has lost its framing
                Close();
            }
            length = 0;
            return null;
        }

        private void Receive()
        {
            try
            {
                // Polls: when data is waiting it reads exactly one frame, then sleeps 10 ms before
                // checking again. An ObjectDisposedException from a stream closed underneath ends
                // the loop quietly.
                while (!closing)
                {
                    if (stream.DataAvailable)
                    {
                        int len;
                        var buffer = InternalReceive(
                            out len);

                        // The handler runs on the receive thread and gets the shared buffer with
                        // offset 0 and the frame length.
                        if (buffer != null && MessageReceived != null)
                            MessageReceived(
                                buffer,
                                0,
                                len);
                    }

                    Thread.Sleep(10);
                }
            }
            catch (ObjectDisposedException) { }
            catch (ThreadInterruptedException) { }
        }

        private void Send()
        {
            try
            {
                while (!closing)
                {
                    // Sleeps TCPClient_SleepTime before each drain, so a queued frame can wait up
                    // to that long. Frames still queued once closing is set are not sent.
                    Thread.Sleep(TCPSettings.TCPClient_SleepTime);
                    byte[] item;
                    while (sendingQueue.TryDequeue(out item))
                    {
                        InternalSendMessage(item);
                    }
                }
            }
            catch (ObjectDisposedException) { }
            catch (ThreadInterruptedException) { }
        }

        /// <summary>
        /// Writes the length prefix and then the payload as two writes on the shared stream; an
        /// IOException closes the client.
        /// </summary>
        private void InternalSendMessage(byte[] data)
        {
            // client is null after Dispose, so data sent after closing is dropped without an
            // error.
            if (client == null)
                return;
            try
            {
                if (stream.CanWrite)
                {
                    stream.Write(
                        LittleEndianBitConverter.GetBytes(data.Length),
                        0,
                        4);

                    stream.Write(
                        data,
                        0,
                        data.Length);
                    // first 4 bytes represent length << breaks everything if not present =\
                    // little endian ONLY
                }
            }
            catch (IOException)
            {
                Close();
                // the server probably disconnected =\
            }
        }
    }
}
