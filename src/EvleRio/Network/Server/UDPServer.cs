using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;
using System.Threading;

namespace EvleRio.Network.Server
{
	/// <summary>
	/// Usage: run StartServer, handle MessageReceived events. Use DisposeConnection to close a connection to a client (without telling the client)
	/// UDPServer only supports a (Username)
	/// </summary>
	public class UDPServer : NetworkServer<UDPServerConnection>
	{
		private Thread serverThread;
		private AutoResetEvent serverSignal;
		private volatile bool serverStopped;
		private Exception startException;
		private int port;
		private UDPServerSettings udpSettings;

		/// <summary>
		/// Create a server containing a port, initialize it. Start it up if startNow is true.
		/// </summary>
		/// <param name="_port">port the server will be running on</param>
		/// <param name="startNow">start the server</param>
		public UDPServer(int _port, bool startNow = false) : this(_port, new UDPServerSettings(), startNow) { }

		/// <summary>
		/// Creates a UDPServer with specified settings.
		/// </summary>
		/// <param name="_port">Port to listen on</param>
		/// <param name="_settings">Settings UDPServer will use </param>
		/// <param name="startNow">Whether to start the server now</param>
		public UDPServer(int _port, UDPServerSettings _settings, bool startNow = false)
		{
			//initialize
			Port = _port;
			serverThread = null;
			UDPSettings = _settings;
			if (startNow)
				StartServer();
		}

		/// <summary>
		/// Port the server listens to
		/// </summary>
		public int Port
		{
			get { return port; }
			private set { port = value; }
		}

		/// <summary>
		/// Server's Settings
		/// </summary>
		public override ServerSettings Settings
		{
			get { return UDPSettings; }
		}

		/// <summary>
		/// Server's Settings specifically for UDP
		/// </summary>
		public UDPServerSettings UDPSettings
		{
			get { return udpSettings; }
			private set { udpSettings = value; }
		}

		/// <summary>
		/// Starts the UDP server
		/// </summary>
		public override void StartServer()
		{
			// Both values are reset before the worker starts, so an earlier failure is never
			// rethrown.
			serverStopped = false;
			startException = null;
			base.StartServer();
			if (serverSignal != null)
				serverSignal.Dispose();
			serverSignal = new AutoResetEvent(false);
			serverThread = new Thread(serverThreadStart);
			serverThread.IsBackground = true;
			serverThread.Name = "UDP Main Worker";
			serverThread.Start();
            // Waits until the socket is bound or setup has failed. A setup exception is rethrown
            // on the caller's thread.
            serverSignal.WaitOne();
			if (startException != null)
				throw startException;
		}

