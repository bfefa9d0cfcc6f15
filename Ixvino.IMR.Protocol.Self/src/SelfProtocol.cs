/*
 * Sends device data points over UDP and lets callers write or read them. Run gathers each
 * SelfDevice's points on a SelfEthernetChannel into a shared list, starts one background loop per
 * device that serializes its points with protobuf, wraps them with BufferHelper and sends them to
 * the device's endpoint every DelayMS, then blocks until cancellation and closes the clients.
 * AsyncWriteValue and GetValue work on that shared list, which stays null until Run starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Ixvino.IMR.Protocol
{
    public class SelfProtocol : IProtocol
    {
        public event PDataReadComplete ReadComplete;
        public event PDataValueChanged ValueChanged;
        public event PDataWriteComplete WriteComplete;
        public event PDataAlived Alived;


        public Guid ChannelPK { get; set; }

        private List<PData> datas;

        private AutoResetEvent resetevent;
        private CancellationTokenSource canceltoken;

        public void AsyncReadValue()
        {
        }

        public void AsyncWriteValue(string[] stagnames, object[] ovalues, object serveroperationcontext)
        {
            for (var i = 0; i < stagnames.Length; i++)
            {
                // Names and values are paired by index; a name with no matching point, or any name
                // before Run has created the list, is skipped.
                var data = datas?.Find(row => row.FullName == stagnames[i]);
                if (data == null) continue;
                // Compared before overwriting, so writing 5 over 5 raises no ValueChanged, while
                // Alived and WriteComplete still fire for every matched name.
                var changed = !Equals(data.Value, ovalues[i]);
                data.Value = data.RawValue = ovalues[i];
                data.Quality = ReturnQualityEnum.GOOD;
                data.Timestamp = DateTime.Now;
                if (changed) ValueChanged?.Invoke(data);
                Alived?.Invoke(data);
                WriteComplete?.Invoke(data);
            }
        }

        /// <summary>
        /// 资源释放方法
        /// </summary>
        public void Dispose()
        {
        }

        public PData[] GetValue()
        {
            return datas?.ToArray();
        }

        /// <summary>
        /// 外部方法，启用线程入口
        /// </summary>
        /// <param name="channel"></param>
        public void Run(Channel channel, CancellationTokenSource canceltoken)
        {
            this.canceltoken = canceltoken;
            datas = new List<PData>();
            resetevent = new AutoResetEvent(false);

            List<UdpClient> udpclients = new List<UdpClient>();
            if (channel is SelfEthernetChannel)//如果当前通道是自定义网口的类型
            {
                foreach (var item in channel.Devices)
                {
                    if (item is SelfDevice)
                    {
                        SelfDevice selfdevice = item as SelfDevice;
                        //创建远程节点
                        IPEndPoint point = new IPEndPoint(IPAddress.Parse(selfdevice.DestIP), selfdevice.DestPort);
                        UdpClient udpclient = new UdpClient();
                        udpclients.Add(udpclient);
                        // The list holds the device's own point objects, so writes made through
                        // AsyncWriteValue appear in that device's next sent frame.
                        datas.AddRange(selfdevice.Datas);
                        //每隔DelayMS把设备的数据帧发给目的机
                        Task.Run(() =>
                        {
                            while (!canceltoken.IsCancellationRequested)
                            {
                                try
                                {
                                    using (var ms = new MemoryStream())
                                    {
                                        // Serialized anew on each pass so every frame carries the
                                        // current values.
                                        ProtoBuf.Serializer.Serialize(ms, selfdevice.Datas.Select(row => new PDataMessage(row)).ToList());
                                        var buffer = BufferHelper.GetSendBuffer(ms.ToArray());
                                        udpclient.Send(buffer, buffer.Length, point);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failed send is only logged; the loop carries on with the
                                    // next interval.
                                    LogHelper.Error(ex, "SelfProtocol发送失败");
                                }
                                // Sleeps DelayMS but wakes at once when cancellation is requested,
                                // ending the loop.
                                canceltoken.Token.WaitHandle.WaitOne(selfdevice.DelayMS);
                            }
                        });
                    }
                }
            }
            //注册中断事件
            canceltoken.Token.Register(() =>
            {
                // Releases the wait below; if the token is already cancelled, Register runs this
                // at once, so Run does not hang.
                resetevent.Set();
            });
            resetevent.WaitOne();

            // Runs only after cancellation.
            for (int i = 0; i < udpclients.Count; i++)
            {
                udpclients[i].Close();
            }

        }
    }
}
