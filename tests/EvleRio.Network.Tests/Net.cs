/*
 * Test helpers that find free loopback TCP and UDP ports by binding port 0 and reading what the OS
 * assigned, plus a polling wait with a deadline.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace EvleRio.Network.Tests
{
    static class Net
    {
        public static int FreeTcpPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            // The port is released before it is returned, so the caller can bind it afterwards.
            listener.Stop();
            return port;
        }

        public static int FreeUdpPort()
        {
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                return ((IPEndPoint) socket.LocalEndPoint).Port;
            }
        }

        /// <summary>
        /// Polls until the condition holds or the deadline passes; returns the last answer.
        /// </summary>
        public static bool Until(Func<bool> condition, int milliseconds = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                // With a 500 ms deadline and 10 ms sleeps, roughly 50 polls happen before giving
                // up.
                if (watch.ElapsedMilliseconds > milliseconds)
                    return condition();
                Thread.Sleep(10);
            }
            return true;
        }
    }
}
