/*
 * Runs the upper host inside the test process and drives it over UDP from a DotNettyServer that
 * takes the platform side. UpperFixture is built once and shared by every test in the "upper"
 * collection. It seeds this unit's row and rewrites config.json with the unit's key and free
 * loopback ports. It then starts the server, invokes IMRServer.Start by reflection on a background
 * thread, and waits for the first Register heartbeat. Both server handlers push into the shared
 * Received queue, and the heartbeat handler also records the host's endpoint in Upper, which Ask
 * needs before it can send; tests pick their answers out of the queue by a WebSocket session id of
 * their own.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Ixvino.IMR.Model;
using Ixvino.IMR.Socket;
using Ixvino.IMR.Socket.DotNettyNew;
using Ixvino.IMR.Upper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ixvino.IMR.Tests
{
    // The upper host as Main starts it (IMRServer.Start, config.json beside it), registered with a DotNettyServer on a free
    // loopback port that plays the operations platform; its cloud is a core's web host on CloudPort (started by the deploy test).
    public class UpperFixture
    {
        /// <summary>
        /// Written into config.json as RuntimeGUID and into the seeded row; every message Ask sends
        /// carries it as UpperPK.
        /// </summary>
        public readonly Guid Pk = Guid.NewGuid();
        /// <summary>
        /// Wait removes what it takes, including non-matching messages, so a message consumed by
        /// one wait is gone for every later one.
        /// </summary>
        public readonly BlockingCollection<UpperMessage> Received = new BlockingCollection<UpperMessage>();
        public readonly DotNettyServer Platform;
        /// <summary>
        /// The host's cloudserver URL points here, but nothing listens on it until the deploy test
        /// starts a core.
        /// </summary>
        public readonly int CloudPort = FreePort(true);
        /// <summary>
        /// Read from appsettings.json's heartbeat_database_number; the platform server and the web
        /// API test both use this Redis database.
        /// </summary>
        public readonly int RedisDb;
        /// <summary>
        /// Null until the first heartbeat; overwritten with the sender's endpoint on each heartbeat
        /// after that.
        /// </summary>
        public IPEndPoint Upper;

        /// <summary>
        /// Binds port 0 on loopback to get an OS-assigned port, then releases it. The port is only
        /// known free at that moment, and another process may take it before the host binds it.
        /// </summary>
        public static int FreePort(bool tcp)
        {
            if (tcp) { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }
            using var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)); return ((IPEndPoint)u.Client.LocalEndPoint).Port;
        }

        public UpperFixture()
        {
            string dir = AppContext.BaseDirectory;
            // Reading WebApiTests.Dir runs that class's static initializer, which rebuilds
            // data.sqlite in the same base folder from schema and seed, so this must come before
            // the row is added; appsettings.json below is read relative to it.
            Directory.SetCurrentDirectory(WebApiTests.Dir); // with data.sqlite of the schema and seed, before this unit is added
            RedisDb = (int)JObject.Parse(File.ReadAllText("appsettings.json"))["heartbeat_database_number"];
            using (var db = new UpperDbContext(Path.Combine(dir, "data.sqlite")))
            {
                // Version 1.1.0 is the starting point the deploy test expects to see raised to
                // 1.2.0.
                db.KR_UPPER_ENTITY.Add(new KR_UPPER_ENTITY { PK = Pk, SVERSION = "1.1.0", SUPPERSTATUS = KR_UPPER_ENTITY_STATUS.待激活 });
                db.SaveChanges();
            }
            int udp = FreePort(false);
            // config.json of 030 with this unit and its servers on free loopback ports
            string cfgpath = Path.Combine(dir, "config.json");
            var cfg = JObject.Parse(File.ReadAllText(cfgpath));
            // Each value is stored as a string, e.g. port 40123 becomes "40123". The heartbeat
            // port is the UDP port the platform server listens on, so the host's heartbeats reach
            // it.
            foreach (var kv in new (string, object)[] { ("RuntimeGUID", Pk), ("heartbeatserverport", udp), ("cloudserver", $"http://127.0.0.1:{CloudPort}"),
                ("commandserverport", FreePort(false)), ("websocketport", FreePort(true)) })
                cfg[kv.Item1] = kv.Item2.ToString();
            File.WriteAllText(cfgpath, cfg.ToString());

            // Listens on the same UDP port given to the host as heartbeatserverport, with Redis at
            // its default local port.
            Platform = new DotNettyServer(udp, "127.0.0.1:6379", RedisDb);
            Platform.ServerReceivedHandler.ServerHeatBeatReceived += (s, m, h) => { Upper = h; Received.Add(m); };
            Platform.ServerReceivedHandler.ServerCommandReceived += (s, m, h) => Received.Add(m);
            // Started before the host, so the host's first Register is not sent before anything
            // listens.
            Platform.start().Wait();
            // Start is looked up by full type name in the assembly that holds HeartbeatService, as
            // a public static method.
            var start = typeof(HeartbeatService).Assembly.GetType("Ixvino.IMR.Upper.IMRServer").GetMethod("Start", BindingFlags.Public | BindingFlags.Static);
            // A background thread, so a Start that blocks does not keep the test process alive.
            new Thread(() => start.Invoke(null, null)) { IsBackground = true }.Start();
            // The result is not checked: on timeout Upper may still be null. The matching Register
            // is taken off the queue here.
            Wait(m => m.MessageType == MessageTypeEnum.Register, 20);
        }

        /// <summary>
        /// Polls the queue in 500 ms takes until the deadline and drops every message that does not
        /// match; returns null on timeout, so callers' next member access throws.
        /// </summary>
        public UpperMessage Wait(Func<UpperMessage, bool> match, int seconds = 15)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < until)
                if (Received.TryTake(out var m, 500) && match(m)) return m;
            return null;
        }

        /// <summary>
        /// Sends one request to the host's last heartbeat endpoint. For a status poll
        /// (UpperHeartbeat), any message with the session id is the answer. For other types,
        /// UpperHeartbeat messages with that id are skipped, so only an answer of another type is
        /// returned.
        /// </summary>
        public UpperMessage Ask(MessageTypeEnum type, string ws, byte[] body = null, Guid session = default)
        {
            Platform.SendOnce(new UpperMessage { MessageType = type, UpperPK = Pk, WebSocketSessionID = ws, MessageBody = body, SessionID = session }, Upper);
            return Wait(m => m.WebSocketSessionID == ws && (type == MessageTypeEnum.UpperHeartbeat || m.MessageType != MessageTypeEnum.UpperHeartbeat));
        }
    }

    /// <summary>
    /// One UpperFixture instance serves all classes in this collection, and xUnit runs their tests
    /// one at a time, which the shared queue relies on.
    /// </summary>
    [CollectionDefinition("upper")]
    public class UpperCollection : ICollectionFixture<UpperFixture> { }

    [Collection("upper")]
    public class UpperTests
    {
        readonly UpperFixture f;
        public UpperTests(UpperFixture f) { this.f = f; }

        /// <summary>
        /// Bodies of most answers are UTF-8 JSON; this throws on a null body or one that is not
        /// JSON.
        /// </summary>
        static JObject Body(UpperMessage m) => JObject.Parse(Encoding.UTF8.GetString(m.MessageBody));

        [Fact]
        public void KeepAliveReachesThePlatformWithThisMachinesSerials()
        {
            // The fixture already consumed the first Register, so this passes only if the host
            // sends another within 15 seconds.
            var m = f.Wait(x => x.MessageType == MessageTypeEnum.Register);
            Assert.NotNull(m);
            Assert.Equal(f.Pk, m.UpperPK);
            Assert.False(string.IsNullOrEmpty(m.CPUSerialNumber));
        }

        [Fact]
        public void StatusPollIsAnsweredWithTheStatusBody()
        {
            var m = f.Ask(MessageTypeEnum.UpperHeartbeat, "ws-status");
            Assert.Equal(MessageTypeEnum.UpperHeartbeat, m.MessageType);
            // The host runs in this process, so this is the same static instance whose serial went
            // into the answer.
            var sent = UpperStatusMessage.Instance.CPUSerialNumber;
            // A status answer's body is protobuf, not JSON.
            var status = ProtoBuf.Serializer.Deserialize<UpperStatusMessage>(new MemoryStream(m.MessageBody));
            Assert.Equal(sent, status.CPUSerialNumber);
            Assert.False(string.IsNullOrEmpty(status.BIOSSerialNumber));
            // a status message writes itself, not the one made last (as this copy, each new one becomes Instance)
            var copy = ProtoBuf.Serializer.Deserialize<UpperStatusMessage>(new MemoryStream(status.ToBinary()));
            copy.Message = "copy";
            // Changing the copy's Message must not change what status writes.
            Assert.Equal(status.Message, ProtoBuf.Serializer.Deserialize<UpperStatusMessage>(new MemoryStream(status.ToBinary())).Message);
        }

        [Fact]
        public void HardwareCheckFailsWithoutActivationSoRestartLaunchesNoCore()
        {
            // The seeded unit was never activated, so the hardware check fails; the restart
            // request is still answered with success.
            Assert.False(Ixvino.IMR.Upper.Version.Verification());
            var m = f.Ask(MessageTypeEnum.ReStart, "ws-restart");
            Assert.Equal(MessageTypeEnum.ReStart, m.MessageType);
            Assert.Equal("success", (string)Body(m)["Result"]);
        }

        [Fact]
        public void DeviceRequestsAndAlarmsReachTheCoreThatSignals()
        {
            // Takes the core's side on loopback port 15152: the receiver collects whatever the
            // host forwards there.
            var core = new Sender(new IPEndPoint(IPAddress.Loopback, 15152), new ProtobufSerializeProvider());
            var got = new BlockingCollection<UpperMessage>();
            var r = core.CreateReceiver<UpperMessage>();
            r.Received += (s, m, h) => got.Add(m);
            // Starts the receiver and sends once, so the host has a signal from this endpoint
            // before any device request arrives.
            System.Threading.Tasks.Task.Run(() => { r.Start(); core.SendOnce(true); });
            // Gives the receiver and the signal time to land before the first request is sent.
            Thread.Sleep(500);
            foreach (var type in new[] { MessageTypeEnum.PLC, MessageTypeEnum.Alarm })
            {
                f.Platform.SendOnce(new UpperMessage { MessageType = type, UpperPK = f.Pk, MessageBody = Encoding.UTF8.GetBytes("D100"), WebSocketSessionID = "ws-" + type }, f.Upper);
                // Each forwarded message must arrive within 5 seconds with its type and body
                // unchanged.
                Assert.True(got.TryTake(out var m, 5000));
                Assert.Equal(type, m.MessageType);
                Assert.Equal("D100", Encoding.UTF8.GetString(m.MessageBody));
            }
        }

        [Fact]
        public void DeployMergesTheCloudPackageOrAnswersFail()
        {
            // the cloud: a core started as a user starts it, with the seed and this unit at 1.1.0 in its data.sqlite
            string cloud = Path.Combine(Path.GetTempPath(), "imrcloud-" + f.Pk);
            // A folder named after this run's Pk, so separate runs do not share a cloud.
            ArchiveFixture.CopyRun(cloud, f.CloudPort);
            // Copies the seeded unit row under this unit's PK at version 1.1.0. The PK is bound as
            // uppercase text to match how the seed stores GUIDs.
            WebApiTests.MakeData(Path.Combine(cloud, "data.sqlite"), "INSERT INTO KR_UPPER_ENTITY (PK, PK_UPPER, PK_COMPANY, PK_PROJECT, SUPPERCODE, SUPPERMODEL, SUPPERNAME, NPRICE, DBUYTIME, SUPPERSTATUS, SVERSION, SINPUTTIME, DR) " +
                "SELECT $0, PK_UPPER, PK_COMPANY, PK_PROJECT, SUPPERCODE, SUPPERMODEL, SUPPERNAME, NPRICE, DBUYTIME, SUPPERSTATUS, '1.1.0', SINPUTTIME, DR FROM KR_UPPER_ENTITY", f.Pk.ToString().ToUpper());
            // the unit's own data.sqlite is the web API tests' too: it is put back afterwards
            string local = Path.Combine(AppContext.BaseDirectory, "data.sqlite");
            // A backup that the finally block moves back whatever the test does.
            File.Copy(local, local + ".before", true);
            var core = ArchiveFixture.StartCore(cloud, "data.sqlite", UpperFixture.FreePort(true));
            try
            {
                Guid session = Guid.Empty;
                using (var http = new HttpClient())
                    ArchiveFixture.Until(() =>
                    {
                        try { session = (Guid)JObject.Parse(http.PostAsync($"http://127.0.0.1:{f.CloudPort}/IMR/Auth", new FormUrlEncodedContent(new Dictionary<string, string> { { "SLOGINNAME", "admin" }, { "SPASSWORD", "admin" } })).Result.Content.ReadAsStringAsync().Result)["Value"]["PK"]; }
                        catch (AggregateException) { }
                        return session != Guid.Empty;
                    }, 30);

                // A random session the cloud never issued, so the deploy ends with an End message
                // whose Result is fail.
                var fail = f.Ask(MessageTypeEnum.Deploy, "ws-deploy-fail", Encoding.UTF8.GetBytes("[\"DATA\"]"), Guid.NewGuid());
                Assert.Equal(MessageTypeEnum.End, fail.MessageType);
                Assert.Equal("fail", (string)Body(fail)["Result"]);

                var ok = f.Ask(MessageTypeEnum.Deploy, "ws-deploy", Encoding.UTF8.GetBytes("[\"DATA\"]"), session);
                // On failure the whole answer body is shown as the assertion message.
                Assert.True("success" == (string)Body(ok)["Result"], Body(ok).ToString());
                using (var db = new UpperDbContext(local))
                    Assert.Equal("1.2.0", db.KR_UPPER_ENTITY.Single(row => row.PK == f.Pk).SVERSION);
                // The status instance must reflect the deployed version's main number.
                Assert.Equal(2, UpperStatusMessage.Instance.MainVersion);
            }
            finally
            {
                // Kills the core's whole process tree and waits, so its files are released before
                // the folder is deleted.
                core.Kill(true);
                core.WaitForExit();
                Directory.Delete(cloud, true);
                // Pooled SQLite connections can keep data.sqlite open, which would block restoring
                // it.
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                File.Move(local + ".before", local, true);
            }
        }

        [Fact]
        public void WebApiCommandReachesTheUnitAtTheEndpointThePlatformKeeps()
        {
            // A status record pointing at the host's real heartbeat endpoint, stored under this
            // unit's key in the platform's Redis database with expiry 60.
            var status = new UpperStatus { PK = f.Pk, IP = "127.0.0.1", HeartbeatPort = f.Upper.Port, IsOnline = true };
            using (var ms = new MemoryStream())
            {
                ProtoBuf.Serializer.Serialize(ms, status);
                new RedisServer("127.0.0.1:6379").Set(f.RedisDb, f.Pk.ToString(), ms.ToArray(), 60);
            }
            // The web API reads the endpoint back from that record; its port must be the host's.
            Assert.True(Ixvino.IMR.WebApi.RedisHelper.GetIP(f.Pk.ToString(), out var ip));
            Assert.Equal(f.Upper.Port, ip.Port);
            var api = new Ixvino.IMR.WebApi.UpperEntity();
            // Gives the API object a logged-in user before the command is sent.
            api.TransmitLoginUser(new LoginUser { PK = Guid.NewGuid() });
            api.SendCommandToUpper(f.Pk, "STATUS", "ws-webapi", null);
            // The host answers the STATUS command with an UpperHeartbeat carrying the session id,
            // which lands in the fixture's queue.
            Assert.NotNull(f.Wait(m => m.MessageType == MessageTypeEnum.UpperHeartbeat && m.WebSocketSessionID == "ws-webapi"));
        }
    }
}
