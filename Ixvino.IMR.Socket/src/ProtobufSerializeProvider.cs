/*
 * Encodes and decodes objects with protobuf-net through memory streams. Unlike the JSON provider,
 * it lets decoding exceptions reach the caller, and T must be a type protobuf-net can map, such as
 * a ProtoContract class.
 */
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
            using (MemoryStream stream = new MemoryStream(messageraw))
            {
                return Serializer.Deserialize<T>(stream);
            }

        }

        /// <summary>
        /// 序列化
        /// </summary>
        public byte[] Serialize<T>(T message)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                Serializer.Serialize(stream, message);
                return stream.ToArray();
            }
        }
    }
}
