using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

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
            throw new NotImplementedException();
        }

        public void AsyncWriteValue(string[] stagnames, object[] ovalues, object serveroperationcontext)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// 资源释放方法
        /// </summary>
        public void Dispose()
        {
        }

        public PData[] GetValue()
        {
            throw new NotImplementedException();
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
                SelfEthernetChannel channel_self = channel as SelfEthernetChannel;
                foreach (var item in channel.Devices)
                {
                    if (item is SelfDevice)
                    {
                        SelfDevice selfdevice = item as SelfDevice;
                        //创建远程节点
                        IPEndPoint point = new IPEndPoint(IPAddress.Parse(selfdevice.DestIP), selfdevice.DestPort);
                    }
                }
            }
            //注册中断事件
            canceltoken.Token.Register(() =>
            {
                resetevent.Set();
            });
            resetevent.WaitOne();

            for (int i = 0; i < udpclients.Count; i++)
            {
            }

        }
    }
}
