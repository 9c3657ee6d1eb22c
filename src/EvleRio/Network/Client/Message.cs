namespace EvleRio.Network.Client
{
    /// <summary>
    /// The first byte of every datagram; the values pair with EvleRio.Network.Server.Semantics.
    /// </summary>
    public enum MessageType : byte
    {
        Login = 1,
        Default_UnReliable = 2,
        Default_UnReliable_Compressed = 4
    }

    /// <summary>
    /// A datagram queued by UDPClient.
    /// </summary>
    public class Message
    {
        public MessageType MessageType;
        public byte[] Data;

        /// <summary>
        /// The type byte followed by Data.
        /// </summary>
        public byte[] GetData()
        {
            var data = new byte[Data.Length + 1];
            data[0] = (byte) MessageType;
            Data.CopyTo(data, 1);
            return data;
        }
    }
}
