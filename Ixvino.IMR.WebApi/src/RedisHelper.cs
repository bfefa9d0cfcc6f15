/*
 * Looks up an upper's heartbeat endpoint: it reads the Redis address and database number from
 * appsettings.json on each call, fetches the bytes stored under the key and decodes them as a
 * protobuf UpperStatus.
 */
using System;
using System.IO;
using System.Net;
using Microsoft.Extensions.Configuration;

using Ixvino.IMR.Model;
using Ixvino.IMR.Socket;

namespace Ixvino.IMR.WebApi
{
    public class RedisHelper
    {
        public static bool GetIP(string key,out IPEndPoint ip)
        {
            ip = null;
            var config = new ConfigurationBuilder().SetBasePath(Directory.GetCurrentDirectory()).AddJsonFile("appsettings.json", true, true).Build();
            byte[] data = new RedisServer(config.GetSection("sessionstorge_redis_server").Value).Get(Convert.ToInt32(config.GetSection("heartbeat_database_number").Value), key);
            // A missing or empty value returns false with ip left null; otherwise IPAddress.Parse
            // throws if the stored IP text is not an address.
            if (data == null || data.Length == 0)
                return false;
            UpperStatus status = ProtoBuf.Serializer.Deserialize<UpperStatus>(new MemoryStream(data));
            ip = new IPEndPoint(IPAddress.Parse(status.IP), status.HeartbeatPort);
            return true;
        }
    }
}
