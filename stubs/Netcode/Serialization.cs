// Stand-in for Unity's Netcode for GameObjects (serialization interfaces), written here from the game's callers; not the maker's code.
namespace Unity.Netcode
{
    /// <summary>A reader or writer of network buffers.</summary>
    public interface IReaderWriter
    {
    }

    /// <summary>A struct that writes itself to the network; in one process nothing is ever sent, so nothing calls it.</summary>
    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    /// <summary>Reads or writes values; callers cannot make one, and one process never serializes.</summary>
    public struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        public void SerializeValue<T>(ref T value)
        {
        }
    }
}
