/*
 * Declares the client receive callback and the minimal client contract for sending raw bytes.
 */
namespace EvleRio.Network.Client
{
    public delegate void ClientMessageReceived(byte[] message, int offset, int count);

    public interface IClient
    {
        NetworkSettings Settings { get; }

        void SendData(byte[] data);
    }
}
