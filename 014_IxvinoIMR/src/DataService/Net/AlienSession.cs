using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Ixvino.IMR.DataService.Net
{
    /// <summary>A DTU that dialled in: its id and its socket.</summary>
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
    /// Listens for DTUs that dial in. A DTU first sends its registration line (RegistrationLine), then
    /// answers Modbus TCP requests on the same socket; OnClientConnected is raised after the line is read.
    /// </summary>
    public class NetworkAlienClient
    {
        private const string RegistrationPrefix = "DTU:";
        private TcpListener listener;

        public event AlienClientConnected OnClientConnected;

        /// <summary>The registration a DTU with this id sends first: "DTU:" + id + CRLF, ASCII.</summary>
        public static byte[] RegistrationLine(string dtu) => Encoding.ASCII.GetBytes(RegistrationPrefix + dtu + "\r\n");

        public void ServerStart(int port, string ip)
        {
            listener = new TcpListener(string.IsNullOrEmpty(ip) ? IPAddress.Any : IPAddress.Parse(ip), port);
            listener.Start();
            new Thread(Accept) { IsBackground = true, Name = "DTU " + ip + ":" + port }.Start();
        }

        private void Accept()
        {
            while (true)
            {
                Socket s;
                try { s = listener.AcceptSocket(); }
                catch { return; }
                try
                {
                    s.ReceiveTimeout = 5000;
                    var line = new StringBuilder();
                    var one = new byte[1];
                    while (s.Receive(one) == 1 && one[0] != '\n') line.Append((char)one[0]);
                    var text = line.ToString().Trim();
                    if (!text.StartsWith(RegistrationPrefix)) throw new InvalidOperationException("DTU 注册信息错误: " + text);
                    OnClientConnected?.Invoke(this, new Net.AlienSession { DTU = text.Substring(RegistrationPrefix.Length), Socket = s });
                }
                catch (Exception ex)
                {
                    LogHelper.Error(ex, ex.Message);
                    s.Dispose();
                }
            }
        }
    }
}
