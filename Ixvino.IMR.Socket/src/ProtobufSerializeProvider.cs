using ProtoBuf;
using System.IO;

namespace Ixvino.IMR.Socket
{
    /// <summary>
    /// Protobuf序列化
    /// </summary>
    public class ProtobufSerializeProvider : ISerializeProvider
    {
        /// <summary>
        /// 反序列化
        /// </summary>
        public T Deserialize<T>(byte[] messageraw)
        {
            using (MemoryStream Stream = new MemoryStream(messageraw))
            {
                T obj = Serializer.Deserialize<T>(Stream);
                return obj;
            }

        }

        /// <summary>
        /// 序列化
        /// </summary>
        public byte[] Serialize<T>(T message)
        {
            using (MemoryStream Stream = new MemoryStream())
            {
                Serializer.Serialize(Stream, message);
                byte[] b = Stream.ToArray();
                return b;
            }
        }
    }
}
