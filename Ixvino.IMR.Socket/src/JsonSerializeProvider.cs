/*
 * Turns objects into UTF-8 JSON bytes with Newtonsoft.Json and back. Deserialize swallows every
 * exception and yields default(T), so callers such as Receiver must treat a null result as a
 * failed parse.
 */
using Ixvino.IMR.Helper;
using Newtonsoft.Json;
using System.Text;

namespace Ixvino.IMR.Socket
{
    /// <summary>
    /// JSON序列化接口
    /// </summary>
    public class JsonSerializeProvider : ISerializeProvider
    {
        /// <summary>
        /// 反序列化
        /// </summary>
        public T Deserialize<T>(byte[] messageraw)
        {
            try
            {
                string strmsg = System.Text.Encoding.UTF8.GetString(messageraw);
                return JsonConvert.DeserializeObject<T>(strmsg);
            }
            catch
            {
                // For reference types default(T) is null. For value types it is the zero value,
                // which cannot be told apart from a real zero.
                return default(T);
            }
        }

        /// <summary>
        /// 序列化
        /// </summary>
        public byte[] Serialize<T>(T message)
        {
            string strmsg = JsonConvert.SerializeObject(message);
            return System.Text.Encoding.UTF8.GetBytes(strmsg);
        }
    }
}
