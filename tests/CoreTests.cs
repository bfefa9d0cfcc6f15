/*
 * Runs the core in-process through Server.Start on a freshly seeded SQLite database. Two loopback
 * UDP sockets receive its upper packets and its log lines, and the shared config.json in the test
 * output is rewritten with free ports. CoreClient connects over websocket: a background loop
 * parses each text message into a blocking collection, and Next takes them in order, dropping any
 * that do not match. The tests cover websocket commands, a protocol plugin's ticker, messages from
 * the upper over UDP, logging, the web API, SQL and system status; Server's state is static, so
 * some tests read Server.alldata directly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ixvino.IMR.Core;
using Ixvino.IMR.Model;
using Ixvino.IMR.Model.Message;
using Ixvino.IMR.Protocol;
using Ixvino.IMR.Socket;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static Ixvino.IMR.Tests.UpperFixture;

namespace Ixvino.IMR.Tests
{
    /// <summary>
    /// One imrcore started through Core.Server on a data.sqlite made from the checked-in schema, with the
    /// internal variables T1, T2 and the alarm variable A1 (T1 > 50); every port is a free one on loopback.
    /// </summary>
    public class CoreFixture
    {
        /// <summary>
        /// Bound to port 0, so the system picks a port; it is read back into Server.UpperPort
        /// before Start.
        /// </summary>
        public readonly UdpClient Upper = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        public readonly UdpClient Log = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        public readonly int WsPort = FreePort(true), WebPort = FreePort(true);
        /// <summary>
        /// A unique file per fixture in the test output folder.
        /// </summary>
        public readonly string Db = Path.Combine(AppContext.BaseDirectory, "imrcore-" + Guid.NewGuid() + ".sqlite");

        public CoreFixture()
        {
            // 'local' (type 2) is this same database ($0), so SQL commands reach the seeded
            // tables. 'closed' (type 1) points at a free port with a two-second timeout, and
            // SYSTEMSTATUS is expected to report it as unreachable.
            WebApiTests.Exec(Db, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.sqlite.sql")) + @"
INSERT INTO KR_VARIABLE (PK, PK_UPPER_ENTITY, SVARTYPE, SVARCATEGORY, SVARCODE, SFORMULA, BISARCHIVE, SARCHIVEPERIOD_TYPE, SARCHIVEMODE, SALARM, SRELIEVE, IUPDATEPERIOD, SINPUTTIME, DR) VALUES
('11111111-0000-0000-0000-000000000001', '00000000-0000-0000-0000-000000000000', 9, 2, 'T1', NULL, 0, 0, 0, NULL, NULL, 0, '2026-01-01 00:00:00', 0),
('11111111-0000-0000-0000-000000000003', '00000000-0000-0000-0000-000000000000', 9, 2, 'T2', NULL, 0, 0, 0, NULL, NULL, 0, '2026-01-01 00:00:00', 0),
('11111111-0000-0000-0000-000000000002', '00000000-0000-0000-0000-000000000000', 6, 3, 'A1', 'T1 > 50', 0, 0, 0, 'hot', 'cool', 0, '2026-01-01 00:00:00', 0);
INSERT INTO KR_DB (PK, PK_COMPANY, SDBNAME, STYPE, SCONNSTR, SINPUTTIME, DR) VALUES
('33333333-0000-0000-0000-000000000001', '00000000-0000-0000-0000-000000000000', 'local', 2, $0, '2026-01-01 00:00:00', 0),
('33333333-0000-0000-0000-000000000002', '00000000-0000-0000-0000-000000000000', 'closed', 1, 'Server=127.0.0.1;Port=' || $1 || ';Connect Timeout=2', '2026-01-01 00:00:00', 0);", Db, FreePort(true));

            // Rewrites the test output's config.json in place, with a web port and two more free
            // ports.
            var configfile = Path.Combine(AppContext.BaseDirectory, "config.json");
            var config = JObject.Parse(File.ReadAllText(configfile));
            config["webport"] = WebPort;
            config["databaseport"] = FreePort(true);
            config["selfport"] = FreePort(true);
            File.WriteAllText(configfile, config.ToString());

            // The static ports must be set before Start reads them.
            Server.UpperPort = ((IPEndPoint)Upper.Client.LocalEndPoint).Port;
            Server.LogPort = ((IPEndPoint)Log.Client.LocalEndPoint).Port;
            // The same arguments StartCore passes: database, websocket port and this process's id.
            new Server().Start(new[] { Db, WsPort.ToString(), Environment.ProcessId.ToString() });
        }


        public static async Task<byte[]> ReceiveAsync(UdpClient udp, int seconds, Func<byte[], bool> match)
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
            while (true)
            {
                // Throws OperationCanceledException once the seconds are over; datagrams that do
                // not match are skipped.
                var r = await udp.ReceiveAsync(cts.Token);
                if (match(r.Buffer))
                    return r.Buffer;
            }
        }
    }

    /// <summary>A websocket client of the core that keeps every answer it receives.</summary>
    sealed class CoreClient : IDisposable
    {
        readonly ClientWebSocket ws = new ClientWebSocket();
        readonly BlockingCollection<JObject> received = new BlockingCollection<JObject>();

        public static async Task<CoreClient> ConnectAsync(int port)
        {
            var c = new CoreClient();
            // Up to 20 failures with 250 ms pauses; on the 21st the filter is false and the
            // exception propagates.
            for (int i = 0; ; i++)
            {
                try
                {
                    await c.ws.ConnectAsync(new Uri("ws://127.0.0.1:" + port + "/"), CancellationToken.None);
                    break;
                }
                catch (WebSocketException) when (i < 20)
                {
                    await Task.Delay(250);
                }
            }
            // The read loop runs in the background for the client's lifetime.
            _ = Task.Run(c.ReadLoop);
            return c;
        }

        async Task ReadLoop()
        {
            var buffer = new byte[1 << 16];
            while (ws.State == WebSocketState.Open)
            {
                var ms = new MemoryStream();
                WebSocketReceiveResult r;
                // A message longer than the 64 KiB buffer is collected in parts until
                // EndOfMessage.
                do
                {
                    r = await ws.ReceiveAsync(buffer, CancellationToken.None);
                    ms.Write(buffer, 0, r.Count);
                } while (!r.EndOfMessage);
                // Only text frames are parsed; after a close frame the state leaves Open and the
                // loop ends.
                if (r.MessageType == WebSocketMessageType.Text)
                    received.Add(JObject.Parse(Encoding.UTF8.GetString(ms.ToArray())));
            }
        }

        /// <summary>
        /// The argument is sent as the only element of a WebSocketCommand's Arguments.
        /// </summary>
        public Task SendAsync(string name, object argument) =>
            ws.SendAsync(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new WebSocketCommand { Name = name, Arguments = new[] { argument } })),
                WebSocketMessageType.Text, true, CancellationToken.None);

        /// <summary>The next answer named <paramref name="name"/> that satisfies <paramref name="match"/>, or null after the timeout.</summary>
        public JObject Next(string name, Func<JObject, bool> match = null, int seconds = 5)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            // Each take waits only for the time left; messages that do not match are consumed and
            // lost. With 0 seconds it takes only what is already queued.
            while (received.TryTake(out var m, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
                if ((string)m["CommandName"] == name && (match == null || match((JObject)m["Value"])))
                    return (JObject)m["Value"];
            return null;
        }

        /// <summary>
        /// Null when the push holds no entry for the code.
        /// </summary>
        public static string ValueOf(JObject push, string code) =>
            (string)push["pDataWebSockets"].FirstOrDefault(p => (string)p["FullName"] == code)?["Value"];

        public void Dispose() => ws.Dispose();
    }

    public class CoreTests : IClassFixture<CoreFixture>
    {
        readonly CoreFixture core;
        public CoreTests(CoreFixture core) => this.core = core;

        [Fact]
        public async Task SimDataPushesTheAskedVariablesUntilClosed()
        {
            using var client = await CoreClient.ConnectAsync(core.WsPort);
            await client.SendAsync("SIMDATA", new SimDataArgument { VariableCodes = new[] { "T1", "A1" }, IntervalTime = 1 });
            var first = client.Next("SIMDATA");
            Assert.NotNull(first);
            Assert.Equal(new[] { "T1", "A1" }, first["pDataWebSockets"].Select(p => (string)p["FullName"]));
            // A second push within three seconds shows the one-second interval repeats.
            Assert.NotNull(client.Next("SIMDATA", seconds: 3));

            await client.SendAsync("SIMDATACLOSE", new SimDataArgument());
            // Lets pushes already under way arrive before the queue is drained.
            Thread.Sleep(1500);
            while (client.Next("SIMDATA", seconds: 0) != null) { }
            // After draining, no new push may come for two seconds.
            Assert.Null(client.Next("SIMDATA", seconds: 2));
        }

        [Fact]
        public async Task WriteToAnInternalVariableIsAnsweredAndPushedAndRaisesItsAlarm()
        {
            using var client = await CoreClient.ConnectAsync(core.WsPort);
            var guid = Guid.NewGuid();
            // The MessageGuid must come back as the answer's Guid.
            await client.SendAsync("WRITE", new WriteArgument { VariableCode = "T1", VariableValue = "77", MessageGuid = guid });
            var answer = client.Next("WRITE");
            Assert.Equal(77, (int)answer["Result"]);
            Assert.Equal(guid, (Guid)answer["Guid"]);

            await client.SendAsync("SIMDATA", new SimDataArgument { VariableCodes = new[] { "T1", "A1" }, IntervalTime = 1 });
            // Waits for the first push showing the written value.
            Assert.NotNull(client.Next("SIMDATA", p => CoreClient.ValueOf(p, "T1") == "77"));
            // the alarm variable's condition T1 > 50 is evaluated by the archive job every second
            Assert.NotNull(client.Next("SIMDATA", p => CoreClient.ValueOf(p, "A1") == "True"));
        }

        [Fact]
        public async Task PluginsAnswerWritesByTheirValueType()
        {
            using var client = await CoreClient.ConnectAsync(core.WsPort);
            // InnerVariable marks a value it cannot parse as the variable's type WRONG
            await client.SendAsync("BATCHWRITE", new BatchWriteArgument { VariableCodes = new[] { "T2" }, VariableValues = new[] { "abc" } });
            // T2 is type 9, and 'abc' does not parse.
            Assert.Equal(ReturnQualityEnum.WRONG, Enum.Parse<ReturnQualityEnum>((string)client.Next("BATCHWRITE")["Quality"]));
            // AlarmVariable takes a boolean
            await client.SendAsync("WRITE", new WriteArgument { VariableCode = "A1", VariableValue = "false" });
            Assert.False((bool)client.Next("WRITE")["Result"]);
        }

        [Fact]
        public void AlarmVariableTickerReportsEachVariableEverySecond()
        {
            // Loads the plugin from the protocol folder, as the core does.
            var protocol = (IProtocol)AssemblyFactory.GetAssembly("Ixvino.IMR.Protocol.AlarmVariable.dll", Path.Combine(AppContext.BaseDirectory, "protocol"))
                .CreateInstance("Ixvino.IMR.Protocol.AlarmVariableProtocol");
            var device = new TickDevice();
            // One BOOL point with update period 0.
            device.Datas.Add(new PData { PK = Guid.NewGuid(), FullName = "X", Type = ValueTypeEnum.BOOL, IUPDATEPERIOD = 0 });
            var channel = new TickChannel();
            channel.Devices.Add(device);
            int reads = 0;
            // The event fires on the protocol's thread, so the counter is raised atomically.
            protocol.ReadComplete += p => Interlocked.Increment(ref reads);
            using var cts = new CancellationTokenSource();
            // A background thread, so a Run that does not return cannot keep the test process
            // alive.
            new Thread(() => protocol.Run(channel, cts)) { IsBackground = true }.Start();
            Thread.Sleep(2700);
            cts.Cancel();
            // 2.7 seconds at one read a second, with a margin for start-up timing.
            Assert.InRange(reads, 2, 4);
        }

        class TickChannel : Channel { }
        class TickDevice : Device { }

        [Fact]
        public async Task AnUpperMessageOnTheLivenessSocketIsDispatched()
        {
            // the upper answers the liveness packet's source endpoint
            var live = await core.Upper.ReceiveAsync(new CancellationTokenSource(TimeSpan.FromSeconds(12)).Token);
            var arg = new MemoryStream();
            // The WriteArgument is protobuf-serialized into the UpperMessage body.
            ProtoBuf.Serializer.Serialize(arg, new WriteArgument { VariableCode = "T2", VariableValue = "12" });
            var message = new UpperMessage { MessageType = MessageTypeEnum.WRITE, MessageBody = arg.ToArray() }.ToBinary();
            var packet = new UdpPacket(1, 1, 1, message, message.Length).ToArray();
            await core.Upper.SendAsync(packet, packet.Length, live.RemoteEndPoint);

            // Equals compares with a boxed int, so the stored value must be the int 12.
            ArchiveFixture.Until(() => Equals(Server.alldata["T2"].Value, 12), 4);
            Assert.Equal(12, Server.alldata["T2"].Value);
        }

        [Fact]
        public async Task EndInitFromTheUpperReloadsTheConfiguration()
        {
            // T4 goes only into the database; the core learns of it only on reload.
            WebApiTests.Exec(core.Db, "INSERT INTO KR_VARIABLE (PK, PK_UPPER_ENTITY, SVARTYPE, SVARCATEGORY, SVARCODE, BISARCHIVE, SARCHIVEPERIOD_TYPE, SARCHIVEMODE, SINPUTTIME, DR) " +
                "VALUES ('11111111-0000-0000-0000-000000000004', '00000000-0000-0000-0000-000000000000', 9, 2, 'T4', 0, 0, 0, '2026-01-01 00:00:00', 0)");
            var live = await core.Upper.ReceiveAsync(new CancellationTokenSource(TimeSpan.FromSeconds(12)).Token);
            // An End message whose body is 'init'.
            var message = new UpperMessage { MessageType = MessageTypeEnum.End, MessageBody = Encoding.Default.GetBytes("init") }.ToBinary();
            var packet = new UdpPacket(2, 1, 1, message, message.Length).ToArray();
            await core.Upper.SendAsync(packet, packet.Length, live.RemoteEndPoint);

            ArchiveFixture.Until(() => Server.alldata.TryGetValue("T4", out var t4) && t4.Quality == ReturnQualityEnum.OK, 5);
            Assert.Equal(ReturnQualityEnum.OK, Server.alldata["T4"].Quality);
        }

        [Fact]
        public async Task LivenessIsAProtobufTrueForTheUpper()
        {
            // Datagrams of one byte or less are skipped.
            var packet = UdpPacket.FromArray(await CoreFixture.ReceiveAsync(core.Upper, 12, b => b.Length > 1));
            Assert.True(packet.Success);
            // The payload is cut to PayloadSize before it is deserialized.
            Assert.True(new ProtobufSerializeProvider().Deserialize<bool>(packet.Payload.Take(packet.PayloadSize).ToArray()));
        }

        [Fact]
        public async Task LogTextGoesToTheUpper()
        {
            LogHelper.Info("core test line");
            var text = Encoding.UTF8.GetString(await CoreFixture.ReceiveAsync(core.Log, 5, b => Encoding.UTF8.GetString(b).Contains("core test line")));
            // Each log line is expected to carry 'imrcore'.
            Assert.Contains("imrcore", text);
        }

        [Fact]
        public async Task WebHostAnswersTheApiWithJson()
        {
            using var http = new HttpClient { BaseAddress = new Uri("http://localhost:" + core.WebPort) };
            http.DefaultRequestHeaders.Add("Origin", "http://example.test");
            // the web API reads data.sqlite (schema and seed) in the current folder
            Directory.SetCurrentDirectory(WebApiTests.Dir);
            HttpResponseMessage auth = null;
            for (int i = 0; i < 40 && auth == null; i++)
            {
                try { auth = await http.PostAsync("/IMR/Auth", new FormUrlEncodedContent(new[] { KeyValuePair.Create("SLOGINNAME", "admin"), KeyValuePair.Create("SPASSWORD", "admin") })); }
                catch (HttpRequestException) { Thread.Sleep(250); }
            }
            Assert.Equal(HttpStatusCode.OK, auth.StatusCode);
            // A successful login answers a non-empty PK.
            Assert.NotEqual(Guid.Empty, (Guid)JObject.Parse(await auth.Content.ReadAsStringAsync())["Value"]["PK"]);
            // the controller's public helpers are no actions: GET /IMR matches nothing
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/IMR")).StatusCode);
        }

        [Fact]
        public async Task SqlCommandOnASqliteDatabaseAnswersAnInsertAndAnEmptySelect()
        {
            using var client = await CoreClient.ConnectAsync(core.WsPort);
            // 'local' is the fixture's own database, so the row goes into its KR_SMS table.
            await client.SendAsync("SQL", new SQLArgument { DbName = "local", OperationType = OperationTypeEnum.insert, SQL = "insert into KR_SMS (PK, SINPUTTIME, DR) values ('s1', '2026-01-01', 0)" });
            var insert = client.Next("SQL");
            // A null Ex means no error.
            Assert.Equal(JTokenType.Null, insert["Ex"].Type);
            Assert.Equal(1, (int)insert["ResultCount"]);
            // no row: answered with the table's columns
            await client.SendAsync("SQL", new SQLArgument { DbName = "local", OperationType = OperationTypeEnum.select, SQL = "select PK, PHONE from KR_SMS where DR = 1" });
            Assert.Contains("PHONE", ((JObject)client.Next("SQL")["Result"][0]).Properties().Select(p => p.Name));
        }

        [Fact]
        public async Task SystemStatusAnswersEveryDatabase()
        {
            using var client = await CoreClient.ConnectAsync(core.WsPort);
            // SYSTEMSTATUS is sent with a null argument.
            await client.SendAsync("SYSTEMSTATUS", null);
            // Maps each database name to its status; the ten-second wait leaves time for the
            // two-second timeout of 'closed'.
            var status = client.Next("SYSTEMSTATUS", seconds: 10)["DBStatus"].ToDictionary(d => (string)d["Name"], d => (SystemtatusEnum)(int)d["Status"]);
            Assert.Equal(SystemtatusEnum.正常, status["local"]);
            Assert.Equal(SystemtatusEnum.无法连接, status["closed"]);
        }
    }
}
