/*
 * Stands in for the Modbus field devices (PLCs, meters, RS-485 slaves, 4G/DTU modems) that the Modbus
 * driver polls: one slave with an in-memory coil/register table, answering every station id, served as
 * Modbus TCP, RTU over TCP and ASCII over TCP on loopback ports, as RTU or ASCII on a serial port (one end
 * of a socat pty pair), and as a DTU that dials in to the driver's listener, sends its registration line
 * and then answers Modbus TCP. Every write it receives is printed.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Ixvino.IMR.DataService;

namespace Ixvino.IMR.Stubs
{
    public class ModbusSlave
    {
        public readonly bool[] Coils = new bool[65536], Discretes = new bool[65536];
        public readonly ushort[] Holding = new ushort[65536], Inputs = new ushort[65536];
        public event Action<string> Written = Console.WriteLine;

        /// <summary>Sets the table from a PLC address (00001 coil, 10001 discrete, 30001 input, 40001 holding) on.</summary>
        public void Set(string plcAddress, params int[] values)
        {
            int table = plcAddress[0] - '0', start = int.Parse(plcAddress.Substring(1)) - 1;
            for (int i = 0; i < values.Length; i++)
            {
                if (table == 0) Coils[start + i] = values[i] != 0;
                else if (table == 1) Discretes[start + i] = values[i] != 0;
                else if (table == 3) Inputs[start + i] = (ushort)values[i];
                else Holding[start + i] = (ushort)values[i];
            }
        }

        public byte[] Handle(byte[] pdu)
        {
            byte fc = pdu[0];
            int a = pdu[1] << 8 | pdu[2], n = pdu[3] << 8 | pdu[4];
            lock (this)
            {
                switch (fc)
                {
                    case 1:
                    case 2:
                        {
                            if (n < 1 || a + n > 65536) return new byte[] { (byte)(fc | 0x80), 2 };
                            var table = fc == 1 ? Coils : Discretes;
                            var r = new byte[2 + (n + 7) / 8];
                            r[0] = fc; r[1] = (byte)(r.Length - 2);
                            for (int i = 0; i < n; i++) if (table[a + i]) r[2 + i / 8] |= (byte)(1 << (i % 8));
                            return r;
                        }
                    case 3:
                    case 4:
                        {
                            if (n < 1 || a + n > 65536) return new byte[] { (byte)(fc | 0x80), 2 };
                            var table = fc == 3 ? Holding : Inputs;
                            var r = new byte[2 + n * 2];
                            r[0] = fc; r[1] = (byte)(n * 2);
                            for (int i = 0; i < n; i++) { r[2 + i * 2] = (byte)(table[a + i] >> 8); r[3 + i * 2] = (byte)table[a + i]; }
                            return r;
                        }
                    case 5:
                        Coils[a] = n == 0xFF00;
                        Written?.Invoke($"write FC05 {a + 1:00000} = {Coils[a]}");
                        return pdu;
                    case 6:
                        Holding[a] = (ushort)n;
                        Written?.Invoke($"write FC06 {40001 + a} = {n} (0x{n:X4})");
                        return pdu;
                    case 16:
                        for (int i = 0; i < n; i++) Holding[a + i] = (ushort)(pdu[6 + i * 2] << 8 | pdu[7 + i * 2]);
                        Written?.Invoke($"write FC16 {40001 + a} = {Convert.ToHexString(pdu, 6, n * 2)}");
                        return new byte[] { 16, pdu[1], pdu[2], pdu[3], pdu[4] };
                    default:
                        return new byte[] { (byte)(fc | 0x80), 1 };
                }
            }
        }

        /// <summary>Answers requests on one stream until it ends; a frame with a bad checksum is dropped.</summary>
        public void Serve(Stream stream, ModbusFraming framing)
        {
            while (true)
            {
                byte[] adu;
                ushort tid;
                try { adu = ModbusFrame.Receive(framing, stream, true, out tid); }
                catch (InvalidDataException) { continue; }
                catch (Exception) { return; }
                var reply = ModbusFrame.Pack(framing, tid, adu[0], Handle(adu.AsSpan(1).ToArray()));
                try { stream.Write(reply, 0, reply.Length); } catch { return; }
            }
        }

        /// <summary>Serves on 127.0.0.1:port until token is cancelled, which also drops the open connections.</summary>
        public void Listen(int port, ModbusFraming framing, CancellationToken token = default)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            token.Register(listener.Stop);
            Background(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    token.Register(client.Close);
                    Background(() => { using (client) Serve(client.GetStream(), framing); });
                }
            });
        }

        public SerialPort OpenSerial(string portName, ModbusFraming framing)
        {
            var sp = new SerialPort(portName, 9600);
            sp.Open();
            Background(() => Serve(sp.BaseStream, framing));
            return sp;
        }

        /// <summary>Dials in to the driver's listener as DTU dtu, registers, serves Modbus TCP, and dials again when dropped.</summary>
        public void DialIn(string host, int port, string dtu, CancellationToken token)
        {
            Background(() =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        using var client = new TcpClient(host, port);
                        using var reg = token.Register(client.Close);
                        client.GetStream().Write(NetworkAlienClient.RegistrationLine(dtu));
                        Serve(client.GetStream(), ModbusFraming.Tcp);
                    }
                    catch (Exception) { }
                    Thread.Sleep(500);
                }
            });
        }

        private static void Background(Action action) =>
            new Thread(() => { try { action(); } catch (Exception) { } }) { IsBackground = true }.Start();

        public static void Main(string[] args)
        {
            var slave = new ModbusSlave();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                var v = args[i + 1];
                switch (args[i])
                {
                    case "--tcp": slave.Listen(int.Parse(v), ModbusFraming.Tcp); break;
                    case "--rtu-tcp": slave.Listen(int.Parse(v), ModbusFraming.Rtu); break;
                    case "--ascii-tcp": slave.Listen(int.Parse(v), ModbusFraming.Ascii); break;
                    case "--rtu-serial": slave.OpenSerial(v, ModbusFraming.Rtu); break;
                    case "--ascii-serial": slave.OpenSerial(v, ModbusFraming.Ascii); break;
                    case "--dtu":
                        var p = v.Split(':');
                        slave.DialIn(p[0], int.Parse(p[1]), p[2], CancellationToken.None);
                        break;
                    case "--set": SetCommand(slave, v); break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return;
                }
            }
            Console.WriteLine("Modbus slave running; type ADDR=V1,V2,... to change the table");
            string line;
            while ((line = Console.ReadLine()) != null)
                if (line.Contains('=')) SetCommand(slave, line.Trim());
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>"40001=1,0x2,-3": words from a PLC address on (bits for 0xxxx/1xxxx).</summary>
        private static void SetCommand(ModbusSlave slave, string text)
        {
            var kv = text.Split('=');
            slave.Set(kv[0], Array.ConvertAll(kv[1].Split(','), s => s.StartsWith("0x") ? Convert.ToInt32(s.Substring(2), 16) : int.Parse(s)));
        }
    }
}
