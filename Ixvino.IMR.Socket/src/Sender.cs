/*
 * Sends objects as UDP datagrams to one fixed endpoint. Each message is serialized, split by
 * UdpPacketSplitter into numbered packets that fit a UDP payload, and sent one packet at a time
 * with a 100 ms pause. SendOnce does this once, while SendForever hands the bytes to a
 * BackgroundWorker that repeats the send every 5 seconds until Dispose cancels it. Sequence
 * numbers come from a static counter shared by all Sender instances, and CreateReceiver wraps the
 * same UdpClient so a Receiver reads replies arriving at the sending port.
 */
using Ixvino.IMR.Helper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Ixvino.IMR.Socket
{
    /// <summary>
    /// UDP消息发送类
    /// </summary>
    public class Sender : IDisposable
    {

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="serverip"></param>
        public Sender(IPEndPoint serverip)
        {
            _serializeprovider = new JsonSerializeProvider();
            _serverip = serverip;
            _foreverworkers = new List<BackgroundWorker>();
            // Creates an unbound client and sends the one-byte probe that Receiver ignores.
            CreateUdpClient();
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="serverip"></param>
        /// <param name="senderPort"></param>
        public Sender(IPEndPoint serverip, int senderPort)
        {
            _serializeprovider = new JsonSerializeProvider();
            _serverip = serverip;
            _foreverworkers = new List<BackgroundWorker>();
            // Set before CreateUdpClient so the new client binds to this local port.
            _senderPort = senderPort;
            CreateUdpClient();
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="serverip"></param>
        /// <param name="udpclient"></param>
        /// <param name="serializeprovider"></param>
        public Sender(IPEndPoint serverip, UdpClient udpclient, ISerializeProvider serializeprovider = null)
        {
            _serializeprovider = new JsonSerializeProvider();
            _serverip = serverip;
            _foreverworkers = new List<BackgroundWorker>();
            if (serializeprovider != null)
                _serializeprovider = serializeprovider;
            else
                _serializeprovider = new JsonSerializeProvider();
            // The supplied client is used as given, so no probe is sent for it.
            _udpclient = udpclient;
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="serverip"></param>
        /// <param name="serializeprovider"></param>
        public Sender(IPEndPoint serverip, ISerializeProvider serializeprovider)
        {
            _serverip = serverip;
            if (serializeprovider != null)
                _serializeprovider = serializeprovider;
            else
                _serializeprovider = new JsonSerializeProvider();
            _foreverworkers = new List<BackgroundWorker>();
            CreateUdpClient();
        }



        /// <summary>
        /// 发送端ip
        /// </summary>
        private IPEndPoint _serverip;
        /// <summary>
        /// 发送端口
        /// </summary>
        private UdpClient _udpclient;
        /// <summary>
        ///发送端指定绑定的端口号
        /// </summary>
        private int? _senderPort = null;

        /// <summary>
        /// 持续发送线程组
        /// </summary>
        private List<BackgroundWorker> _foreverworkers;

        /// <summary>
        /// 序列号
        /// </summary>
        static int _sequenceNumber = 0;

        private ISerializeProvider _serializeprovider;

        /// <summary>
        /// 发送端口
        /// </summary>
        public UdpClient UdpClient
        {
            get { return _udpclient; }
        }

        /// <summary>
        /// Creates a client only when none exists. It is async void and called from constructors,
        /// so a constructor returns before the probe send finishes, and a send failure is only
        /// logged.
        /// </summary>
        private async void CreateUdpClient()
        {
            if (_udpclient == null)
            {
                if (_senderPort.HasValue)
                {
                    _udpclient = new UdpClient(_senderPort.Value);
                }
                else
                {
                    _udpclient = new UdpClient();
                }
                // The single byte 1 is the probe value that Receiver.Start skips.
                var buffer = new byte[] { 1 };

                try
                {
                    //OpcUa没改时 上位机给DuangImr发送数据，审计那边不报错。
                    await _udpclient.SendAsync(buffer, buffer.Length, _serverip);
                }
#pragma warning disable CA1031 // 不捕获常规异常类型
                catch (Exception ex)
#pragma warning restore CA1031 // 不捕获常规异常类型
                {
                    LogHelper.Error(ex);
                }
            }
        }

        /// <summary>
        /// 单次发送udp数据，不保证可靠到达。发送后立刻返回。
        /// </summary>
        public async void SendOnce<T>(T message)
        {
            byte[] buffer;
            // A byte array is sent as is, bypassing the serializer, so callers can send
            // pre-encoded data.
            if (typeof(T) == typeof(byte[]))
            {
                buffer = (byte[])(object)message;
            }
            else
            {
                buffer = _serializeprovider.Serialize(message);
            }
            try
            {
                if (_sequenceNumber >= int.MaxValue)
                    _sequenceNumber = 0;
                // Each message takes the counter after adding 10, so the first message uses 10 and
                // the next uses 20. The chunk size is 65507, the largest IPv4 UDP payload, minus
                // the packet header, so each datagram with its header fits one UDP packet. An
                // empty buffer yields no packets, so nothing is sent.
                var segments = UdpPacketSplitter.Split(Interlocked.Add(ref _sequenceNumber, 10), buffer, 65507 - UdpPacket.HEADERSIZE);
                foreach (var packet in segments)
                {
                    var datagram = packet.ToArray();
                    await _udpclient.SendAsync(datagram, datagram.Length, _serverip);
                    // Blocks the calling thread for 100 ms between datagrams, spacing out the
                    // fragments of a large message.
                    Thread.Sleep(100);
                }
            }
            catch (ObjectDisposedException oex)
            {
                LogHelper.Error(oex);
            }
#pragma warning disable CA1031 // 不捕获常规异常类型
            catch (Exception ex)
#pragma warning restore CA1031 // 不捕获常规异常类型
            {
                LogHelper.Error(ex);
            }
        }

        /// <summary>
        /// 持续发送消息
        /// </summary>
        public void SendForever<T>(T message)
        {
            // Serialized once, so every repetition resends the same bytes under a new sequence
            // number.
            var buffer = _serializeprovider.Serialize(message);
            BackgroundWorker bwsend = new BackgroundWorker();
            bwsend.WorkerSupportsCancellation = true;
            // Kept in the list so Dispose can cancel it.
            _foreverworkers.Add(bwsend);
            bwsend.DoWork += SendForeverWorker;
            bwsend.RunWorkerAsync(buffer);
        }

        /// <summary>
        /// 创建相同通信端口的接收端
        /// </summary>
        public Receiver<T> CreateReceiver<T>()
        {
            // Shares this sender's client, so the receiver listens on the port the sender sends
            // from.
            return new Receiver<T>(_udpclient, _serializeprovider);
        }

        /// <summary>
        /// 创建相同通信端口的接收端
        /// </summary>
        public Receiver<T> CreateReceiver<T>(ISerializeProvider serializeprovider)
        {
            return new Receiver<T>(_udpclient, serializeprovider);
        }

        /// <summary>
        /// 持续发送消息线程方法
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void SendForeverWorker(object sender, DoWorkEventArgs e)
        {
            var buffer = (byte[])e.Argument;
            var bwsend = (BackgroundWorker)sender;
            while (!bwsend.CancellationPending)
            {
                // Waits 5 seconds before each send, including the first, and checks for
                // cancellation only after the wait and the send complete.
                Thread.Sleep(5000);
                try
                {
                    if (_sequenceNumber >= int.MaxValue)
                        _sequenceNumber = 0;
                    var segments = UdpPacketSplitter.Split(Interlocked.Add(ref _sequenceNumber, 10), buffer, 65507 - UdpPacket.HEADERSIZE);
                    foreach (var packet in segments)
                    {
                        var datagram = packet.ToArray();
                        await _udpclient.SendAsync(datagram, datagram.Length, _serverip);
                        Thread.Sleep(100);
                    }
                }
#pragma warning disable CA1031 // 不捕获常规异常类型
                catch (Exception ex)
#pragma warning restore CA1031 // 不捕获常规异常类型
                {
                    LogHelper.Error(ex);
                }
            }
            // Removes the worker from the list once cancellation ends the loop.
            _foreverworkers.Remove(bwsend);
        }

        /// <summary>
        /// Dispose方法
        /// </summary>
        public void Dispose()
        {
            //终止所有持续发送线程
            foreach (var worker in _foreverworkers.ToArray())
            {
                // Cancels and disposes each worker over a copy of the list, because a worker's
                // loop removes itself from _foreverworkers when it stops.
                worker.CancelAsync();
                worker.Dispose();
            }
            // Disposing the client also ends the loop of any Receiver created through
            // CreateReceiver, since they share it.
            _udpclient.Dispose();
        }
    }
}
