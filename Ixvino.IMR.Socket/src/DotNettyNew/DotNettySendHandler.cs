/*
 * Outbound encoder that frames each datagram before it leaves the channel. Payloads of up to 1024
 * bytes get a leading 0 byte and go out as one datagram. Larger payloads are cut into 1024-byte
 * slices. Each slice is wrapped in a UDPMessage carrying a shared MessageID, the total count and
 * its sequence number, then serialized and prefixed with a 1 byte. Both receive handlers undo this
 * framing.
 */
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
        /// <summary>
        /// Slice size in bytes, and also the largest payload sent as a single datagram.
        /// </summary>
        private const int UDPPACKETLENGTH = 1024;
        protected override void Encode(IChannelHandlerContext context, DatagramPacket message, List<object> output)
        {
            if (message == null) return;
            var data = new byte[message.Content.ReadableBytes];
            message.Content.ReadBytes(data);
            var size = data.Length;
            var flag = new byte[1];
            if (size <= UDPPACKETLENGTH)
            {
                flag[0] = 0;
                data = flag.Concat(data).ToArray();
                output.Add(new DatagramPacket(Unpooled.WrappedBuffer(data), message.Recipient));
            }
            else
            {
                flag[0] = 1;
                var messageID = Guid.NewGuid();
                // For 2500 bytes: 2500 / 1024 + 1 = 3 fragments of 1024, 1024 and 452 bytes. An
                // exact multiple such as 2048 also gives 3, and its last fragment carries an empty
                // body.
                var messageAmount = size / UDPPACKETLENGTH + 1;
                for (var i = 0; i < messageAmount; i++)
                {
                    var udpMsg = new UDPMessage();
                    udpMsg.MessageID = messageID;
                    udpMsg.MessageAmount = messageAmount;
                    udpMsg.MessageSeqNum = i;
                    // Takes a full slice while another slice starts after this one; otherwise
                    // takes the remainder, from i * 1024 to the end.
                    if ((i + 1) * UDPPACKETLENGTH < data.Length)
                    {
                        udpMsg.MessageBody = data.Skip(i * UDPPACKETLENGTH).Take(UDPPACKETLENGTH).ToArray();
                    }
                    else
                    {
                        udpMsg.MessageBody = data.Skip(i * UDPPACKETLENGTH).Take(data.Length - i * UDPPACKETLENGTH).ToArray();
                    }

                    var datagram = flag.Concat(serializeProvider.Serialize(udpMsg)).ToArray();
                    output.Add(new DatagramPacket(Unpooled.WrappedBuffer(datagram), message.Recipient));
                    Task.Delay(30);
                }
            }
        }

        public override void ExceptionCaught(IChannelHandlerContext context, Exception exception)
        {
            LogHelper.Error("Exception: " + exception);
        }
    }

    /// <summary>
    /// Fragment envelope used by the encoder and both receive handlers; MessageSeqNum runs from 0
    /// to MessageAmount - 1.
    /// </summary>
    internal class UDPMessage
    {
        public Guid MessageID { get; set; }
        public int MessageAmount { get; set; }
        public int MessageSeqNum { get; set; }
        public byte[] MessageBody { get; set; }
    }
}
