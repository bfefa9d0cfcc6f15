using System;
using StackExchange.Redis;

namespace Ixvino.IMR
{
    /// <summary>
    /// Redis 读写（StackExchange.Redis）
    /// </summary>
    public class RedisServer
    {
        private readonly ConnectionMultiplexer _connection;

        public RedisServer(string connection)
        {
            _connection = ConnectionMultiplexer.Connect(connection);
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
            _connection.GetDatabase(db).StringSet(key, value, TimeSpan.FromSeconds(expireSeconds));
        }
    }
}