		private void serverThreadStart()
		{
			try
			{
				using (Socket clientListener = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
				{
					// ReuseAddress has to be set before Bind to affect the bind.
					clientListener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
					clientListener.ReceiveTimeout = UDPSettings.UDPServer_ReceiveTimeout;
					clientListener.ReceiveBufferSize = UDPSettings.UDPServer_BufferSize;
					clientListener.SendBufferSize = UDPSettings.UDPServer_BufferSize;
					clientListener.Bind(new IPEndPoint(UDPSettings.Server_IPAddress, Port));

					// One receive array serves every datagram. Uncompressed payloads are handed to
					// MessageReceived in place, so handlers must copy them.
					byte[] byteReceive = new byte[UDPSettings.UDPServer_BufferSize];
					// ReceiveFrom overwrites this with each sender's address.
					EndPoint endPoint = new IPEndPoint(IPAddress.Any, 0);
					serverSignal.Set();
					while (!serverStopped)
					{

						// Polling Available means ReceiveFrom is called only when a datagram is
						// waiting. That lets the loop check serverStopped at least once per sleep.
						if (clientListener.Available == 0)
							Utils.ThreadSleep(UDPSettings.UDPServer_SleepTime);
						int receivedSize = 0;
						try
						{
							if (clientListener.Available > 0)
								receivedSize = clientListener.ReceiveFrom(byteReceive, ref endPoint);
						}
						catch (SocketException exRecv)
						{
							// The datagram was larger than the buffer. It is logged, receivedSize
							// stays 0, and the datagram is dropped. Other receive errors just skip
							// this pass.
							if (exRecv.SocketErrorCode == SocketError.MessageSize)
							{
								Console.WriteLine("Received examination of the maximum udp send size processed");
							}
							else
							{
								continue;
							}
						}
						if (receivedSize > 0)
						{
							//see if the client already exists and if the size of the sent bytes is large enough (essentially not empty)
							UDPServerConnection conn = GetConnectionFromEndPoint((IPEndPoint)endPoint);
							// Byte 0 holds the Semantics value, and the payload starts at byte 1.
							Semantics bitflags = (Semantics)byteReceive[0];
							if (bitflags == Semantics.Connection && conn == null) //accept connection
							{
								try
								{
									//A Connection must contain a username/password identifier
									string identifier = Settings.Encoding.GetString(byteReceive, 1, receivedSize - 1);
									conn = new UDPServerConnection(clientListener, (IPEndPoint)endPoint, UDPSettings);
									int separator = identifier.IndexOf('|');
									int usernameSize = int.Parse(identifier.Substring(0, separator));
									conn.Username = identifier.Substring(separator + 1, usernameSize);
									conn.Password = identifier.Substring(separator + usernameSize + 2);

									if (AllowConnection == null || AllowConnection(conn))
									{
										lock (ClientLock)
										{
											// The connection is added first and then accepted.
											// GetConnectionFromEndPoint ignores it until Accept
											// makes it active.
											CurrentClients.Add(GetNextClientID(), conn);
										}
										conn.Accept();
										RaiseClientConnected(conn);
									}
								}
								catch
								{
									//If connection stops unexpectedly, do nothing.
								}
							}
							else if (bitflags == Semantics.Connection && UDPSettings.UDPServer_RaiseConnectAlways)
							{
								//handle connection packets after the server has accepted the connection
								//Only handled if UDPSettings.UDPServer_RaiseConnectAlways = true
								try
								{
									string identifier = Settings.Encoding.GetString(byteReceive, 1, receivedSize - 1);
									int separator = identifier.IndexOf('|');
									int usernameSize = int.Parse(identifier.Substring(0, separator));
									// Saved so that a refused repeat login leaves the identity
									// that was already accepted unchanged.
									string username = conn.Username, password = conn.Password;
									conn.Username = identifier.Substring(separator + 1, usernameSize);
									conn.Password = identifier.Substring(separator + usernameSize + 2);
									if (AllowConnection == null || AllowConnection(conn))
										RaiseClientConnected(conn);
									else //refused: keep the identity that was accepted
									{
										conn.Username = username;
										conn.Password = password;
									}
								}
								catch { }
							}
							else if (bitflags == Semantics.Message || bitflags == Semantics.CompressedMessage)
							{
								//handle message packages
								if (conn != null)
								{
									try
									{
										// Compressed payloads are decompressed into a new array.
										// Uncompressed ones are passed as the shared buffer at
										// offset 1.
										if (bitflags == Semantics.CompressedMessage)
										{
											byte[] decompressedMessage = EvleRio.Network.Helpers.Compression.Decompress(byteReceive, 1, receivedSize - 1);
											RaiseMessageReceived(conn, decompressedMessage, 0, decompressedMessage.Length);
										}
										else
										{
											RaiseMessageReceived(conn, byteReceive, 1, receivedSize - 1);
										}
									}
									catch { }
								}
							}
						}
					}
				}
			}
			catch (ThreadInterruptedException) { }
			catch (Exception ex) //the socket could not be set up or bound; StartServer throws it
			{
				startException = ex;
				serverSignal.Set();
			}
		}

		/// <summary>
		/// Get the client whose endpoint matches the given endpoint, only returns active clients
		/// </summary>
		/// <param name="endPoint">Endpoint to look for</param>
		/// <returns>The matching connection, or null</returns>
		public UDPServerConnection GetConnectionFromEndPoint(IPEndPoint endPoint)
		{
			// Linear scan under ClientLock. Closed connections are skipped, so a closed endpoint
			// that sends a new Connection packet is treated as a new client.
			lock (ClientLock)
			{
				foreach (UDPServerConnection conn in CurrentClients.Values)
				{
					if (conn.IsActive() && conn.RemoteEndPoint.Equals(endPoint))
						return conn;
				}
				return null;
			}
		}

		/// <summary>
		/// Sends data to every client instead, but ignores client exclude
		/// </summary>
		/// <param name="exclude">client to exclude</param>
		/// <param name="messageBytes">message to send</param>
		public void BroadcastExclude(IServerConnection exclude, byte[] messageBytes, bool closeAfterSend = false)
		{
			lock (ClientLock)
			{
				if (Settings.Server_UseParallelQueueing)
					ForEachClientParallel((KeyValuePair<long, UDPServerConnection> clientPair) =>
					{
						// Compares references, so only that exact connection object is skipped.
						if (clientPair.Value != exclude && clientPair.Value.IsActive())
							clientPair.Value.SendData(messageBytes, closeAfterSend);
					});
				else
					foreach (long a in CurrentClients.Keys)
					{
						if (CurrentClients[a] != exclude)
							SendToClient(a, messageBytes, closeAfterSend);
					}
			}
		}

		/// <summary>
		/// Sends a message to all currently connected clients, ignoring the client specified
		/// </summary>
		/// <param name="exclude">Client to exclude</param>
		/// <param name="message">The message to broadcast</param>
		public void BroadcastExclude(IServerConnection exclude, string message, bool closeAfterSend = false)
		{
			lock (ClientLock)
			{
				if (Settings.Server_UseParallelQueueing)
					ForEachClientParallel((KeyValuePair<long, UDPServerConnection> clientPair) =>
					{
						if (clientPair.Value != exclude && clientPair.Value.IsActive())
							ServerConnectionExt.SendText(clientPair.Value, message, closeAfterSend);
					});
				else
					foreach (long a in CurrentClients.Keys)
					{
						if (CurrentClients[a] != exclude)
							SendToClient(a, message, closeAfterSend);
					}
			}
		}

		/// <summary>
		/// Stops this UDP server.
		/// </summary>
		public override void Dispose()
		{
			// No socket is closed here. The worker notices serverStopped on its next pass, and its
			// using block then disposes the socket. The Join is skipped if Dispose runs on the
			// worker itself.
			serverStopped = true;
			if (serverThread != null)
			{
				if (Thread.CurrentThread != serverThread)
				{
					serverThread.Join();
				}
				serverThread = null;
			}
			if (serverSignal != null)
			{
				serverSignal.Dispose();
				serverSignal = null;
			}
		}
	}

