using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DotNetty.Buffers;
using DotNetty.Codecs;
using DotNetty.Transport.Channels;
using DotNetty.Transport.Channels.Sockets;
using Encoding = System.Text.Encoding;

namespace Ixvino.IMR.Socket.DotNettyNew
{
    public class DotNettySendHandler : MessageToMessageEncoder<DatagramPacket>
    {
        private JsonSerializeProvider serializeProvider=new JsonSerializeProvider();
        private const int UDPPACKETLENGTH = 1024;
        protected override void Encode(IChannelHandlerContext context, DatagramPacket message, List<object> output)
        {
            if (message == null) return;
            var vs = new byte[message.Content.ReadableBytes];
            message.Content.ReadBytes(vs);
            var size = vs.Length;
            var key = new byte[1];
            if (size <= UDPPACKETLENGTH)
            {
                key[0] = 0;
                vs = key.Concat(vs).ToArray();
                output.Add(new DatagramPacket(Unpooled.WrappedBuffer(vs), message.Recipient));
            }
            else
            {
                key[0] = 1;
                var messageID = Guid.NewGuid();
                var messAmount = size / UDPPACKETLENGTH + 1;
                for (var i = 0; i < messAmount; i++)
                {
                    var udpMsg = new UDPMessage();
                    udpMsg.MessageID = messageID;
                    udpMsg.MessageAmount = messAmount;
                    udpMsg.MessageSeqNum = i;
                    if ((i + 1) * UDPPACKETLENGTH < vs.Length)
                    {
                        udpMsg.MessageBody = vs.Skip(i * UDPPACKETLENGTH).Take(UDPPACKETLENGTH).ToArray();
                    }
                    else
                    {
                        udpMsg.MessageBody = vs.Skip(i * UDPPACKETLENGTH).Take(vs.Length - i * UDPPACKETLENGTH).ToArray();
                    }

                    var vs2 = key.Concat(serializeProvider.Serialize(udpMsg)).ToArray();
                    var by = Unpooled.WrappedBuffer(vs2);
                    output.Add(new DatagramPacket(by, message.Recipient));
                    Task.Delay(30);
                }
            }
        }

        public override void ExceptionCaught(IChannelHandlerContext context, Exception exception)
        {
            LogHelper.Error("Exception: " + exception);
        }
    }

    internal class UDPMessage
    {
        public Guid MessageID { get; set; }
        public int MessageAmount { get; set; }
        public int MessageSeqNum { get; set; }
        public byte[] MessageBody { get; set; }
    }
}
