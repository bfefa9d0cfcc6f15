/*
 * Stand-in for the operations platform: the outside UDP server every upper host registers with.
 * Built on 029's DotNettyServer. It prints each message an upper sends, keeps each unit's
 * UpperStatus in Redis (key = unit PK, db = heartbeat_database_number of appsettings.json) where
 * the web API reads it, and sends the commands typed on stdin to the last upper seen:
 *   status | restart | alarm | deploy <TYPE,TYPE> <cloud session id> | <MessageTypeEnum name> [body text]
 * Start: dotnet stubs/OpsPlatform/OpsPlatform.dll [port=17000]   (from run/, beside appsettings.json)
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Ixvino.IMR;
using Ixvino.IMR.Model;
using Ixvino.IMR.Socket.DotNettyNew;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ProtoBuf;

namespace OpsPlatform
{
    public static class Program
    {
        static RedisServer redis;
        static int db;
        static IPEndPoint upper;
        static Guid upperpk;

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 17000;
            var settings = File.Exists("appsettings.json") ? JObject.Parse(File.ReadAllText("appsettings.json")) : new JObject();
            string redisserver = (string)settings["sessionstorge_redis_server"] ?? "127.0.0.1:6379";
            db = (int?)settings["heartbeat_database_number"] ?? 0;
            redis = new RedisServer(redisserver);
            var server = new DotNettyServer(port, redisserver, db);
            server.ServerReceivedHandler.ServerHeatBeatReceived += Received;
            server.ServerReceivedHandler.ServerCommandReceived += Received;
            server.start().Wait();
            Console.WriteLine($"platform on udp {port}, redis {redisserver} db {db}");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) continue;
                if (upper == null || !Enum.TryParse(parts[0], true, out MessageTypeEnum type))
                {
                    Console.WriteLine(upper == null ? "no upper seen yet" : "unknown command " + parts[0]);
                    continue;
                }
                var message = new UpperMessage { MessageType = type, UpperPK = upperpk, WebSocketSessionID = "platform" };
                if (type == MessageTypeEnum.Deploy)
                {
                    message.MessageBody = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(parts.Length > 1 ? parts[1].Split(',') : new[] { "DATA" }));
                    message.SessionID = parts.Length > 2 ? Guid.Parse(parts[2]) : Guid.Empty;
                }
                else if (parts.Length > 1)
                    message.MessageBody = Encoding.UTF8.GetBytes(line.Trim().Substring(parts[0].Length).Trim());
                server.SendOnce(message, upper);
                Console.WriteLine($"sent {type} to {upper}");
            }
        }

        static void Received(object sender, UpperMessage message, IPEndPoint host)
        {
            string body = message.MessageBody == null ? "" : Encoding.UTF8.GetString(message.MessageBody);
            if (message.UpperPK == Guid.Empty)
            {
                // a reply to a command the web API sent, which carries no unit PK
                Console.WriteLine($"{DateTime.Now:HH:mm:ss} {message.MessageType} from {host} ws {message.WebSocketSessionID} ({message.MessageBody?.Length ?? 0} bytes)");
                return;
            }
            upper = host;
            upperpk = message.UpperPK;
            var status = Load(message.UpperPK);
            status.IP = host.Address.MapToIPv4().ToString();
            status.HeartbeatPort = host.Port;
            status.ActiveTime = DateTime.Now;
            status.IsOnline = true;
            status.CPUSerialNumber = message.CPUSerialNumber ?? status.CPUSerialNumber;
            status.BIOSSerialNumber = message.BIOSSerialNumber ?? status.BIOSSerialNumber;
            if (message.MessageType == MessageTypeEnum.UpperHeartbeat && message.MessageBody != null)
            {
                var s = Serializer.Deserialize<UpperStatusMessage>(new MemoryStream(message.MessageBody));
                status.WebServerPort = s.WebPort;
                status.OpcUaServerPort = s.OpcUaPort;
                status.SelfServerPort = s.SelfPort;
                status.FirmwareVersion = s.FirmwareVersion;
                status.MainVersion = s.MainVersion;
                status.SubVersion = s.SubVersion;
                status.Message = s.Message;
                status.DebugMessage = s.DebugMessage;
                status.CPUSerialNumber = s.CPUSerialNumber ?? status.CPUSerialNumber;
                status.BIOSSerialNumber = s.BIOSSerialNumber ?? status.BIOSSerialNumber;
                body = JsonConvert.SerializeObject(s);
            }
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {message.MessageType} from {host} upper {message.UpperPK} cpu {message.CPUSerialNumber} bios {message.BIOSSerialNumber} ws {message.WebSocketSessionID} {body}");
            using (var ms = new MemoryStream())
            {
                Serializer.Serialize(ms, status);
                redis.Set(db, message.UpperPK.ToString(), ms.ToArray(), 60);
            }
        }

        static UpperStatus Load(Guid pk)
        {
            var data = redis.Get(db, pk.ToString());
            return data == null || data.Length == 0 ? new UpperStatus { PK = pk } : Serializer.Deserialize<UpperStatus>(new MemoryStream(data));
        }
    }
}