	/// <summary>
	/// A UDP server connection that keeps track of a known endpoint/username pairing
	/// </summary>
	public class UDPServerConnection : IServerConnection, IDisposable
	{
		private UDPServerSettings settings;
		/// <summary>
		/// This is the server's shared socket, so every connection sends through it.
		/// </summary>
		private Socket clientListener; //serverside socket
		private IPEndPoint endPoint; //clientside endpoint
		private bool acceptStatus;

		internal UDPServerConnection(Socket clientListen, IPEndPoint _endPoint, UDPServerSettings Settings)
		{
			ClientListener = clientListen;
			RemoteEndPoint = _endPoint;
			settings = Settings;
		}

		private Socket ClientListener
		{
			get { return clientListener; }
			set { clientListener = value; }
		}

		internal IPEndPoint RemoteEndPoint
		{
			get { return endPoint; }
			private set { endPoint = value; }
		}

		/// <summary>
		/// Returns whether this connection is considered active
		/// </summary>
		public bool Active { get { return acceptStatus; } set { acceptStatus = value; } }

		/// <summary>
		/// Settings the server uses
		/// </summary>
		public ServerSettings Settings
		{
			get { return settings; }
		}

		internal void Accept()
		{
			Active = true;
		}

		/// <summary>
		/// Whether this connection is active/accepted by the server
		/// </summary>
		/// <returns></returns>
		public bool IsActive()
		{
			return Active;
		}

		/// <summary>
		/// Sends data, and closes the connection afterwards if closeAfterSend is true
		/// </summary>
		/// <param name="data">Data to send</param>
		/// <param name="closeAfterSend">Whether to close the connection after sending</param>
		public void SendData(byte[] data, bool closeAfterSend = false)
		{
			if (IsActive())
			{
				byte[] dataOut;
				struct_udpsend toSend;
				// When the threshold is -1, compression never happens. Otherwise, payloads at or
				// above the threshold are compressed.
				if (data.Length >= settings.UDPServer_CompressThreshold && settings.UDPServer_CompressThreshold != -1)
				{
					toSend.messageToSend = EvleRio.Network.Helpers.Compression.Compress(data);
					toSend.Semantic = Semantics.CompressedMessage;
				}
				else
				{
					toSend.messageToSend = data;
					toSend.Semantic = Semantics.Message;
				}
				dataOut = toSend.ToBytes();

				// This only warns. The datagram is still sent.
				if (settings.Debug_WarnUDPSize.HasValue && dataOut.Length > settings.Debug_WarnUDPSize.Value)
					Console.WriteLine("WARNING: Sending more than maximum size to UDP client: " + dataOut.Length);
				ClientListener.SendTo(dataOut, RemoteEndPoint);
				if(closeAfterSend)
					Close();
			}
		}

		/// <summary>
		/// Closes this connection, now returns false
		/// </summary>
		public void Close()
		{
			// Only marks the connection inactive. Nothing is sent to the client, and the shared
			// socket stays open.
			Active = false;
		}
		
		/// <summary>
		/// Closes this connection, now returns false in IsActive
		/// </summary>
		public void Dispose()
		{
			Close();
		}

		/// <summary>
		/// IP of this connection, taken from endPoint.Address
		/// </summary>
		public IPAddress IP
		{
			// Still readable after Close.
			get { return RemoteEndPoint.Address; }
		}

		/// <summary>
		/// Username provided by the user
		/// </summary>
		public string Username { get; set; }

		/// <summary>
		/// Password provided by the user
		/// </summary>
		public string Password { get; set; }

		/// <summary>
		/// A user defined Object usually containing a player/user object
		/// </summary>
		public object TagSession { get; set; }

		/// <summary>
		/// User defined Object
		/// </summary>
		public object Tag1 { get; set; }

		/// <summary>
		/// User defined Object
		/// </summary>
		public object Tag2 { get; set; }

		/// <summary>
		/// User defined Object
		/// </summary>
		public object Tag3 { get; set; }

		public override string ToString()
		{
			return "(UDPServerConnection: User=" + Username + "; IP=" + IP + "; Active=" + Active + ")";
		}
	}

}
