/*
 * Exercises the network layers end to end on loopback: the UDP Sender and Receiver with string
 * payloads, including messages split over several datagrams, datagrams without a header and the
 * repeating send; the DotNetty TCP client and server passing UpperMessage values both ways, with a
 * Redis address given to the server; and the DotNetty websocket server under bursts of concurrent
 * handshakes and an oversized request. Every wait for a message or condition is bounded, so a lost
 * message fails the test instead of hanging it.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ixvino.IMR.Model;
using Ixvino.IMR.Socket;
using Ixvino.IMR.Socket.DotNettyNew;
using Newtonsoft.Json.Linq;
using Xunit;
using static Ixvino.IMR.Tests.UpperFixture;

namespace Ixvino.IMR.Tests
{
    public class SocketTests
    {
        /// <summary>
        /// Upper bound for every wait in this class, whether for a message or for a socket read.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Takes the next item an event handler collected, failing with "nothing arrived" once Wait
        /// has passed.
        /// </summary>
        private static T Take<T>(BlockingCollection<T> items)
        {
            Assert.True(items.TryTake(out T item, Wait), "nothing arrived");
            return item;
        }

        [Fact]
        public void SenderMessagesArriveWholeAtReceiverEvenWhenSplit()
        {
            int port = FreePort(false);
            var got = new BlockingCollection<string>();
            using var receiver = new Receiver<string>(port, new StringSerializeProvider());
            // Handlers add to a blocking collection so the test thread can wait for each arrival
            // in turn.
            receiver.Received += (s, m, h) => got.Add(m);
            receiver.Start();
            using var sender = new Sender(new IPEndPoint(IPAddress.Loopback, port), new StringSerializeProvider());

            sender.SendOnce("short message");
            Assert.Equal("short message", Take(got));

            // 30000 numbers of five digits make 150000 ASCII characters, and as many UTF-8 bytes.
            var big = string.Concat(Enumerable.Range(0, 30000).Select(i => i.ToString("D5")));
            // With pieces of at most 65507 − 18 = 65489 bytes, 150000 bytes need three packets
            // (150000 / 65489 ≈ 2.3), so the send below only arrives whole if the receiver
            // reassembles them.
            Assert.Equal(3, UdpPacketSplitter.Split(1, Encoding.UTF8.GetBytes(big), 65507 - 18).Count);
            sender.SendOnce(big);
            Assert.Equal(big, Take(got));

            // a datagram without the packet header ("old format") is taken as it is
            using var plain = new UdpClient();
            plain.Send(Encoding.UTF8.GetBytes("plain log line"), new IPEndPoint(IPAddress.Loopback, port));
            Assert.Equal("plain log line", Take(got));

            // sent every 5 s, as the core's liveness; the Dispose at the end stops it
            sender.SendForever("alive");
            Assert.Equal("alive", Take(got));
        }

        [Fact]
        public async Task DotNettyClientAndServerExchangeUpperMessagesIncludingLargeOnesThroughRedis()
        {
            int port = FreePort(false);
            var heartbeats = new BlockingCollection<UpperMessage>();
            var commands = new BlockingCollection<(UpperMessage, IPEndPoint)>();
            var replies = new BlockingCollection<UpperMessage>();
            // The server is given a Redis endpoint on loopback, so this test needs Redis listening
            // on port 6379.
            var server = new DotNettyServer(port, "127.0.0.1:6379", 0);
            server.ServerReceivedHandler.ServerHeatBeatReceived += (s, m, h) => heartbeats.Add(m);
            // The command handler also keeps the sender's endpoint, which is the address the
            // server replies to below.
            server.ServerReceivedHandler.ServerCommandReceived += (s, m, h) => commands.Add((m, h));
            await server.start();
            var client = new DotNettyClient(new IPEndPoint(IPAddress.Loopback, port));
            client.ClientReceivedHandler.ClientCommandReceived += (s, m, h) => replies.Add(m);
            await client.Start();
            try
            {
                var pk = Guid.NewGuid();
                // A Register message comes out of the heartbeat event and is recognized by its
                // UpperPK.
                await client.SendOnce(new UpperMessage { MessageType = MessageTypeEnum.Register, UpperPK = pk });
                Assert.Equal(pk, Take(heartbeats).UpperPK);

                var body = new byte[6000];
                // A Random seeded with 3 gives the same 6000-byte body on every run.
                new Random(3).NextBytes(body);
                await client.SendOnce(new UpperMessage { MessageType = MessageTypeEnum.UpperHeartbeat, UpperPK = pk, MessageBody = body });
                // An UpperHeartbeat with a body arrives through the command event as a STATUS
                // message, its body unchanged.
                var (status, upper) = Take(commands);
                Assert.Equal(MessageTypeEnum.STATUS, status.MessageType);
                Assert.Equal(body, status.MessageBody);

                var session = Guid.NewGuid();
                // The reply is addressed by the endpoint taken with the status; the Deploy arrives
                // at the client as DEPLOY with its session id kept.
                server.SendOnce(new UpperMessage { MessageType = MessageTypeEnum.Deploy, SessionID = session }, upper);
                var reply = Take(replies);
                Assert.Equal(MessageTypeEnum.DEPLOY, reply.MessageType);
                Assert.Equal(session, reply.SessionID);
            }
            finally
            {
                // The client is stopped even when an assertion fails.
                await client.Stop();
            }
        }

        [Fact]
        public async Task WebsocketClientsConnectingTogetherAreAllServedAndClosed()
        {
            int port = FreePort(true);
            var server = new DotNettyWebsocketServer(port, false, null, null);
            int closed = 0;
            // Closes are raised on server threads, so the count is kept with Interlocked.
            server.OnClosePass += (s, e) => Interlocked.Increment(ref closed);
            // Start runs on another task, and the test waits until the port accepts connections.
            _ = Task.Run(() => server.Start());
            ArchiveFixture.Until(() => ArchiveFixture.Listening(port));
            // rounds of 16 raw connections that open together; each must get its handshake answered
            for (int round = 0; round < 25; round++)
            {
                // Sixteen tasks connect at once, send a version 13 upgrade request with a fixed
                // key and read the answer; only the 101 status line is checked, and leaving the
                // using block closes each connection.
                await Task.WhenAll(Enumerable.Range(0, 16).Select(async i =>
                {
                    using var tcp = new TcpClient();
                    await tcp.ConnectAsync("127.0.0.1", port);
                    var st = tcp.GetStream();
                    await st.WriteAsync(Encoding.ASCII.GetBytes($"GET / HTTP/1.1\r\nHost: 127.0.0.1:{port}\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: 13\r\n\r\n"));
                    var buffer = new byte[256];
                    // The token cancels the read after Wait, so an unanswered handshake fails
                    // instead of blocking.
                    int n = await st.ReadAsync(buffer, new CancellationTokenSource(Wait).Token);
                    Assert.StartsWith("HTTP/1.1 101", Encoding.ASCII.GetString(buffer, 0, n));
                }));
            }
            // a request whose body is longer than an upgrade needs is answered 413, the body not read
            using (var big = new TcpClient("127.0.0.1", port))
            {
                // Only the headers are sent and the announced 100000-byte body never follows, so
                // the 413 must come without waiting for a body.
                await big.GetStream().WriteAsync(Encoding.ASCII.GetBytes("POST / HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Length: 100000\r\n\r\n"));
                var answer = new byte[64];
                int n = await big.GetStream().ReadAsync(answer, new CancellationTokenSource(Wait).Token);
                Assert.StartsWith("HTTP/1.1 413", Encoding.ASCII.GetString(answer, 0, n));
            }
            // each connection its client closed is closed and forgotten on the server too
            ArchiveFixture.Until(() => closed == 400);
            Assert.Equal(400, closed);
        }
    }
}
