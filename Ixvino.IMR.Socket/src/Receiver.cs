/*
 * Listens on a UDP socket and raises Received with each decoded message and its sender. Start
 * loops over incoming datagrams: a single byte 1 is a probe and is skipped, and datagrams that
 * UdpPacket.FromArray cannot parse are decoded whole as the old format. Single-packet messages are
 * decoded at once, while multi-packet messages are gathered in IMRCache under the sender endpoint
 * and sequence, then joined in order and decoded once every order number has arrived. The socket
 * can be shared with a Sender through Sender.CreateReceiver, and the loop ends when the socket is
 * disposed.
 */
using Ixvino.IMR.Helper;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Ixvino.IMR.Socket
{
    /// <summary>
    /// Udp消息接收处理类
    /// </summary>
    public class Receiver<T> : IDisposable
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public Receiver(int port)
        {
            // Binds to the given local port and uses the JSON provider as the default decoder.
            _udpclient = new UdpClient(port);

            _udpclient.Client.ReceiveBufferSize = 1024 * 1024;
            _remoteip = new IPEndPoint(IPAddress.Any, 0);
            _serializeprovider = new JsonSerializeProvider();
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        public Receiver(int port, ISerializeProvider serializeprovider)
        {
            _udpclient = new UdpClient(port);
            _udpclient.Client.ReceiveBufferSize = 1024 * 1024;
            _remoteip = new IPEndPoint(IPAddress.Any, 0);
            _serializeprovider = serializeprovider;
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        public Receiver(UdpClient udpclient)
        {
            // Uses an existing client as is, so packets arrive at whatever port it is bound to,
            // such as the one a Sender sends from.
            _udpclient = udpclient;
            _udpclient.Client.ReceiveBufferSize = 1024 * 1024;
            _remoteip = new IPEndPoint(IPAddress.Any, 0);
            _serializeprovider = new JsonSerializeProvider();
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        public Receiver(UdpClient udpclient, ISerializeProvider serializeprovider)
        {
            _udpclient = udpclient;
            _udpclient.Client.ReceiveBufferSize = 1024 * 1024;
            _remoteip = new IPEndPoint(IPAddress.Any, 0);
            _serializeprovider = serializeprovider;
        }
        /// <summary>
        /// 发送端ip
        /// </summary>
        private IPEndPoint _remoteip;
        /// <summary>
        /// 接收端口
        /// </summary>
        private UdpClient _udpclient;

        /// <summary>
        /// 序列化提供类
        /// </summary>
        private ISerializeProvider _serializeprovider;

        /// <summary>
        /// 接收端口
        /// </summary>
        public UdpClient UdpClient
        {
            get { return _udpclient; }
        }

        /// <summary>
        /// 接收完成委托
        /// </summary>
        public event ReceivedEventHandler<T> Received;

        /// <summary>
        /// 开始不间断接收
        /// </summary>
        public async void Start()
        {
            // Start is async void, so callers cannot await it; control returns to them at the
            // first await. Every exception except ObjectDisposedException is logged, and the loop
            // waits for the next datagram.
            while (true)
            {
                try
                {
                    LogHelper.Info("上位机 开始接收数据");
                    var receiveresult = await _udpclient.ReceiveAsync();

                    // The stored endpoint forms the reassembly cache key below, so packets of one
                    // sequence from different senders are kept apart.
                    _remoteip = receiveresult.RemoteEndPoint;

                    /* 单字节1为探测包，直接忽略 */
                    if (receiveresult.Buffer.Length == 1 && receiveresult.Buffer[0] == 1)
                    {
                        // Matches the one-byte probe that Sender.CreateUdpClient sends after
                        // creating its client.
                        continue;
                    }

                    var message = UdpPacket.FromArray(receiveresult.Buffer);
                    if (!message.Success)
                    {
                        LogHelper.Error("接收上位机消息，消息为旧格式发送！");
                        // Falls back to decoding the raw datagram without a packet header. With
                        // the JSON provider a parse failure returns null and the datagram is
                        // dropped without raising Received.
                        T oldformatmessage = _serializeprovider.Deserialize<T>(receiveresult.Buffer);
                        if (oldformatmessage != null)
                            Received?.Invoke(this, oldformatmessage, receiveresult.RemoteEndPoint);
                        continue;
                    }

                    //如果是一包数据则直接处理
                    if (message.Total == 1)
                    {
                        // A Total of 1 means the payload holds the whole message, so it is decoded
                        // without touching the cache.
                        var resultData = _serializeprovider.Deserialize<T>(message.Payload);
                        if (resultData != null)
                            Received?.Invoke(this, resultData, receiveresult.RemoteEndPoint);
                        else
                        {
                            LogHelper.Error("接收上位机消息，消息解析错误");
                        }
                        continue;
                    }

                    // Rejects fragments whose order lies outside 1..Total or whose declared size
                    // exceeds the payload array, since these values drive the copy below; for
                    // example, Order 4 of Total 3 is dropped.
                    if (message.Order < 1 || message.Order > message.Total
                        || message.Payload == null || message.PayloadSize < 0 || message.PayloadSize > message.Payload.Length)
                    {
                        LogHelper.Error("接收上位机消息，分包信息无效");
                        continue;
                    }

                    // The key joins the sender endpoint and the sequence with '#', giving
                    // "<endpoint>#20" for sequence 20.
                    var key = _remoteip.ToString() + "#" + message.Sequence.ToString();
                    LogHelper.Debug("接收上位机消息，缓存键为==>{0}", key);
                    if (IMRCache.Exists(key))
                    {
                        var existMessages = (List<UdpPacket>)IMRCache.GetValue(key);
                        // Drops a fragment whose order is already stored, or one arriving when
                        // stored fragments report a different total, so duplicates cannot inflate
                        // the count that triggers reassembly.
                        if (existMessages.Any(u => u.Order == message.Order || u.Total != message.Total))
                        {
                            LogHelper.Error("接收上位机消息，分包重复或总数不一致");
                            continue;
                        }
                        existMessages.Add(message);
                        // Orders are distinct and within 1..Total, so a count equal to Total means
                        // every order is present. Trace: Total 3 arriving as orders 2, 3, 1 sorts
                        // to 1, 2, 3, and each PayloadSize is copied at a running offset.
                        if (existMessages.Count == message.Total)
                        {
                            IMRCache.Remove(key);
                            existMessages = existMessages.OrderBy(u => u.Order).ToList();
                            int totalLength = existMessages.Sum(u => u.PayloadSize);
                            var rawdata = new byte[totalLength];
                            int offset = 0;
                            foreach (var udpPacket in existMessages)
                            {
                                Buffer.BlockCopy(udpPacket.Payload, 0, rawdata, offset, udpPacket.PayloadSize);
                                offset += udpPacket.PayloadSize;
                            }
                            var originaldata = _serializeprovider.Deserialize<T>(rawdata);
                            if (originaldata != null)
                                Received?.Invoke(this, originaldata, receiveresult.RemoteEndPoint);
                        }
                    }
                    else
                    {
                        // The first fragment of a sequence starts a new list; 3600 is passed as
                        // the cache lifetime argument, so incomplete sets are left for the cache
                        // to expire.
                        var newPacket = new List<UdpPacket>
                        {
                            message
                        };
                        IMRCache.SetValue(key, newPacket, 3600);
                    }
                }
                catch (SocketException socketex)
                {
                    // 10060： 由于连接方在一段时间后没有正确答复或连接的主机没有反应，连接尝试失败。
                    // 10054： 现有的连接被远程主机强制关闭。
                    // 这两个异常仅仅记录老日志,不输出入DG日志
                    // 防止使用Host传入参数时可能引发Socket异常
                    LogHelper.Debug(socketex.Message);
                }
#pragma warning disable CA1031 // 不捕获常规异常类型
                catch (System.IO.IOException ioex)
#pragma warning restore CA1031 // 不捕获常规异常类型
                {
                    //udp错误不应该算入duangimr错误，因此这里将相应消息作记录，并不发送给duangimr
                    LogHelper.Error(ioex);
                }
                catch (ObjectDisposedException)
                {
                    // Disposing the client is the only way out of the loop.
                    return;
                }
                catch (TimeoutException timex)
                {

                    LogHelper.Debug(timex.Message);
                }
#pragma warning disable CA1031 // 不捕获常规异常类型
                catch (JsonReaderException jsonex)
#pragma warning restore CA1031 // 不捕获常规异常类型
                {
                    LogHelper.Error(jsonex, $"类型转换错误，错位类型为：{typeof(T).FullName} ");
                }
#pragma warning disable CA1031 // 不捕获常规异常类型
                catch (Exception ex)
#pragma warning restore CA1031 // 不捕获常规异常类型
                {
                    LogHelper.Error(ex, $"类型转换错误，错位类型为：{typeof(T).FullName} ");
                }
            }
        }
        /// <summary>
        /// Dispose方法
        /// </summary>
        public void Dispose()
        {
            // Disposes the client even when it was supplied by the caller or shared with a Sender.
            _udpclient.Dispose();
        }
    }
}
