using System.Net;
using System.Net.Sockets;

namespace EvleRio.Network
{
	/// <summary>
	/// Class to hold server settings, like IP Address, and protocol type
	/// </summary>
	public class ServerSettings : NetworkSettings
	{
		/// <summary>
		/// Server binds to this IP. Default IPAddress.Any.
		/// </summary>
		public IPAddress Server_IPAddress = IPAddress.Any;

		/// <summary>
		/// Whether to use thread pooling when sending data
		/// </summary>
		public bool Server_UseParallelQueueing = true;

		public ServerSettings() : base() { }
		/// <summary>
		/// Copies the base fields through base(toCopy) and then the two server fields. A field
		/// added to this class must also be copied here, or copies get its default value.
		/// </summary>
		public ServerSettings(ServerSettings toCopy) : base(toCopy)
		{
			Server_IPAddress = toCopy.Server_IPAddress;
			Server_UseParallelQueueing = toCopy.Server_UseParallelQueueing;
		}

	}

	/// <summary>
	/// Class to hold client settings pertaining to TCP (i.e. sleep time, timeout)
	/// </summary>
	public class TCPClientSettings : NetworkSettings
	{
		public int TCPClient_SleepTime = 1;
		public bool TCPClient_SendInstantly = true;
		public bool TCPClient_NoDelay = true;

		/// <summary>
		/// 0 means no timeout, else, it times out after x milliseconds
		/// </summary>
		public int? TCPClient_Timeout = null;
	}

	/// <summary>
	/// Class to hold server settings pertaining to TCP (i.e. maximum size)
	/// </summary>
	public class TCPServerSettings : ServerSettings
	{
		/// <summary>
		/// How large the sent data is allowed to be (before  allocating memory!)
		/// </summary>
		public int TCPServer_MaxSize = 32 * 1024 * 1024; //32 MiB

		/// <summary>
		/// Override the TCPServer_MaxSize when handling a login (i.e. you don't want to allow big logins)
		/// </summary>
		public int? TCPServer_MaxLoginSize = 128;

		/// <summary>
		/// Sleep time in MS when receiving data from a client
		/// </summary>
		public int TCPServer_RecvSleepTime = 1; //ms

		/// <summary>
		/// Sleep time in MS when sending data to a client
		/// </summary>
		public int TCPServer_SendSleepTime = 1; //ms

		/// <summary>
		/// Sleep time in only when reading specific packets
		/// </summary>
		public int TCPServer_RecvWaitSleepTime = 1;

		/// <summary>
		/// Whether to disable Nagle's algorithm for sending packets
		/// </summary>
		public bool TCPServer_NoDelay = true;

		/// <summary>
		/// 0 means no timeout, else, it times out after x milliseconds
		/// </summary>
		public int? TCPServer_Timeout = null;
	}

	/// <summary>
	/// Class to hold UDP client settings (i.e. sleep times/bufer sizes)
	/// </summary>
	public class UDPClientSettings : NetworkSettings
	{
		public int UDPClient_SleepTime = 1;
		public int UDPClient_BufferSize = 8192; //8 KiB
		public int UDPClient_ReceiveTimeout = 1000;

		/// <summary>
		/// UDPClient_CompressThreshold and UDPServer_CompressThreshold both default to 512.
		/// </summary>
		public int UDPClient_CompressThreshold = 512;
	}

	/// <summary>
	/// Class to hold settings of UDP servers (i.e. sleep times/ buffer sizes)
	/// </summary>
	public class UDPServerSettings : ServerSettings
	{
		/// <summary>
		/// When true, a Connection packet from an endpoint that is already accepted goes through
		/// AllowConnection again and can raise ClientConnected a second time.
		/// </summary>
		public bool UDPServer_RaiseConnectAlways = false;
		public int UDPServer_SleepTime = 1;
		/// <summary>
		/// This also sizes the server's receive array. A datagram larger than this is dropped.
		/// </summary>
		public int UDPServer_BufferSize = 8192; //8 KiB
		public int UDPServer_ReceiveTimeout = 1000;
		/// <summary>
		/// Payloads of at least this many bytes are compressed, and -1 turns compression off. For
		/// example, with 512 a 512-byte payload is compressed and a 511-byte one is not.
		/// </summary>
		public int UDPServer_CompressThreshold = 512;
	}
}
