/*
 * Defines the server-side contracts: callbacks for received data, for new connections and for
 * admitting a connection. It also defines a per-connection view with sending and a liveness check.
 * The generic IServer ties its client map, keyed by long ID, to one connection type and offers
 * iteration and sending to one client by ID.
 */
using System;
using System.Collections.Generic;

namespace EvleRio.Network.Server
{
	public delegate void ServerMessageReceived(IServerConnection conn, byte[] message, int offset, int count);
	public delegate void ClientConnected(IServerConnection conn);

	/// <summary>
	/// Returns true to accept the connection.
	/// </summary>
	public delegate bool AllowClientConnection(IServerConnection conn);

	public interface IServerConnection
	{
		ServerSettings Settings { get; }
		string Username { get; }
		bool IsActive();
		void SendData(byte[] data, bool closeAfterSend = false);
	}

	public interface IServer<T> where T : IServerConnection
	{
		ServerSettings Settings { get; }
		void ForEachClient(Action<KeyValuePair<long, T>> action);
		void ForEachClientParallel(Action<KeyValuePair<long, T>> action);
		void SendToClient(long clientID, byte[] messageBytes, bool closeAfterSend = false);
		TReturn ForEachClientFunc<TReturn>(Func<KeyValuePair<long, T>, TReturn> action);
	}
}
