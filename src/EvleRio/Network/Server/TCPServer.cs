using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using EvleRio.Network.Helpers;

namespace EvleRio.Network.Server
{
	/// <summary>
	/// A server for TCP client connectinos. I.e. I am a server
	/// </summary>
	public class TCPServer : NetworkServer<TCPServerConnection>
	{
		private Thread serverThread;
		private TcpListener listener;
		private AutoResetEvent serverSignal;
		private volatile bool serverStopped;
		private int port;
		private TCPServerSettings tcpSettings;

		/// <summary>
		/// Create a server containing a port, initialize it. Start it if startNow is true
		/// </summary>
		/// <param name="_port">port the server will be running on</param>
		/// <param name="startNow">start the server</param>
		public TCPServer(int _port, bool startNow = false) : this(_port, new TCPServerSettings(), startNow) { }

		/// <summary>
		/// Create a server with specfied settings, and start if startNow is true
		/// </summary>
		/// <param name="_port">The port the server will be running on</param>
		/// <param name="_settings">Settings to use</param>
		/// <param name="startNow">whether to start the server</param>
		public TCPServer(int _port, TCPServerSettings _settings, bool startNow = false)
		{
			Port = _port;
			serverThread = null;
			listener = null;
			TCPSettings = _settings;
			if (startNow)
				StartServer();
		}

		/// <summary>
		/// Port the server listens on
		/// </summary>
		public int Port
		{
			get { return port; }
			private set { port = value; }
		}

		/// <summary>
		/// Server's settings
		/// </summary>
		public override ServerSettings Settings
		{
			get { return TCPSettings; }
		}

		/// <summary>
		/// Server's settings specifically for TCP
		/// </summary>
		public TCPServerSettings TCPSettings
		{
			get { return tcpSettings; }
			private set { tcpSettings = value; }
		}

		/// <summary>
		/// Starts the server
		/// </summary>
		public override void StartServer()
		{
			base.StartServer();
			if (serverSignal != null)
				serverSignal.Dispose();
			serverSignal = new AutoResetEvent(false);
			serverStopped = false;
			// The listener is started before the accept thread runs, so AcceptTcpClient never sees
			// a listener that has not started.
			listener = new TcpListener(Settings.Server_IPAddress, Port);
			listener.Start();
			serverThread = new Thread(serverThreadStart);
			serverThread.Name = "TCP Main Worker";
			serverThread.IsBackground = true;
			serverThread.Start();
			// Blocks until serverThreadStart signals, so StartServer returns only after the accept
			// loop is running.
			serverSignal.WaitOne();
		}

		private void serverThreadStart()
		{
			serverSignal.Set();
			while (!serverStopped)
			{
				try
				{
					// This blocks until a client arrives. listener.Stop in Dispose makes it throw,
					// and the catch turns that into loop exit.
					TcpClient client = listener.AcceptTcpClient();
					// Each client's login runs on its own thread, so a slow or silent login never
					// holds up accepting other clients.
					Thread acceptThread = new Thread(acceptClient);
					acceptThread.Name = "TCP Client Accept " + client.Client.RemoteEndPoint;
					acceptThread.IsBackground = true;
					acceptThread.Start(client);
				}
				catch
				{
					serverStopped = true;
				}
			}
		}
		private void acceptClient(object clientObj)
		{
			try
			{
				TcpClient client = clientObj as TcpClient;
				// When the timeout is null, the socket's own defaults stay in place.
				if (TCPSettings.TCPServer_Timeout.HasValue)
				{
					client.SendTimeout = TCPSettings.TCPServer_Timeout.Value;
					client.ReceiveTimeout = TCPSettings.TCPServer_Timeout.Value;
				}
				client.NoDelay = TCPSettings.TCPServer_NoDelay;
				NetworkStream networkStream = client.GetStream();
				TCPServerConnection c = new TCPServerConnection(client, RaiseMessageReceived, TCPSettings);
				// The username and password frames are each limited to TCPServer_MaxLoginSize (128
				// by default) before any buffer is allocated. The limit is cleared below so that
				// later messages use TCPServer_MaxSize.
				c.maxMessageSize = TCPSettings.TCPServer_MaxLoginSize;
				c.Username = c.recvString();
				// A failed read closes the connection inside recvBytes, so Connected is false
				// here.
				if (!c.Connected) //user failed to login
					return;
				c.Password = c.recvString();
				if (!c.Connected) //user failed to login
					return;
				c.maxMessageSize = null;
				// A null AllowConnection accepts everyone.
				if (AllowConnection == null || AllowConnection(c))
				{
					lock (ClientLock)
					{
						CurrentClients.Add(GetNextClientID(), c);
					}
					RaiseClientConnected(c);
					// The threads start only after ClientConnected is raised, so the handler
					// always runs before the first MessageReceived for this client.
					c.startTcpThreads();
				}
				else //Do not accept connection
				{
					client.Close();
					networkStream.Close();
				}
			}
			catch
			{
				(clientObj as TcpClient).Close();
			}
		}

