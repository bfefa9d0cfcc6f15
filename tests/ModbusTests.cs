/*
 * Exercises ModbusProtocol end to end against an in-process ModbusSlave. The slave is reached over
 * loopback with Modbus TCP, RTU or ASCII framing, through a DTU that dials in, or through a socat
 * pty pair acting as a serial line. Checksums and register grouping are also checked on their own.
 * Small builders make points, decimal-station devices and a loopback channel. Start runs the
 * protocol's Run loop on a background thread until its token source is cancelled. WaitFor fails
 * the test when ArchiveFixture.Until reports that its condition never came true, and every running
 * test cancels its protocol in a finally block.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Ixvino.IMR.DataService;
using Ixvino.IMR.Protocol;
using Ixvino.IMR.Stubs;
using Xunit;
using static Ixvino.IMR.Tests.UpperFixture;

namespace Ixvino.IMR.Tests
{
    public class ModbusTests
    {
        /// <summary>
        /// Each point gets a fresh PK and the FullName "T" plus its address, which is the name
        /// AsyncWriteValue uses to find it, e.g. "T40001" for the point at 40001.
        /// </summary>
        static PData P(string address, ValueTypeEnum type) => new PData { PK = Guid.NewGuid(), FullName = "T" + address, Name = address, Address = address, Type = type };

        /// <summary>
        /// Stations are parsed as decimal and addresses are PLC register numbers, so "40001"
        /// reaches the slave's first holding register (Holding[0]) and "00005" its fifth coil; the
        /// 10 ms delay keeps polls close together.
        /// </summary>
        static ModbusDevice Dev(string station, params PData[] datas) => new ModbusDevice
        {
            StationString = station, StationStringType = StationStringTypeEnum.十进制, AddressType = AddressTypeEnum.寄存器PLC地址, DelayMS = 10, Datas = datas.ToList()
        };

        /// <summary>
        /// The DTUID is the id the slave sends when it dials in for DialInDtuIsPolledAndWritten;
        /// the 500 ms reconnection slot lets a channel come back quickly after its peer has gone.
        /// </summary>
        static ModbusEthernetChannel Eth(int port, TranMode mode, params Device[] devices) => new ModbusEthernetChannel
        {
            SREMOTEIP = "127.0.0.1", SREMOTEPORT = port, TranMode = mode, RECONNECTIONTIMESLOT = 500, DTUID = "DTU7", Devices = devices.ToList()
        };

        /// <summary>Runs the protocol on its own thread, as the core does; cancel the returned source to stop it.</summary>
        static CancellationTokenSource Start(ModbusProtocol protocol, Channel channel)
        {
            var cts = new CancellationTokenSource();
            // Any exception from Run is swallowed, because an unhandled exception on a thread
            // would end the whole test process; being a background thread, it never keeps the
            // process alive.
            new Thread(() => { try { protocol.Run(channel, cts); } catch (Exception) { } }) { IsBackground = true }.Start();
            return cts;
        }

        /// <summary>A ModbusSlave listening on a free loopback port.</summary>
        static ModbusSlave Slave(ModbusFraming framing, out int port)
        {
            var slave = new ModbusSlave();
            // The free port is assigned to the out parameter before Listen uses it.
            slave.Listen(port = FreePort(true), framing);
            return slave;
        }

        static void WaitFor(Func<bool> condition) => Assert.True(ArchiveFixture.Until(condition), "timed out");

        /// <summary>
        /// Pairs big-endian bytes into 16-bit words, high byte first: Be(12.5f) is 41 48 00 00,
        /// giving { 0x4148, 0x0000 }; an odd trailing byte is dropped.
        /// </summary>
        static int[] Words(byte[] bigEndian) => Enumerable.Range(0, bigEndian.Length / 2).Select(i => bigEndian[2 * i] << 8 | bigEndian[2 * i + 1]).ToArray();
        static byte[] Be(float v) { var b = new byte[4]; BinaryPrimitives.WriteSingleBigEndian(b, v); return b; }
        static byte[] Be(double v) { var b = new byte[8]; BinaryPrimitives.WriteDoubleBigEndian(b, v); return b; }

        static void ReadsAll(ModbusProtocol protocol, Channel channel)
        {
            var cts = Start(protocol, channel);
            // Covers every point of every device, so the wait ends only once each has been read
            // with good quality; cancelling in finally stops the poll thread even when the wait
            // times out.
            try { WaitFor(() => channel.Devices.SelectMany(d => d.Datas).All(p => p.Quality == ReturnQualityEnum.GOOD)); }
            finally { cts.Cancel(); }
        }

        [Fact]
        public void TcpHoldingRegistersAreDecodedByTypeAndByteOrder()
        {
            var slave = Slave(ModbusFraming.Tcp, out int port);
            // -1234 & 0xFFFF is 0xFB2E, the two's-complement word a SHORT point must read back as
            // -1234.
            slave.Set("40001", -1234 & 0xFFFF);
            // On a little-endian machine BitConverter gives low byte first; reversing makes it
            // big-endian, so -100000 (0xFFFE7960) lands as 40002 = 0xFFFE and 40003 = 0x7960.
            slave.Set("40002", Words(BitConverter.GetBytes(-100000).Reverse().ToArray()));
            slave.Set("40004", Words(Be(12.5f)));
            // The double spans four registers, 40006 to 40009, just before the bit register at
            // 40010.
            slave.Set("40006", Words(Be(-3.25e10)));
            // 40010 holds 0b1000, so bit 3 is set and bit 2 is clear, and 40011 holds 1, which a
            // BOOL point on a whole register must read as true.
            slave.Set("40010", 0b1000, 1);
            // The two words of 7.75f are swapped, so only a device decoding CDAB word order, as d2
            // is set to, gets 7.75 back.
            slave.Set("40020", Words(Be(7.75f)).Reverse().ToArray());
            var d1 = Dev("1", P("40001", ValueTypeEnum.SHORT), P("40002", ValueTypeEnum.INT), P("40004", ValueTypeEnum.FLOAT), P("40006", ValueTypeEnum.DOUBLE), P("40010.3", ValueTypeEnum.BOOL), P("40010.2", ValueTypeEnum.BOOL), P("40011", ValueTypeEnum.BOOL));
            var d2 = Dev("2", P("40020", ValueTypeEnum.FLOAT));
            d2.Floating32HL = DataFormat.CDAB;
            ReadsAll(new ModbusProtocol(), Eth(port, TranMode.TCP, d1, d2));
            // Each value must come back boxed as the matching CLR type (short, int, float, double,
            // bool), since the boxed objects are compared.
            Assert.Equal(new object[] { (short)-1234, -100000, 12.5f, -3.25e10, true, false, true }, d1.Datas.Select(p => p.Value));
            Assert.Equal(7.75f, d2.Datas[0].Value);
            Assert.True(d1.State);
        }

        [Fact]
        public void QueuedTcpWritesReachTheSlaveAsFc06Fc16AndFc05()
        {
            var slave = Slave(ModbusFraming.Tcp, out int port);
            // Bit 4 of 40010 is preset so the bit write below can be checked for keeping the other
            // bits.
            slave.Set("40010", 0x10);
            var dev = Dev("1", P("40001", ValueTypeEnum.SHORT), P("40003", ValueTypeEnum.FLOAT), P("00005", ValueTypeEnum.BOOL), P("40010.3", ValueTypeEnum.BOOL));
            var protocol = new ModbusProtocol();
            var done = new List<string>();
            // The handler runs on the poll thread, hence the lock around the shared list.
            protocol.WriteComplete += p => { lock (done) done.Add(p.FullName); };
            var cts = Start(protocol, Eth(port, TranMode.TCP, dev));
            try
            {
                WaitFor(() => dev.Datas.All(p => p.Quality == ReturnQualityEnum.GOOD));
                // Values come in mixed forms: "-7" as text for a SHORT, a float, and true for both
                // a coil and one bit of a register.
                protocol.AsyncWriteValue(new[] { "T40001", "T40003", "T00005", "T40010.3" }, new object[] { "-7", 1.5f, true, true }, null);
                WaitFor(() => Equals(dev.Datas[1].Value, 1.5f) && Equals(dev.Datas[0].Value, (short)-7) && Equals(dev.Datas[2].Value, true) && Equals(dev.Datas[3].Value, true));
            }
            finally { cts.Cancel(); }
            // "-7" became the word 0xFFF9 in the first holding register.
            Assert.Equal(0xFFF9, slave.Holding[0]);
            // The float occupies 40003 and 40004 in big-endian word order.
            Assert.Equal(Words(Be(1.5f)), new int[] { slave.Holding[2], slave.Holding[3] });
            Assert.True(slave.Coils[4]);
            // 0x10 | 0x08 = 0x18: setting bit 3 left the preset bit 4 in place.
            Assert.Equal(0x18, slave.Holding[9]);
            // One WriteComplete is expected for each of the four written points.
            Assert.Equal(4, done.Count);
        }

        [Fact]
        public void AWriteLeavesTheStationToItsDeviceAndAValueQueuedWhileItCompletesIsSentNext()
        {
            // stations 1 and 2 behind one Modbus TCP port
            var slaves = new[] { null, new ModbusSlave(), new ModbusSlave() };
            // Both stations hold a value at 40001, 11 and 22, so a reply decoded under the wrong
            // station would show up as the other's number.
            slaves[1].Set("40001", 11);
            slaves[2].Set("40001", 22);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Plays a gateway: reads each TCP ADU, picks the slave by its unit byte adu[0], lets
            // it handle the PDU adu[1..], and answers with the same transaction id and unit; the
            // loop ends by exception when the connection goes.
            new Thread(() =>
            {
                using var stream = listener.AcceptTcpClient().GetStream();
                try { while (true) { var adu = ModbusFrame.Receive(ModbusFraming.Tcp, stream, true, out var tid); stream.Write(ModbusFrame.Pack(ModbusFraming.Tcp, tid, adu[0], slaves[adu[0]].Handle(adu[1..]))); } }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            var d1 = Dev("1", P("40001", ValueTypeEnum.WORD), P("40003", ValueTypeEnum.WORD));
            var d2 = Dev("2", P("40001", ValueTypeEnum.WORD));
            var protocol = new ModbusProtocol();
            var read = new List<object>();
            // Records only changes of d1's first point; if a station-2 reply were decoded into it,
            // 22 would appear in the list.
            protocol.ValueChanged += p => { if (p == d1.Datas[0]) read.Add(p.Value); };
            var completed = 0;
            // The first completed write queues another write of 6 to the same point from inside
            // the handler; completed++ makes every later completion do nothing, so exactly one
            // follow-up is queued.
            protocol.WriteComplete += p => { if (completed++ == 0) protocol.AsyncWriteValue(new[] { "T40003" }, new object[] { 6 }, null); };
            var cts = Start(protocol, Eth(((IPEndPoint)listener.LocalEndpoint).Port, TranMode.TCP, d1, d2));
            try
            {
                // Both devices have been read before any write, so read already holds 11 at this
                // point.
                WaitFor(() => Equals(d1.Datas[0].Value, (ushort)11) && Equals(d2.Datas[0].Value, (ushort)22));
                protocol.AsyncWriteValue(new[] { "T40003" }, new object[] { 5 }, null);
                // Holding[2] ends at 6 only if the write queued during the first write's
                // completion was sent after it.
                WaitFor(() => slaves[1].Holding[2] == 6 && Equals(d1.Datas[1].Value, (ushort)6));
            }
            finally { cts.Cancel(); listener.Stop(); }
            // d1's first point changed once, to 11, and never took station 2's value.
            Assert.Equal(new object[] { (ushort)11 }, read);
        }

        [Fact]
        public void StoppedSlaveFailsTheDeviceAndARestartedOneIsPolledAgain()
        {
            var slave = new ModbusSlave();
            var port = FreePort(true);
            var stop = new CancellationTokenSource();
            // This token stops only this listener; the second Listen below gets none and keeps
            // serving until the process ends.
            slave.Listen(port, ModbusFraming.Tcp, stop.Token);
            slave.Set("40001", 1);
            var dev = Dev("1", P("40001", ValueTypeEnum.WORD));
            var cts = Start(new ModbusProtocol(), Eth(port, TranMode.TCP, dev));
            try
            {
                WaitFor(() => Equals(dev.Datas[0].Value, (ushort)1) && dev.State);
                // Stopping the slave must clear the device's State and set its code to 通讯异常.
                stop.Cancel();
                WaitFor(() => !dev.State);
                Assert.Equal(DeviceStateCode.通讯异常, dev.StateCode);
                slave.Set("40001", 2);
                // Same port again; the protocol reconnects by itself, and the new value 2 shows
                // polling resumed.
                slave.Listen(port, ModbusFraming.Tcp);
                WaitFor(() => Equals(dev.Datas[0].Value, (ushort)2) && dev.State);
            }
            finally { cts.Cancel(); }
        }

        [Fact]
        public void RtuOverTcpReadsCoilsAndInputRegistersInShortConnections()
        {
            var slave = Slave(ModbusFraming.Rtu, out int port);
            // Sets coils 00002 to 00004 to 1, 0, 1; holding register 40001 is set but no point
            // reads it.
            slave.Set("00002", 1, 0, 1);
            slave.Set("30001", 4321);
            slave.Set("40001", 9999);
            var dev = Dev("3", P("00002", ValueTypeEnum.BOOL), P("00003", ValueTypeEnum.BOOL), P("00004", ValueTypeEnum.BOOL), P("30001", ValueTypeEnum.WORD));
            // in short connection mode (短链接), opened and closed for each poll
            var channel = Eth(port, TranMode.RTU_TCP, dev);
            channel.ConnectionType = ConnectionType.短链接;
            ReadsAll(new ModbusProtocol(), channel);
            // Coils decode as bool and an input register read by a WORD point as ushort.
            Assert.Equal(new object[] { true, false, true, (ushort)4321 }, dev.Datas.Select(p => p.Value));
        }

        [Fact]
        public void AsciiOverTcpReadsDiscretesAndRegistersInShortConnections()
        {
            var slave = Slave(ModbusFraming.Ascii, out int port);
            // Discrete input 10001 is 0 and 10002 is 1; only 10002 is read.
            slave.Set("10001", 0, 1);
            slave.Set("40002", 0x1234);
            var dev = Dev("4", P("10002", ValueTypeEnum.BOOL), P("40002", ValueTypeEnum.WORD));
            // in short connection mode (短链接), opened and closed for each poll
            var channel = Eth(port, TranMode.ASCII, dev);
            channel.ConnectionType = ConnectionType.短链接;
            ReadsAll(new ModbusProtocol(), channel);
            Assert.Equal(new object[] { true, (ushort)0x1234 }, dev.Datas.Select(p => p.Value));
        }

        [Fact]
        public void AMistypedStationFailsOnlyItsDeviceOnATcpChannel()
        {
            var slave = Slave(ModbusFraming.Tcp, out int port);
            slave.Set("40001", 5);
            // "x1" is not a decimal station, so this device cannot be addressed; the good device
            // on the same channel must still read 5 while only the bad one gets 通讯异常.
            var bad = Dev("x1", P("40001", ValueTypeEnum.WORD));
            var good = Dev("1", P("40001", ValueTypeEnum.WORD));
            var cts = Start(new ModbusProtocol(), Eth(port, TranMode.TCP, bad, good));
            try { WaitFor(() => Equals(good.Datas[0].Value, (ushort)5) && bad.StateCode == DeviceStateCode.通讯异常); }
            finally { cts.Cancel(); }
        }

        [Fact]
        public void DialInDtuIsPolledAndWritten()
        {
            var slave = new ModbusSlave();
            var port = FreePort(true);
            slave.Set("00001", 1);
            slave.Set("10003", 1);
            slave.Set("40001", 77);
            var dev = Dev("1", P("00001", ValueTypeEnum.BOOL), P("10003", ValueTypeEnum.BOOL), P("40001", ValueTypeEnum.WORD));
            var protocol = new ModbusProtocol();
            // the DTU dials while its channel starts: it is taken once the channel waits for it
            var dial = new CancellationTokenSource();
            // In TCPSERVER mode the protocol listens on port and the slave connects to it,
            // identifying itself as "DTU7", the channel's DTUID.
            slave.DialIn("127.0.0.1", port, "DTU7", dial.Token);
            var cts = Start(protocol, Eth(port, TranMode.TCPSERVER, dev));
            try
            {
                WaitFor(() => dev.Datas.All(p => p.Quality == ReturnQualityEnum.GOOD));
                // Coil 00001, discrete input 10003 and holding register 40001 are all read over
                // the dialled-in connection.
                Assert.Equal(new object[] { true, true, (ushort)77 }, dev.Datas.Select(p => p.Value));
                // The write goes back over the same dialled-in connection.
                protocol.AsyncWriteValue(new[] { "T40001" }, new object[] { 300 }, null);
                WaitFor(() => slave.Holding[0] == 300);
                // stopped and disposed as the core stops a channel: its port is free again
                cts.Cancel();
                protocol.Dispose();
                // TcpListener.Start throws while the port is still bound, so starting and stopping
                // a listener here shows Dispose released it.
                var again = new TcpListener(IPAddress.Loopback, port);
                again.Start();
                again.Stop();
            }
            finally { cts.Cancel(); dial.Cancel(); }
        }

        [Fact]
        public void SerialRtuOverAPtyPairIsPolled()
        {
            var id = Guid.NewGuid().ToString("N");
            // A new Guid keeps the link paths of each run apart.
            string a = "/tmp/imr-pty-a-" + id, b = "/tmp/imr-pty-b-" + id;
            // socat links two raw, echo-free ptys; the protocol opens a and the slave answers on
            // b.
            using var socat = Process.Start("socat", $"pty,raw,echo=0,link={a} pty,raw,echo=0,link={b}");
            try
            {
                // The links appear only once socat has created them.
                WaitFor(() => File.Exists(a) && File.Exists(b));
                var slave = new ModbusSlave();
                using var sp = slave.OpenSerial(b, ModbusFraming.Rtu);
                slave.Set("40001", Words(Be(-2.5f)));
                var dev = Dev("5", P("40001", ValueTypeEnum.FLOAT));
                var channel = new ModbusSerialChannel { SCOMMNO = a, NBAUD = 9600, NDATABITS = 8, SPARITY = ParityEnum.None, NSTOPBITS = StopBitsEnum.One, NREADTIMEOUT = 1000, RECONNECTIONTIMESLOT = 500, Devices = new List<Device> { dev } };
                var protocol = new ModbusProtocol();
                ReadsAll(protocol, channel);
                // -2.5f stored big-endian across 40001 and 40002 decodes back exactly.
                Assert.Equal(-2.5f, dev.Datas[0].Value);
                protocol.Dispose();
                // After Dispose the process must no longer have the pty behind a open.
                Assert.False(ProtocolPluginTests.Holds(a));
            }
            finally { socat.Kill(); }
        }

        [Fact]
        public void CrcAndLrcFollowTheModbusSpecification()
        {
            var req = new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x0A };
            // 0xCDC5 is the CRC-16 of the request; Pack appends it low byte first, C5 then CD.
            Assert.Equal(0xCDC5, ModbusFrame.Crc16(req, 0, req.Length));
            // Pack takes the station separately and the PDU without it, so Skip(1) drops the
            // station byte.
            Assert.Equal(new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x0A, 0xC5, 0xCD }, ModbusFrame.Pack(ModbusFraming.Rtu, 0, 1, req.Skip(1).ToArray()));
            // The LRC is the two's complement of the byte sum: 01+03+00+00+00+01 = 0x05, and -5 as
            // a byte is 0xFB, sent as hex text between ':' and CR LF.
            Assert.Equal(":010300000001FB\r\n", System.Text.Encoding.ASCII.GetString(ModbusFrame.Pack(ModbusFraming.Ascii, 0, 1, new byte[] { 3, 0, 0, 0, 1 })));
            // MBAP: transaction 1, protocol 0, length 6, unit 0x11; read 3 holding registers from 0x006B
            Assert.Equal(new byte[] { 0x00, 0x01, 0x00, 0x00, 0x00, 0x06, 0x11, 0x03, 0x00, 0x6B, 0x00, 0x03 }, ModbusFrame.Pack(ModbusFraming.Tcp, 1, 0x11, new byte[] { 0x03, 0x00, 0x6B, 0x00, 0x03 }));
            // The last CRC byte is CE instead of CD, so Receive must reject the frame.
            var bad = new MemoryStream(new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x0A, 0xC5, 0xCE });
            Assert.Throws<InvalidDataException>(() => ModbusFrame.Receive(ModbusFraming.Rtu, bad, true, out _));
        }

        [Fact]
        public void PointsAreGroupedIntoRangesCoveringTheirWidth()
        {
            var dev = Dev("1", P("40001", ValueTypeEnum.SHORT), P("40003", ValueTypeEnum.DOUBLE), P("40100", ValueTypeEnum.FLOAT), P("00007", ValueTypeEnum.BOOL));
            // The map is built directly; no protocol runs in this test.
            dev.CreateGroupMap();
            // 40001 and 40003 share one holding-register group and 40100 gets its own; the coil
            // goes into the separate map for function 01.
            Assert.Equal(new[] { "1,2,8", "100,0,4" }, dev.GroupMap[ReadFunctionCodeEnum.读保持寄存器03].Keys);
            Assert.Equal(new[] { "7,0,1" }, dev.GroupMap[ReadFunctionCodeEnum.读线圈状态01].Keys);
        }
    }
}
