/*
 * Reads and writes Redis string values as byte arrays in a chosen database number, sharing one
 * ConnectionMultiplexer per connection string across all instances through a locked static cache.
 */
using System;
using System.Collections.Generic;
using StackExchange.Redis;

namespace Ixvino.IMR
{
    /// <summary>
    /// Redis 读写（StackExchange.Redis）
    /// </summary>
    public class RedisServer
    {
        /// <summary>
        /// Shared by every instance and guarded by the constructor's lock, so the first
        /// construction for a given string connects and later ones reuse that connection.
        /// </summary>
        private static readonly Dictionary<string, ConnectionMultiplexer> _connections = new Dictionary<string, ConnectionMultiplexer>();
        private readonly ConnectionMultiplexer _connection;

        /// <summary>
        /// 同一连接字符串共用一个连接
        /// </summary>
        public RedisServer(string connection)
        {
            lock (_connections)
            {
                if (!_connections.TryGetValue(connection, out _connection))
                {
                    _connections[connection] = _connection = ConnectionMultiplexer.Connect(connection);
                }
            }
        }

        /// <summary>
        /// 取值，不存在时返回 null
        /// </summary>
        public byte[] Get(int db, string key)
        {
            return _connection.GetDatabase(db).StringGet(key);
        }

        public void Set(int db, string key, byte[] value, int expireSeconds)
        {
            // An existing key is overwritten, and the value expires expireSeconds after the write;
            // for example, 60 gives a one-minute lifetime.
            _connection.GetDatabase(db).StringSet(key, value, TimeSpan.FromSeconds(expireSeconds));
        }
    }
}