		/// <summary>
		/// Terminate the server
		/// </summary>
		public override void Dispose()
		{
			serverStopped = true;
			if (listener != null)
			{
				listener.Stop();
				listener = null;
			}
			if (serverThread != null)
			{
				// Dispose can run on the accept thread itself, and joining that thread from itself
				// would never return.
				if (Thread.CurrentThread != serverThread)
					serverThread.Join();
				serverThread = null;
			}
			if (serverSignal != null)
			{
				serverSignal.Dispose();
				serverSignal = null;
			}
			lock (ClientLock)
			{
				foreach (TCPServerConnection client in CurrentClients.Values)
					client.Dispose();
				CurrentClients.Clear();
			}
		}
	}

	/// <summary>
	/// A connection from the server to a client. Specify a queue which will fetch updates
	/// </summary>
	public class TCPServerConnection : IServerConnection, IDisposable
	{
		private NetworkStream ns;
		private Thread threadRecv;
		private Thread threadSend;
		private volatile bool stopping;
		private ServerMessageReceived MessageReceivedEvent;
		private Queue<struct_sendData> sendDataQueue;
		private TCPServerSettings settings;
		private byte[] byteHolder;
		internal int? maxMessageSize = null;

		private TcpClient client;

		/// <summary>
		/// The threads are created here but started only by startTcpThreads, after login succeeds.
		/// Until then recvString reads on the caller's thread.
		/// </summary>
		internal TCPServerConnection(TcpClient Client, ServerMessageReceived MessageReceivedEvent, TCPServerSettings Settings)
		{
			stopping = false;
			this.Client = Client;
			ns = Client.GetStream();
			this.MessageReceivedEvent = MessageReceivedEvent;
			settings = Settings;
			sendDataQueue = new Queue<struct_sendData>();
			threadRecv = new Thread(
				() =>
				{
					try
					{
						while (!stopping)
						{
							try
							{
								if (ns.DataAvailable)
								{
									int messageSize;
									// The returned array is the shared byteHolder, and only the
									// first messageSize bytes are valid. A handler must copy what
									// it keeps, because the next receive overwrites it.
									byte[] message = recvBytes(out messageSize);
									if (message != null)
										MessageReceivedEvent(this, message, 0, messageSize);
								}
								else
									Utils.ThreadSleep(settings.TCPServer_RecvSleepTime);
							}
							catch { }
						}
					} catch (System.Threading.ThreadInterruptedException) { }
					return;
				});

			threadRecv.Name = "TCP Worker Recv " + Client.Client.RemoteEndPoint;
			threadRecv.IsBackground = true;

			threadSend = new Thread(send);
			threadSend.Name = "TCP Worker Send " + Client.Client.RemoteEndPoint;
			threadSend.IsBackground = true;
		}

