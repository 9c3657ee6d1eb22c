namespace EvleRio.Network.Server
{
	/// <summary>
	/// The first byte of every datagram; the values pair with EvleRio.Network.Client.MessageType.
	/// </summary>
	public enum Semantics : byte
	{
		Connection = 1,
		Message = 2,
		CompressedMessage = 4
	}

	/// <summary>
	/// A datagram sent by UDPServerConnection.
	/// </summary>
	public struct struct_udpsend
	{
		public byte[] messageToSend;
		public Semantics Semantic;

		/// <summary>
		/// The Semantic byte followed by messageToSend.
		/// </summary>
		public byte[] ToBytes()
		{
			byte[] data = new byte[messageToSend.Length + 1];
			data[0] = (byte)Semantic;
			messageToSend.CopyTo(data, 1);
			return data;
		}
	}

	/// <summary>
	/// An entry of TCPServerConnection's send queue.
	/// </summary>
	public struct struct_sendData
	{
		public byte[] DataToSend;
		public bool CloseAfterSend;
	}
}
