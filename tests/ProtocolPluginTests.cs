/*
 * Runs the smaller protocol plug-ins the way the core does: Run on a thread, writes through
 * AsyncWriteValue, and results read from events, points and device state. socat pty pairs play
 * serial devices, a UDP socket receives what the Self protocol sends, and reflection checks the
 * config assemblies. Holds reads /proc/self/fd to tell whether the process still has a pty open,
 * which the tests use to see that Dispose closes a port. Most plug-ins are created directly;
 * InnerVariable is loaded from its file by AssemblyFactory.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Ixvino.IMR.Protocol;
using Ixvino.IMR.Protocol.Connnection.Config;
using Xunit;
using static Ixvino.IMR.Tests.ArchiveFixture;

namespace Ixvino.IMR.Tests
{
    public class ProtocolPluginTests
    {
        /// <summary>A socat pty pair: the plug-in opens A, the test plays the device on B.</summary>
        sealed class PtyPair : IDisposable
        {
            readonly Process socat;
            public readonly string A, B;
            public PtyPair()
            {
                // Eight hex digits of a new Guid keep the link names of concurrent runs apart.
                var id = Guid.NewGuid().ToString("N").Substring(0, 8);
                A = "/tmp/imr-pty-" + id + "-a";
                B = "/tmp/imr-pty-" + id + "-b";
                // socat links two raw ptys without echo, so bytes written on one end arrive
                // unchanged on the other.
                socat = Process.Start("socat", $"pty,raw,echo=0,link={A} pty,raw,echo=0,link={B}");
                // The constructor returns once both links exist or Until gives up.
                Until(() => File.Exists(A) && File.Exists(B), 5);
            }
            public SerialPort OpenB()
            {
                // The 5 s timeout makes a silent plug-in fail the read instead of hanging it; the
                // CR LF NewLine matches the line framing of LongTeng's queries and answers.
                var sp = new SerialPort(B) { ReadTimeout = 5000, NewLine = "\r\n" };
                sp.Open();
                return sp;
            }
            /// <summary>
            /// Killing socat removes both ptys; WaitForExit makes sure it is gone before the next
            /// test.
            /// </summary>
            public void Dispose() { socat.Kill(); socat.WaitForExit(); }
        }

        static Thread Start(IProtocol protocol, Channel channel, CancellationTokenSource cts)
        {
            // The thread is returned so a test can Join it and see Run end after cancellation.
            var thread = new Thread(() => protocol.Run(channel, cts)) { IsBackground = true };
            thread.Start();
            return thread;
        }

        /// <summary>Whether this process has the device behind the link (a pty end) open.</summary>
        public static bool Holds(string link)
        {
            // Follows the link to the final pty device so it can be compared with the descriptor
            // targets.
            var device = File.ResolveLinkTarget(link, true).FullName;
            // Each entry in /proc/self/fd links to what that descriptor has open; an entry closed
            // while being read throws IOException and counts as no match.
            return Directory.GetFiles("/proc/self/fd").Any(fd => { try { return File.ResolveLinkTarget(fd, false)?.FullName == device; } catch (IOException) { return false; } });
        }

        [Fact]
        public void AlarmLightWritesThePlayTrackFrameForTheTagToItsPort()
        {
            using var pty = new PtyPair();
            using var device = pty.OpenB();
            var protocol = new AlarmLightProtocol();
            var channel = new AlarmLightSerialChannel { SCOMMNO = pty.A, NBAUD = 9600, NDATABITS = 8, NSTOPBITS = StopBitsEnum.One };
            var cts = new CancellationTokenSource();
            Start(protocol, channel, cts);
            // Writes only once Channel is set, i.e. once Run has taken the channel.
            Assert.True(Until(() => protocol.Channel != null));

            // The write is addressed by the tag name alone; no point is configured on the channel.
            protocol.AsyncWriteValue(new[] { "hall.sound3" }, new object[] { true }, null);
            var frame = new byte[8];
            // Read can return fewer bytes than asked, so this loops until all eight have arrived,
            // each read bounded by the 5 s timeout.
            for (var n = 0; n < 8;) n += device.Read(frame, n, 8 - n);
            Assert.Equal(new byte[] { 0x7E, 0xFF, 0x06, 0x03, 0x00, 0x00, 0x03, 0xEF }, frame);
            cts.Cancel();
        }

        [Fact]
        public void LongTengPollsItsDeviceAndReportsAChangeOnlyWhenTheAnswerChanges()
        {
            using var pty = new PtyPair();
            using var device = pty.OpenB();
            // Answers for the first three queries; every later one repeats the last, "2.5".
            var answers = new[] { "1.5", "1.5", "2.5" };
            var queries = new ConcurrentQueue<string>();
            // Plays the device: reads each query line and answers it, until a read times out or
            // the port closes and the exception ends the thread.
            new Thread(() =>
            {
                try
                {
                    for (var i = 0; ; i++)
                    {
                        queries.Enqueue(device.ReadLine());
                        device.Write(answers[Math.Min(i, answers.Length - 1)] + "\r\n");
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();

            var protocol = new LongTengProtocol();
            var channel = new LongTengSerialChannel { SCOMMNO = pty.A, NBAUD = 9600, NDATABITS = 8, NSTOPBITS = StopBitsEnum.One, RECONNECTIONTIMESLOT = 500, NREADTIMEOUT = 100 };
            // The 10 ms delay keeps polls close together.
            var dev = new LongTengDevice { DelayMS = 10, longTengReadFunctionCode = LongTengReadFunctionCodeEnum.主动 };
            // The point's Address "T1" is the text the plug-in sends as its query.
            dev.Datas.Add(new PData { FullName = "LT_T1", Address = "T1", Type = ValueTypeEnum.STRING });
            channel.Devices.Add(dev);
            var changed = new ConcurrentQueue<string>();
            var alived = 0;
            // Handlers run on the poll thread, hence the concurrent queues and Interlocked.
            protocol.ValueChanged += d => changed.Enqueue((string)d.Value);
            protocol.Alived += d => Interlocked.Increment(ref alived);
            var cts = new CancellationTokenSource();
            var thread = Start(protocol, channel, cts);

            // Three Alived events mean at least three polls, enough to have met both the repeated
            // 1.5 and the change to 2.5.
            Assert.True(Until(() => alived >= 3));
            cts.Cancel();
            // stopped and disposed as the core stops a channel: the port is closed
            Assert.True(thread.Join(10000));
            protocol.Dispose();
            // After Dispose no descriptor of this process refers to the pty behind A.
            Assert.False(Holds(pty.A));
            Assert.Equal("T1", queries.First());
            // Values keep the CR LF of the answer, and the second 1.5 raised no change, so the
            // first two changes are 1.5 then 2.5.
            Assert.Equal(new[] { "1.5\r\n", "2.5\r\n" }, changed.Take(2));
            Assert.Equal(ReturnQualityEnum.GOOD, dev.Datas[0].Quality);
            Assert.Equal(DeviceStateCode.正常, dev.StateCode);
        }

        [Fact]
        public void LongTengMarksTheDeviceAndRetriesWhileThePortIsMissing()
        {
            var protocol = new LongTengProtocol();
            // Nothing exists at this path, so every open fails; the 100 ms slot makes retries
            // quick.
            var channel = new LongTengSerialChannel { SCOMMNO = "/tmp/imr-pty-none", NBAUD = 9600, NDATABITS = 8, NSTOPBITS = StopBitsEnum.One, RECONNECTIONTIMESLOT = 100 };
            var dev = new LongTengDevice { longTengReadFunctionCode = LongTengReadFunctionCodeEnum.主动 };
            channel.Devices.Add(dev);
            var cts = new CancellationTokenSource();
            var thread = Start(protocol, channel, cts);
            // A failing open must mark the device 通讯异常 rather than end Run.
            Assert.True(Until(() => dev.StateCode == DeviceStateCode.通讯异常));
            cts.Cancel();
            // Cancellation must also stop the retry loop, within 2 s.
            Assert.True(thread.Join(2000));
        }

        [Fact]
        public void ConnectionDetectionSetsTheBoolOfTheAddressItPings()
        {
            var protocol = new ConnectionDetectionProtocol();
            // a name that cannot be resolved counts as not reachable
            var channel = new ConnectionDetectionEthernetChannel { SREMOTEIP = "nohost.invalid,127.0.0.1", RECONNECTIONTIMESLOT = 1000, DelayMS = 100 };
            var dev = new ConncctionDetectionDevice();
            dev.Datas.Add(new PData { FullName = "PING_LOCAL", Address = "127.0.0.1", Type = ValueTypeEnum.BOOL });
            dev.Datas.Add(new PData { FullName = "PING_TEXT", Address = "127.0.0.1", Type = ValueTypeEnum.STRING });
            dev.Datas.Add(new PData { FullName = "PING_NONE", Address = "nohost.invalid", Type = ValueTypeEnum.BOOL });
            channel.Devices.Add(dev);
            var alived = 0;
            protocol.Alived += d => Interlocked.Increment(ref alived);
            var cts = new CancellationTokenSource();
            // Run is called on the test thread and must return, so the ping loop runs elsewhere;
            // the asserts below wait for it.
            protocol.Run(channel, cts);

            Assert.True(Until(() => Equals(dev.Datas[0].Value, true)));
            Assert.Equal(ReturnQualityEnum.GOOD, dev.Datas[0].Quality);
            // The STRING point at the reachable address gets no value, only the BOOL one does.
            Assert.Null(dev.Datas[1].Value);
            // An address that cannot be resolved is set to false, not left null.
            Assert.False((bool)dev.Datas[2].Value);
            // GetValue hands out the points with their current values.
            Assert.Contains(protocol.GetValue(), d => d.FullName == "PING_LOCAL" && Equals(d.Value, true));

            // cancelled and disposed as the core stops a channel: the ping loop ends
            cts.Cancel();
            protocol.Dispose();
            // The first pause lets any pass already under way finish; the count must then stay
            // fixed for the next 400 ms.
            Thread.Sleep(300);
            var after = alived;
            Thread.Sleep(400);
            Assert.Equal(after, alived);
        }

        /// <summary>
        /// Empty subclasses suffice, since the loaded plug-in only needs some Channel and Device to
        /// work on.
        /// </summary>
        class Folder : Channel { }
        class FolderDevice : Device { }

        [Fact]
        public void InnerVariableStoresAWriteAsItsVariablesType()
        {
            // Loaded by file name from the protocol folder under the test output and created by
            // its full type name.
            var protocol = (IProtocol)AssemblyFactory.GetAssembly("Ixvino.IMR.Protocol.InnerVariable.dll", Path.Combine(AppContext.BaseDirectory, "protocol"))
                .CreateInstance("Ixvino.IMR.Protocol.InnerVariableProtocol");
            var dev = new FolderDevice();
            dev.Datas.Add(new PData { FullName = "D", Type = ValueTypeEnum.DOUBLE });
            dev.Datas.Add(new PData { FullName = "S", Type = ValueTypeEnum.SHORT });
            dev.Datas.Add(new PData { FullName = "U", Type = ValueTypeEnum.ULONG });
            var channel = new Folder();
            channel.Devices.Add(dev);
            var alived = 0;
            protocol.Alived += d => Interlocked.Increment(ref alived);
            var cts = new CancellationTokenSource();
            Start(protocol, channel, cts);
            // Waits until three Alived events have been raised, as many as the device has points.
            Assert.True(Until(() => alived == 3));

            // Each text value must be parsed into its point's type, including ulong.MaxValue,
            // which does not fit a long.
            protocol.AsyncWriteValue(new[] { "D", "S", "U" }, new object[] { "123456789.123", "-7", "18446744073709551615" }, null);
            // Checked straight after the call, so the values must be stored by the time
            // AsyncWriteValue returns.
            Assert.Equal(new object[] { 123456789.123, -7, ulong.MaxValue }, dev.Datas.Select(d => d.Value));
            cts.Cancel();
        }

        [Fact]
        public void SelfSendsItsDevicesValuesAsFramedPDataMessages()
        {
            // Port 0 lets the system pick a free port; the 5 s timeout makes Receive throw instead
            // of hanging.
            using var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            receiver.Client.ReceiveTimeout = 5000;
            var port = ((IPEndPoint)receiver.Client.LocalEndPoint).Port;
            var protocol = new SelfProtocol();
            var channel = new SelfEthernetChannel();
            // The device sends to the receiver's loopback address and port.
            var dev = new SelfDevice { DestIP = "127.0.0.1", DestPort = port, DelayMS = 100 };
            dev.Datas.Add(new PData { FullName = "SELF_A", Type = ValueTypeEnum.INT });
            channel.Devices.Add(dev);
            var written = new ConcurrentQueue<string>();
            protocol.WriteComplete += d => written.Enqueue(d.FullName);
            var cts = new CancellationTokenSource();
            Start(protocol, channel, cts);
            // GetValue reports the single point once Run has taken the channel.
            Assert.True(Until(() => protocol.GetValue()?.Length == 1));

            // NOT_MINE belongs to no device of this channel and must be skipped.
            protocol.AsyncWriteValue(new[] { "SELF_A", "NOT_MINE" }, new object[] { 42, 7 }, null);
            // WriteComplete must already have fired, for SELF_A alone, when AsyncWriteValue
            // returns.
            Assert.Equal(new[] { "SELF_A" }, written);
            PDataMessage got = null;
            var remote = new IPEndPoint(IPAddress.Any, 0);
            // Frames sent before the write carry the old value, so receiving goes on until one
            // carries 42.
            while (got?.Value != "42")
            {
                var frame = receiver.Receive(ref remote);
                // Each datagram wraps a protobuf List<PDataMessage> between a two-byte header and
                // a two-byte trailer.
                Assert.Equal(new byte[] { 0x29, 0x21 }, frame.Take(2));
                Assert.Equal(new byte[] { 0x37, 0x52 }, frame.Skip(frame.Length - 2));
                using var ms = new MemoryStream(frame, 2, frame.Length - 4);
                // The body between header and trailer must hold exactly one message.
                got = ProtoBuf.Serializer.Deserialize<List<PDataMessage>>(ms).Single();
            }
            Assert.Equal("SELF_A", got.FullName);
            Assert.Equal(ReturnQualityEnum.GOOD, got.Quality);
            cts.Cancel();
        }

        [Fact]
        public void ConfigAssembliesLoadedByFileNameYieldConfigPropertiesInTheWebApiGroups()
        {
            // Each name maps to the file Ixvino.IMR.Protocol.<name>.Config.dll in the test output
            // folder.
            var names = new[] { "Custom", "ConnectionDetection", "LongTeng", "Self", "ThicknessGauge", "Vollmer", "OpcUa", "VollmerAnalysis", "AlarmLight", "DLT645", "OpcDa", "S7" };
            var groups = new[] { "协议", "串口", "网口" };
            foreach (var name in names)
            {
                var assembly = AssemblyFactory.GetAssembly("Ixvino.IMR.Protocol." + name + ".Config.dll", AppContext.BaseDirectory);
                var found = new List<(Type type, PropertyInfo pi, string group)>();
                // Only Channel and Device subclasses are scanned; GetProperties includes inherited
                // public properties.
                foreach (var type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Channel)) || t.IsSubclassOf(typeof(Device))))
                    foreach (var pi in type.GetProperties())
                    {
                        // Passing false reads only attributes declared on the property itself.
                        var ca = pi.GetCustomAttribute<ConfigAttribute>(false);
                        if (ca != null) found.Add((type, pi, ca.Group.ToString()));
                    }
                // Each assembly must declare at least one config property; the assembly name is
                // the failure message.
                Assert.True(found.Count > 0, name);
                Assert.All(found, f => Assert.Contains(f.group, groups));
                Assert.All(found.Where(f => f.type.IsSubclassOf(typeof(Device))), f => Assert.Equal("协议", f.group));
                // The declaring type, not the scanned one, decides: a property declared on a
                // SerialChannel subclass must be in 串口 and one on an EthernetChannel subclass in
                // 网口, while any property found on a Device subclass must be in 协议.
                Assert.All(found.Where(f => f.pi.DeclaringType.IsSubclassOf(typeof(SerialChannel))), f => Assert.Equal("串口", f.group));
                Assert.All(found.Where(f => f.pi.DeclaringType.IsSubclassOf(typeof(EthernetChannel))), f => Assert.Equal("网口", f.group));
            }
        }
    }
}