		/// <summary>
		/// The client the server is connected to
		/// </summary>
		public TcpClient Client
		{
			get { return client; }
			private set { client = value; }
		}

		/// <summary>
		/// Settings used for the server
		/// </summary>
		public ServerSettings Settings
		{
			get { return settings; }
		}

		/// <summary>
		/// IP of the connection
		/// </summary>
		public IPAddress IP
		{
			get
			{
				if (IsActive())
					return (Client.Client.RemoteEndPoint as IPEndPoint).Address;
				return null;
			}
		}

		/// <summary>
		/// Connected to the server
		/// </summary>
		public bool Connected
		{
			get { return IsActive() && Client.Connected; }
		}

		/// <summary>
		/// Username of the connection, as send by the client
		/// </summary>
		public string Username { get; set; }

		/// <summary>
		/// Password of the user, as send by the client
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

		/// <summary>
		/// Whether the connection is active
		/// </summary>
		/// <returns></returns>
		public bool IsActive()
		{
			return !stopping;
		}

		/// <summary>
		/// helper method to start the threads
		/// </summary>
		internal void startTcpThreads()
		{
			threadRecv.Start();
			threadSend.Start();
		}

		/// <summary>
		/// Receive a string from the client, typically only used at the start of the connection when username and password are send
		/// </summary>
		/// <returns>String</returns>
		internal string recvString()
		{
			try
			{

				int size;
				byte[] bytes = recvBytes(out size);
				// If recvBytes failed, bytes is null and GetString throws. The catch then returns
				// null.
				return Settings.Encoding.GetString(bytes, 0, size);
			}
			catch
			{
				return null;
			}
		}

		private byte[] recvBytes(out int length)
		{
			try
			{
				int totalRead;
				//Receive the 4 byte header
				byte[] header = new byte[4];
				// Read may return fewer than 4 bytes, so the header is read in a loop. A return of
				// 0 means the peer closed.
				totalRead = ns.Read(header, 0, 4);
				while (totalRead != 4)
				{
					int headerRead = ns.Read(header, totalRead, 4 - totalRead);
					if (headerRead == 0)
						throw new System.IO.IOException("Connection closed");
					totalRead += headerRead;
				}
				//Read the next (length) bytes into the byteHolder array
				int recvLength = EvleRio.Network.Helpers.LittleEndianBitConverter.ToInt32(header, 0);
				int MaxMessageSize = settings.TCPServer_MaxSize;
				if (maxMessageSize.HasValue)
					MaxMessageSize = maxMessageSize.Value;

				// This is checked before allocating, so an announced length above the limit never
				// reserves memory.
				if (recvLength > MaxMessageSize)
				{
					Close();
					throw new ArgumentOutOfRangeException("Message size too large!", "Recv length: " + recvLength + ", Max Size: " + MaxMessageSize);
				}
				
				//Make sure array is large enough
				if (byteHolder == null || byteHolder.Length < recvLength)
					byteHolder = new byte[recvLength];

				// A zero-length message returns the buffer with length 0 and reads no body.
				if (recvLength != 0)
				{
					//Read all recvLength bytes
					totalRead = 0;
					do
					{
						int bodyRead = ns.Read(byteHolder, totalRead, recvLength - totalRead);
						if (bodyRead == 0)
							throw new System.IO.IOException("Connection closed");
						totalRead += bodyRead;
						if (totalRead != recvLength)
							Thread.Sleep(settings.TCPServer_RecvWaitSleepTime);
					} while (totalRead != recvLength);
				}
				length = recvLength;
				return byteHolder;
			}
			catch
			{
				//the message can't be finished, so the stream has lost its framing
				Close();
			}
			// Reached on any failure, after the connection has been closed.
			length = 0;
			return null;
		}

