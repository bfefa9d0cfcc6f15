using System;
using System.Net.Sockets;

namespace Ixvino.IMR.DataService.Net
{
    /// <summary>
    /// A Modbus master over one TCP connection to ip:port. The connection is opened on the first request
    /// (or by ConnectServer), kept while persistent, and dropped after a failure so the next request reconnects.
    /// </summary>
    public abstract class ModbusNetBase : ModbusMasterBase
    {
        private const int ReceiveTimeOut = 5000;
        private readonly string ip;
        private readonly int port;
        private readonly ModbusFraming framing;
        private readonly object sync = new object();
        private ushort transaction;
        private bool persistent;
        /// <summary>Set by ConnectServer(null): the socket comes from a DTU that dials in, never from connecting.</summary>
        protected bool alien;
        protected Socket socket;

        /// <summary>Connect timeout in ms.</summary>
        public int ConnectTimeOut { get; set; } = 10000;

        protected ModbusNetBase(string ip, int port, ModbusFraming framing)
        {
            this.ip = ip;
            this.port = port;
            this.framing = framing;
        }

        public void SetPersistentConnection() => persistent = true;

        public OperateResult ConnectServer()
        {
            lock (sync)
            {
                persistent = true;
                Close();
                try
                {
                    Connect();
                    return OperateResult.Ok();
                }
                catch (Exception ex)
                {
                    Close();
                    return new OperateResult(ex.Message);
                }
            }
        }

        public OperateResult ConnectClose()
        {
            lock (sync)
            {
                persistent = false;
                Close();
                return OperateResult.Ok();
            }
        }

        protected void Adopt(Socket accepted)
        {
            lock (sync)
            {
                Close();
                accepted.ReceiveTimeout = ReceiveTimeOut;
                socket = accepted;
            }
        }

        private void Connect()
        {
            var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = ReceiveTimeOut, NoDelay = true };
            if (!s.ConnectAsync(ip, port).Wait(ConnectTimeOut > 0 ? ConnectTimeOut : 10000))
            {
                s.Dispose();
                throw new TimeoutException("连接 " + ip + ":" + port + " 超时");
            }
            socket = s;
        }

        private void Close()
        {
            socket?.Dispose();
            socket = null;
        }

        protected override byte[] Exchange(byte[] pdu)
        {
            lock (sync)
            {
                try
                {
                    if (socket == null)
                    {
                        if (alien) throw new InvalidOperationException("DTU 未连接");
                        Connect();
                    }
                    var id = ++transaction;
                    var stream = new NetworkStream(socket, false);
                    stream.Write(ModbusFrame.Pack(framing, id, Station, pdu));
                    while (true)
                    {
                        var adu = ModbusFrame.Receive(framing, stream, false, out var rid);
                        if (framing == ModbusFraming.Tcp && rid != id) continue;
                        if (adu[0] != Station) throw new InvalidOperationException("站号不符");
                        if (!persistent && !alien) Close();
                        return adu.AsSpan(1).ToArray();
                    }
                }
                catch
                {
                    Close();
                    throw;
                }
            }
        }
    }

    /// <summary>Modbus TCP (MBAP framing); also the client bound to a dialled-in DTU session.</summary>
    public class ModbusTcpNet : ModbusNetBase
    {
        public ModbusTcpNet(string ip, int port) : base(ip, port, ModbusFraming.Tcp) { }

        /// <summary>DTU id whose session this client serves (alien mode).</summary>
        public string ConnectionId { get; set; }

        /// <summary>null: wait for a DTU to dial in; a session: serve its socket from now on.</summary>
        public OperateResult ConnectServer(AlienSession session)
        {
            alien = true;
            if (session != null) Adopt(session.Socket);
            return OperateResult.Ok();
        }

        /// <summary>FC04</summary>
        public OperateResult<byte[]> ReadReadInputRegister(string address, ushort length) => ReadRegisters(address, length, 4);
    }

    /// <summary>RTU frames (CRC-16) over TCP, as a serial-to-Ethernet gateway passes them.</summary>
    public class ModbusRtuTcp : ModbusNetBase
    {
        public ModbusRtuTcp(string ip, int port) : base(ip, port, ModbusFraming.Rtu) { }
    }

    /// <summary>ASCII frames (LRC) over TCP.</summary>
    public class ModbusAsciiTcp : ModbusNetBase
    {
        public ModbusAsciiTcp(string ip, int port) : base(ip, port, ModbusFraming.Ascii) { }
    }
}
