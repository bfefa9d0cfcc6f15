/*
 * Decodes datagrams framed by DotNettySendHandler and raises events with each complete
 * UpperMessage and its sender. A single-datagram message is routed by MessageType: HEART raises
 * ServerHeatBeatReceived, and any other type raises ServerCommandReceived. Fragments are collected
 * in Redis rather than in memory, as a serialized list of UDPMessage stored under the MessageID
 * string in database RedisDBNum with an expiry argument of 60. Each new fragment reads, extends
 * and writes back that list. A reassembled message always raises ServerCommandReceived, even if
 * its type is HEART.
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

namespace Ixvino.IMR.Socket.DotNettyNew
{
    public class DotNettyServerReceivedHandler : SimpleChannelInboundHandler<DatagramPacket>
    {
        public event ServerHeatBeatReceived ServerHeatBeatReceived;
        public event ServerCommandReceived ServerCommandReceived;
        private JsonSerializeProvider serializeProvider;
        /// <summary>
        /// Static, so each new handler's constructor replaces the Redis connection object for every
        /// instance.
        /// </summary>
        private static RedisServer RedisServer;
        private int RedisDBNum;
        public DotNettyServerReceivedHandler(string redisServer,int redisDBNum)
        {
            RedisDBNum = redisDBNum;
            serializeProvider = new JsonSerializeProvider();
            RedisServer = new RedisServer(redisServer);
        }
        
        protected override void ChannelRead0(IChannelHandlerContext ctx, DatagramPacket packet)
        {
            LogHelper.Debug($"Server Received => {packet}");
            // Empty datagrams are dropped, which keeps readMessage[0] in range.
            if (!packet.Content.IsReadable()) return;
            var readMessage = new byte[packet.Content.ReadableBytes];
            packet.Content.ReadBytes(readMessage);
            var isLargeData = readMessage[0];
            readMessage = readMessage.Skip(1).ToArray();
            if (isLargeData == 0)
            {
                var sender = (IPEndPoint) packet.Sender;
                readMessage = ZipHelper.Decompress(readMessage);
                var msg = serializeProvider.Deserialize<UpperMessage>(readMessage);
                if (msg.MessageType == MessageTypeEnum.HEART
                )
                {
                    ServerHeatBeatReceived?.Invoke(this, msg, sender);
                }
                else
                    ServerCommandReceived?.Invoke(this, msg, sender);
            }
            else
            {
                var largePacket = serializeProvider.Deserialize<UDPMessage>(readMessage);
                var largePacketList = new List<UDPMessage>();
                // Starts empty, so a failed Redis read falls into the first-fragment branch below
                // and overwrites any list already stored.
                var cache = new byte[]{};
                try
                {
                    cache = RedisServer.Get(RedisDBNum, largePacket.MessageID.ToString());
                }
                catch (Exception)
                {
                    LogHelper.Error("Redis取分包缓存结果错误1");
                }
                // No stored list means this is the first fragment seen for the MessageID, so a
                // one-element list is written. Completion is not checked here because the encoder
                // always produces at least two fragments.
                if (cache==null||cache.Length==0)
                {
                    largePacketList.Add(largePacket);
                    try
                    {
                        RedisServer.Set(RedisDBNum, largePacket.MessageID.ToString(),serializeProvider.Serialize(largePacketList), 60);
                    }
                    catch (Exception)
                    {
                        LogHelper.Error("Redis存分包缓存结果错误1");
                    }  
                }
                else
                {
                    byte[] cachedPackets = new byte[]{};
                    try
                    {
                        
                        // The list is fetched again rather than reusing cache. If this second read
                        // fails or returns nothing, the fragment is dropped after logging.
                        cachedPackets = RedisServer.Get(RedisDBNum, largePacket.MessageID.ToString());
                    }
                    catch (Exception)
                    {
                        LogHelper.Error("Redis取分包缓存结果错误3");
                    }
                    if (cachedPackets != null && cachedPackets.Length > 0)
                    {
                        largePacketList = serializeProvider.Deserialize<List<UDPMessage>>(cachedPackets);
                        // Completion is counted, not checked by sequence. With MessageAmount 4 and
                        // three stored fragments, this fourth one triggers reassembly, and sorting
                        // by MessageSeqNum restores slice order.
                        if (largePacketList.Count + 1 == largePacket.MessageAmount)
                        {
                            largePacketList.Add(largePacket);
                            largePacketList = largePacketList.OrderBy(i => i.MessageSeqNum).ToList();
                            var msgList = new List<byte>();
                            foreach (var part in largePacketList)
                            {
                                foreach (var b in part.MessageBody) msgList.Add(b);
                            }

                            var data = msgList.ToArray();

                            data = ZipHelper.Decompress(data);
                            var msg = serializeProvider.Deserialize<UpperMessage>(data);
                            // The Redis key is not deleted after reassembly; it stays until its
                            // expiry.
                            ServerCommandReceived?.Invoke(this, msg, (IPEndPoint) packet.Sender);
                        }
                        else
                        {
                            try
                            {
                                largePacketList.Add(largePacket);
                                RedisServer.Set(RedisDBNum, largePacket.MessageID.ToString(),
                                    serializeProvider.Serialize(largePacketList), 60);
                                ctx.Channel.Flush();
                            }
                            catch (Exception e)
                            {
                                LogHelper.Error(e.Message);
                            }
                        }
                    }
                    else
                    {
                        LogHelper.Error("Redis取值错误4");
                    }
                }
            }
        }

        public override void ExceptionCaught(IChannelHandlerContext context, Exception exception)
        {
            LogHelper.Error("Exception: " + exception);
        }

        /// <summary>
        /// Flushes any writes queued while the batch of reads that just finished was being handled.
        /// </summary>
        public override void ChannelReadComplete(IChannelHandlerContext context)
        {
            context.Flush();
        }
    }
}
