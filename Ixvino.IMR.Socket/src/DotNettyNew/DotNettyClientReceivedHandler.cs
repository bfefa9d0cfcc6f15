/*
 * Decodes datagrams produced by DotNettySendHandler and raises ClientCommandReceived with each
 * complete UpperMessage and its sender. The first byte of each datagram chooses the path: 0 means
 * the rest is one compressed message, and any other value means it is a serialized UDPMessage
 * fragment. Fragments are collected per MessageID in a static dictionary until the expected count
 * arrives. They are then ordered, joined, decompressed and deserialized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using DotNetty.Buffers;
using DotNetty.Transport.Channels;
using DotNetty.Transport.Channels.Sockets;
using Ixvino.IMR.Model;
using Newtonsoft.Json;
using Encoding = System.Text.Encoding;

namespace Ixvino.IMR.Socket.DotNettyNew
{
    public class DotNettyClientReceivedHandler : SimpleChannelInboundHandler<DatagramPacket>
    {
        public event ClientCommandReceived ClientCommandReceived;
        /// <summary>
        /// Static, so pending fragments are shared by every handler instance; keyed by the
        /// MessageID generated by the sender's encoder.
        /// </summary>
        private static Dictionary<Guid,List<UDPMessage>> PacketDic= new Dictionary<Guid,List<UDPMessage>>();
        protected override void ChannelRead0(IChannelHandlerContext ctx, DatagramPacket packet)
        {
            LogHelper.Info($"Upper Received => {packet}");
            // An empty datagram is dropped here, which also keeps readMessage[0] below in range.
            if (!packet.Content.IsReadable()) return;
            var serializeProvider = new JsonSerializeProvider();
            var readMessage = new byte[packet.Content.ReadableBytes];
            packet.Content.ReadBytes(readMessage);
            // The flag byte written by DotNettySendHandler; it is stripped before either form is
            // decoded.
            var isLargeData = readMessage[0];
            readMessage = readMessage.Skip(1).ToArray();
            if (isLargeData == 0)
            {
                readMessage = ZipHelper.Decompress(readMessage);
                var msg = serializeProvider.Deserialize<UpperMessage>(readMessage);
                ClientCommandReceived?.Invoke(this, msg, (IPEndPoint) packet.Sender);
            }
            else
            {
                var largePacket = serializeProvider.Deserialize<UDPMessage>(readMessage);
                var largePacketList = new List<UDPMessage>();
                // The first fragment of a message only opens a list and completion is checked on
                // later fragments, which suffices because the encoder always splits into at least
                // two.
                if (!PacketDic.ContainsKey(largePacket.MessageID))
                {
                    largePacketList.Add(largePacket);
                    PacketDic.Add(largePacket.MessageID, largePacketList);
                }
                else
                {
                    largePacketList = PacketDic[largePacket.MessageID];
                    // Completion is judged by count alone. With MessageAmount 3, the third
                    // fragment to arrive triggers reassembly whatever its MessageSeqNum, and the
                    // sort below restores slice order.
                    if (largePacketList.Count + 1 == largePacket.MessageAmount)
                    {
                        largePacketList.Add(largePacket);
                        largePacketList = largePacketList.OrderBy(i => i.MessageSeqNum).ToList();
                        var msgList = new List<byte>();
                        foreach (var part in largePacketList)
                        {
                            foreach (var b in part.MessageBody)
                            {
                                msgList.Add(b);
                            }
                        }
                        var data = msgList.ToArray();

                        data = ZipHelper.Decompress(data);
                        var msg = serializeProvider.Deserialize<UpperMessage>(data);
                        // The entry is removed before the event is raised, so an exception thrown
                        // by a subscriber does not leave it in the dictionary.
                        PacketDic.Remove(largePacket.MessageID);
                        ClientCommandReceived?.Invoke(this, msg, (IPEndPoint) packet.Sender);

                        // Once a message completes, having more than 100 pending IDs clears all of
                        // them, discarding any partial messages still being collected.
                        if (PacketDic.Count > 100)
                        {
                            PacketDic.Clear();
                        }
                    }
                    else
                    {
                        largePacketList.Add(largePacket);
                        PacketDic[largePacket.MessageID] = largePacketList;
                    }
                }
            }
        }

        /// <summary>
        /// Pipeline exceptions are only logged with a fixed message; the exception itself is not
        /// recorded.
        /// </summary>
        public override void ExceptionCaught(IChannelHandlerContext context, Exception exception)
        {
            LogHelper.Error("Exception: 云通讯错误，数据未压缩");
        }
    }
}