		private void send()
		{
			try
			{
				while (!stopping)
				{
					bool hasData = false;
					struct_sendData data = default(struct_sendData);
					// Only the dequeue is done under the lock. The network writes happen outside
					// it, so SendData callers never wait on the socket.
					lock (sendDataQueue)
					{
						hasData = sendDataQueue.Count > 0;
						if (hasData)
							data = sendDataQueue.Dequeue();
					}

					if (hasData)
					{
						try
						{
							int Length = data.DataToSend.Length;
							// Uses the same framing recvBytes expects. For example, a 300-byte
							// payload is sent as 2C 01 00 00 followed by the 300 bytes.
							byte[] lengthData = EvleRio.Network.Helpers.LittleEndianBitConverter.GetBytes(Length);
							//Send the size of the message first
							ns.Write(lengthData, 0, lengthData.Length);
							//Then send the message
							ns.Write(data.DataToSend, 0, Length);
							if (data.CloseAfterSend)
								Close();
						}
						catch (System.IO.IOException ex)
						{
							// Only aborted, reset or shut-down sockets close the connection. Any
							// other IO error drops this one message, and the loop keeps sending.
							if (ex.InnerException is System.Net.Sockets.SocketException)
							{
								var se = (ex.InnerException as System.Net.Sockets.SocketException).SocketErrorCode;
								if (se == SocketError.ConnectionAborted || se == SocketError.ConnectionReset || se == SocketError.Shutdown)
									Close();
							}
						}
						catch { }
					}
					else
						Utils.ThreadSleep(settings.TCPServer_SendSleepTime);
				}
			} catch (System.Threading.ThreadInterruptedException) { }
			return;
		}

		/// <summary>
		/// Adds data to a queue that keeps appending and sending data
		/// </summary>
		/// <param name="_data">Data to send</param>
		public void SendData(byte[] _data, bool _closeAfterSend = false)
		{
			if (stopping) //no need to send data to a closed connection
				return;
			struct_sendData workHolder = new struct_sendData { DataToSend = _data, CloseAfterSend = _closeAfterSend };
			lock (sendDataQueue)
			{
				sendDataQueue.Enqueue(workHolder);
			}
		}

		/// <summary>
		/// Sends data, but pushes it to the front of the queue so it gets send first
		/// </summary>
		/// <param name="_data">Data to send</param>
		/// <param name="_closeAfterSend">Closes the connection after sending the data</param>
		public void SendDataJumpQueue(byte[] _data, bool _closeAfterSend = false)
		{
			if (stopping) //no need to send data to a closed connection
				return;
			struct_sendData workHolder = new struct_sendData { DataToSend = _data, CloseAfterSend = _closeAfterSend };
			lock (sendDataQueue)
			{
				// Adds the new entry at the back, then moves the earlier entries behind it. For
				// example, [A,B] plus J gives [A,B,J] and then [J,A,B]. The newest jump-queue
				// entry always goes first.
				int entries = sendDataQueue.Count;
				sendDataQueue.Enqueue(workHolder);
				for (; entries > 0; entries--)
				{ //simulate stack use
					sendDataQueue.Enqueue(sendDataQueue.Dequeue());
				}
			}
		}

		/// <summary>
		/// Closes the connection
		/// </summary>
		public void Close()
		{
			Dispose();
		}

		/// <summary>
		/// Closes the connection
		/// </summary>
		public void Dispose()
		{
			// Setting stopping first lets both worker loops exit. The Joins are skipped on a
			// worker's own thread, because Close is called from inside recv and send.
			stopping = true;
			if (ns != null)
			{
				ns.Dispose();
				ns = null;
			}
			if (Client != null)
			{
				Client.Close();
				Client = null;
			}
			if (threadRecv != null)
			{
				if (threadRecv != Thread.CurrentThread)
					threadRecv.Join();
			}
			if (threadSend != null)
			{
				if (threadSend != Thread.CurrentThread)
					threadSend.Join();
			}
		}

		public override string ToString()
		{
			return "(TCPServerConnection: User=" + Username + "; IP=" + IP + "; Active=" + !stopping + ")";
		}
	}
}
