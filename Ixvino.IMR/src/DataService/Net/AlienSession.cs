/*
 * Accepts incoming DTU connections on a background thread. For each one it reads a single
 * registration line and hands the DTU id and the still-open socket to OnClientConnected
 * subscribers. The Modbus traffic that follows on that socket is left to those subscribers.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Ixvino.IMR.DataService.Net
{
    /// <summary>
    /// 拨入的 DTU：编号和它的连接
    /// </summary>
    public class AlienSession
    {
        public string DTU { get; set; }
        public Socket Socket { get; set; }
    }
}

namespace Ixvino.IMR.DataService
{
    public delegate void AlienClientConnected(NetworkAlienClient network, Net.AlienSession session);

    /// <summary>
    /// 侦听拨入的 DTU。DTU 先发注册行（RegistrationLine），再在同一连接上应答 Modbus TCP 请求；
    /// 读到注册行后触发 OnClientConnected
    /// </summary>
    public class NetworkAlienClient
    {
        private const string RegistrationPrefix = "DTU:";
        private TcpListener listener;

        public event AlienClientConnected OnClientConnected;

        /// <summary>
        /// 该编号的 DTU 先发的注册行："DTU:" + 编号 + CRLF，ASCII
        /// </summary>
        public static byte[] RegistrationLine(string dtu)
        {
            return Encoding.ASCII.GetBytes(RegistrationPrefix + dtu + "\r\n");
        }

        public void ServerStart(int port, string ip)
        {
            // An empty or null ip listens on every interface.
            listener = new TcpListener(string.IsNullOrEmpty(ip) ? IPAddress.Any : IPAddress.Parse(ip), port);
            listener.Start();
            // A background thread does not keep the process alive on exit.
            new Thread(Accept) { IsBackground = true, Name = "DTU " + ip + ":" + port }.Start();
        }

        /// <summary>
        /// 停止侦听；已拨入的连接由绑定它的客户端关闭
        /// </summary>
        public void ServerClose()
        {
            listener?.Stop();
        }

        private void Accept()
        {
            while (true)
            {
                Socket socket;
                try
                {
                    // After ServerClose stops the listener this call throws, which ends the
                    // thread.
                    socket = listener.AcceptSocket();
                }
                catch
                {
                    return;
                }
                try
                {
                    // A DTU that sends no byte for 5 seconds makes Receive throw and is dropped
                    // below; the timeout stays set on the socket passed to handlers.
                    socket.ReceiveTimeout = 5000;
                    var line = new StringBuilder();
                    var one = new byte[1];
                    // Reading one byte at a time stops right after '\n', so no Modbus byte that
                    // follows is consumed.
                    while (socket.Receive(one) == 1 && one[0] != '\n')
                    {
                        line.Append((char)one[0]);
                    }
                    // Trim removes the '\r'; "DTU:0001\r\n" yields the id "0001".
                    var text = line.ToString().Trim();
                    if (!text.StartsWith(RegistrationPrefix))
                    {
                        throw new InvalidOperationException("DTU 注册信息错误: " + text);
                    }
                    // Handlers run on this thread, so the next DTU is not accepted until they
                    // return.
                    OnClientConnected?.Invoke(this, new Net.AlienSession { DTU = text.Substring(RegistrationPrefix.Length), Socket = socket });
                }
                catch (Exception ex)
                {
                    // A bad registration, a timeout or a handler exception is logged, and the
                    // socket is disposed.
                    LogHelper.Error(ex, ex.Message);
                    socket.Dispose();
                }
            }
        }
    }
}
