/*
 * Runs a loopback demo in which a TCP server on a free port accepts named clients and refuses the
 * one named intruder. The server echoes each text back to its sender and can broadcast to
 * everyone. Three clients log in. The main thread then polls a counter that the client receive
 * callbacks raise, to step through the exchange. Finally it closes the clients and disposes the
 * server.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using EvleRio.Network;
using EvleRio.Network.Client;
using EvleRio.Network.Server;

class Program
{
    /// <summary>
    /// Counts messages received by all clients; it is raised with Interlocked so that increments
    /// from concurrent callbacks are not lost.
    /// </summary>
    static int received;

    static void Main()
    {
        // Binding to port 0 makes the OS choose a free port, which is read and then released so
        // that TCPServer can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint) listener.LocalEndpoint).Port;
        listener.Stop();

        var server = new TCPServer(port, new TCPServerSettings { Server_IPAddress = IPAddress.Loopback });
        server.AllowConnection = conn => conn.Username != "intruder";
        server.ClientConnected += conn => Console.WriteLine("server: " + conn.Username + " connected");
        server.MessageReceived += (conn, message, offset, count) =>
        {
            var text = Encoding.ASCII.GetString(message, offset, count);
            Console.WriteLine("server got from " + conn.Username + ": " + text);
            conn.SendText("you said " + text);
        };
        server.StartServer();

        var clients = new[] { "alice", "bob", "intruder" }.Select(name =>
        {
            var client = new TCPClient("127.0.0.1", port) { Username = name, Password = "secret" };
            client.MessageReceived += (message, offset, count) =>
            {
                Console.WriteLine(name + " got: " + Encoding.ASCII.GetString(message, offset, count));
                Interlocked.Increment(ref received);
            };
            client.StartClient();
            return client;
        }).ToList();

        // The wait is for two clients, not three, because AllowConnection turns away intruder.
        WaitFor(() => server.GetClientCount() == 2);
        clients[0].SendText("hello");
        // alice's echo brings received to 1; the broadcast then adds one each for alice and bob,
        // making 3.
        WaitFor(() => received == 1);
        server.Broadcast("welcome, all");
        WaitFor(() => received == 3);
        Console.WriteLine("clients on the server: " + server.GetClientCount());

        clients.ForEach(c => c.Close());
        server.Dispose();
    }

    static void WaitFor(Func<bool> condition)
    {
        var watch = Stopwatch.StartNew();
        // After 5000 ms WaitFor returns even if the condition is still false, so the demo carries
        // on regardless.
        while (!condition() && watch.ElapsedMilliseconds < 5000)
            Thread.Sleep(10);
    }
}
