/*
 * Modbus masters that talk over one TCP socket. Each request from the base class arrives in
 * Exchange, which takes a lock and opens the socket if needed. It then frames the PDU in the
 * framing chosen by the subclass (MBAP, RTU or ASCII), writes it and reads back the reply for the
 * same station. The socket is shared state guarded by one lock: ConnectServer, ConnectClose and
 * Adopt replace it under that lock, and any failure in Exchange disposes it so the next request
 * starts with a fresh connection. Once a ModbusTcpNet is bound to a dial-in session through its
 * ConnectServer overload, its socket comes only from Adopt.
 */
using System;
using System.Net.Sockets;

namespace Ixvino.IMR.DataService.Net
{
    /// <summary>
    /// 经一个到 ip:port 的 TCP 连接的 Modbus 主站。连接在第一次请求时（或由 ConnectServer）打开，
    /// 长连接时保持，出错后断开，下一次请求重新连接
    /// </summary>
    public abstract class ModbusNetBase : ModbusMasterBase
    {
        /// <summary>
        /// Applied as ReceiveTimeout (ms) to both dialled and adopted sockets, so a silent peer
        /// makes a read fail after 5 seconds instead of blocking Exchange.
        /// </summary>
        private const int ReceiveTimeOut = 5000;
        private readonly string ip;
        private readonly int port;
        private readonly ModbusFraming framing;
        private readonly object sync = new object();
        /// <summary>
        /// Transaction id for MBAP frames, incremented once per request; as a ushort it wraps from
        /// 65535 to 0.
        /// </summary>
        private ushort transaction;
        /// <summary>
        /// When false, Exchange closes the socket after each successful reply, giving one
        /// connection per request.
        /// </summary>
        private bool persistent;
        /// <summary>
        /// 由 ConnectServer(null) 置位：连接来自拨入的 DTU，从不主动连接
        /// </summary>
        protected bool alien;
        /// <summary>
        /// Null whenever no connection is open; Exchange treats null as "connect first".
        /// </summary>
        protected Socket socket;

        /// <summary>
        /// 连接超时（毫秒）
        /// </summary>
        public int ConnectTimeOut { get; set; } = 10000;

        protected ModbusNetBase(string ip, int port, ModbusFraming framing)
        {
            this.ip = ip;
            this.port = port;
            this.framing = framing;
        }

        /// <summary>
        /// Only sets the flag and opens nothing, unlike ConnectServer, so the first request still
        /// connects lazily.
        /// </summary>
        public void SetPersistentConnection()
        {
            persistent = true;
        }

        public OperateResult ConnectServer()
        {
            lock (sync)
            {
                // Marks the connection as long-lived before dialling, then drops any existing
                // socket so a reconnect always starts fresh.
                persistent = true;
                Close();
                try
                {
                    Connect();
                    return OperateResult.Ok();
                }
                catch (Exception ex)
                {
                    // A failed attempt leaves socket null, so the next Exchange tries to dial
                    // again.
                    Close();
                    return new OperateResult(ex.Message);
                }
            }
        }

        public OperateResult ConnectClose()
        {
            lock (sync)
            {
                // With persistence off, a later request reconnects and then closes the socket
                // after its reply.
                persistent = false;
                Close();
                return OperateResult.Ok();
            }
        }

        protected void Adopt(Socket accepted)
        {
            lock (sync)
            {
                // Any previous socket is disposed first, so a new dial-in session replaces the old
                // one.
                Close();
                accepted.ReceiveTimeout = ReceiveTimeOut;
                socket = accepted;
            }
        }

        private void Connect()
        {
            var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = ReceiveTimeOut, NoDelay = true };
            // A timeout of zero or less falls back to 10 seconds. If Wait returns false, the
            // attempt is still pending and the unconnected socket is disposed. A refused or failed
            // connect instead surfaces as the exception that Wait throws.
            if (!client.ConnectAsync(ip, port).Wait(ConnectTimeOut > 0 ? ConnectTimeOut : 10000))
            {
                client.Dispose();
                throw new TimeoutException("连接 " + ip + ":" + port + " 超时");
            }
            socket = client;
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
                    // A bound DTU cannot be dialled from this side, so a request with no adopted
                    // socket fails at once.
                    if (socket == null)
                    {
                        if (alien)
                        {
                            throw new InvalidOperationException("DTU 未连接");
                        }
                        Connect();
                    }
                    var id = ++transaction;
                    // ownsSocket is false, so this wrapper does not take over the socket; its
                    // lifetime stays with Close.
                    var stream = new NetworkStream(socket, false);
                    stream.Write(ModbusFrame.Pack(framing, id, Station, pdu));
                    while (true)
                    {
                        var adu = ModbusFrame.Receive(framing, stream, false, out var rid);
                        // With MBAP framing, a reply carrying another transaction id is discarded
                        // and the read continues, for example a late answer to an earlier
                        // timed-out request. RTU and ASCII carry no id, so the first frame is
                        // taken.
                        if (framing == ModbusFraming.Tcp && rid != id)
                        {
                            continue;
                        }
                        // Byte 0 of the received ADU is the station address. A mismatch is an
                        // error and also drops the connection through the catch below.
                        if (adu[0] != Station)
                        {
                            throw new InvalidOperationException("站号不符");
                        }
                        if (!persistent && !alien)
                        {
                            Close();
                        }
                        // Strips the station byte: for station 1, a received ADU [1, 3, 2, 0, 10]
                        // is returned as [3, 2, 0, 10].
                        return adu.AsSpan(1).ToArray();
                    }
                }
                catch
                {
                    // Any failure, including a timeout or a wrong station, disposes the socket
                    // before rethrowing, so a partly read stream is never reused.
                    Close();
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// Modbus TCP（MBAP 报文）；也是绑定到拨入 DTU 会话的客户端
    /// </summary>
    public class ModbusTcpNet : ModbusNetBase
    {
        public ModbusTcpNet(string ip, int port) : base(ip, port, ModbusFraming.Tcp)
        {
        }

        /// <summary>
        /// 此客户端服务的 DTU 编号（DTU 拨入模式）
        /// </summary>
        public string ConnectionId { get; set; }

        /// <summary>
        /// null：等 DTU 拨入；给出会话：此后使用它的连接
        /// </summary>
        public OperateResult ConnectServer(AlienSession session)
        {
            // Set even for a null session. From now on Exchange never dials ip:port and relies on
            // Adopt to supply a socket.
            alien = true;
            if (session != null)
            {
                Adopt(session.Socket);
            }
            return OperateResult.Ok();
        }

        /// <summary>
        /// 读输入寄存器（04）
        /// </summary>
        public OperateResult<byte[]> ReadReadInputRegister(string address, ushort length)
        {
            // Function code 4 selects input registers in the shared register-read path.
            return ReadRegisters(address, length, 4);
        }
    }

    /// <summary>
    /// 经 TCP 传 RTU 报文（CRC-16），如串口转以太网网关所转发
    /// </summary>
    public class ModbusRtuTcp : ModbusNetBase
    {
        public ModbusRtuTcp(string ip, int port) : base(ip, port, ModbusFraming.Rtu)
        {
        }
    }

    /// <summary>
    /// 经 TCP 传 ASCII 报文（LRC）
    /// </summary>
    public class ModbusAsciiTcp : ModbusNetBase
    {
        public ModbusAsciiTcp(string ip, int port) : base(ip, port, ModbusFraming.Ascii)
        {
        }
    }
}
