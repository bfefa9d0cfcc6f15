/*
 * Listens for UDP datagrams on a fixed port and sends compressed messages back to given endpoints.
 * start binds the socket with a pipeline holding a send encoder and the receive handler built in
 * the constructor. SendOnce needs start to have bound Channel first. Channel and SerializeProvider
 * are static, so every instance shares them, and the most recent constructor or start call sets
 * them.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using DotNetty.Buffers;
using DotNetty.Codecs;
using DotNetty.Transport.Bootstrapping;
using DotNetty.Transport.Channels;
using DotNetty.Transport.Channels.Sockets;
using Ixvino.IMR.Model;
using Newtonsoft.Json;

namespace Ixvino.IMR.Socket.DotNettyNew
{
    public class DotNettyServer
    {
        private static ISerializeProvider SerializeProvider;
        private readonly int Port;
        /// <summary>
        /// Public so callers can subscribe to its heartbeat and command events.
        /// </summary>
        public DotNettyServerReceivedHandler ServerReceivedHandler;
        public DotNettySendHandler SendHandler;
        private static IChannel Channel;
        private string RedisServer;
        private int RedisDBNum;
        public object ServerReHandler { get; set; }

        public DotNettyServer(int port, string redisServer,int redisDBNum)
        {
            Port = port;
            RedisServer = redisServer;
            RedisDBNum = redisDBNum;
            SerializeProvider = new JsonSerializeProvider();
            ServerReceivedHandler = new DotNettyServerReceivedHandler(redisServer,redisDBNum);
            SendHandler = new DotNettySendHandler();
        }


        public async Task start()
        {
            var group = new MultithreadEventLoopGroup();
            try
            {
                var bootstrap = new Bootstrap();
                bootstrap
                    .Group(group)
                    .Channel<SocketDatagramChannel>()
                    .Option(ChannelOption.SoBroadcast, true)
                    .Option(ChannelOption.SoRcvbuf, 100 * 1024 * 1024)
                    .Handler(new ActionChannelInitializer<IChannel>(channel =>
                    {
                        // Each channel gets a new encoder instance, while ServerReceivedHandler is
                        // the single instance created in the constructor.
                        channel.Pipeline
                            .AddLast("DotNettySendHandler", new DotNettySendHandler())
                            .AddLast("ServerReceivedHandler", ServerReceivedHandler);
                    }));
                Channel = await bootstrap.BindAsync(Port);
                LogHelper.Info("DotNetty开始监听端口：" + Port);
            }
            catch (Exception ex)
            {
                LogHelper.Error("启动DotNettyServer错误！");
                LogHelper.Error(ex.Message);
            }
        }

        /// <summary>
        /// Declared async void, so callers cannot await the send, and every exception is logged
        /// here instead of reaching them. The payload is serialized and compressed here; flagging
        /// and splitting happen in the pipeline's encoder.
        /// </summary>
        public async void SendOnce(UpperMessage message, IPEndPoint dest)
        {
            try
            {
                byte[] buffer = SerializeProvider.Serialize(message);
                buffer = ZipHelper.Compress(buffer);
                var sendBuffer = Unpooled.WrappedBuffer(buffer);
                await Channel.WriteAndFlushAsync(new DatagramPacket(sendBuffer, dest));
            }
            catch (Exception ex)
            {
                LogHelper.Error("DotnettyServer SendOnce异常");
                LogHelper.Error(ex.Message);
            }
        }
    }
}
