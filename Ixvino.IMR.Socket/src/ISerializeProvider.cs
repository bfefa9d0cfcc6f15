/*
 * Contract that turns typed messages into bytes and back.
 */
namespace Ixvino.IMR.Socket
{
    public interface ISerializeProvider
    {
        byte[] Serialize<T>(T message);
        T Deserialize<T>(byte[] messageraw);
    }
}
