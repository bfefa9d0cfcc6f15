/*
 * Converts messages to and from UTF-8 text; Deserialize returns a string cast to T, so T must be
 * string.
 */
using System.Text;

namespace Ixvino.IMR.Socket
{
    public class StringSerializeProvider : ISerializeProvider
    {
        public T Deserialize<T>(byte[] messageraw)
        {
            // A null input decodes as an empty string.
            if (messageraw == null) messageraw = new byte[0];
            var result = Encoding.UTF8.GetString(messageraw);
            return (T)(object)result;
        }

        public byte[] Serialize<T>(T message)
        {
            return Encoding.UTF8.GetBytes(message.ToString());
        }
    }
}
