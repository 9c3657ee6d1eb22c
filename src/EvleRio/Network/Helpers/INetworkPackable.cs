namespace EvleRio.Network.Helpers
{
    /// <summary>
    /// A value that NetPack.Pack2 sends as the text it gives.
    /// </summary>
    public interface INetworkPackable
    {
        string ToNetworkPackedString();
    }
}
