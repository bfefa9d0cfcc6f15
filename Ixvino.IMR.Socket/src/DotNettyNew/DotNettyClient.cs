/*
 * Sends compressed JSON messages over UDP to one fixed server endpoint and receives replies on the
 * same socket. Start must complete before SendOnce, SendForever or Stop, because they all use the
 * channel it binds. Messages are serialized and compressed here. The pipeline's
 * DotNettySendHandler then adds the one-byte flag and splits large payloads, and
 * DotNettyClientReceivedHandler reassembles incoming messages and raises them.
 */
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using DotNetty.Buffers;
using DotNetty.Common.Concurrency;
using DotNetty.Transport.Bootstrapping;
using DotNetty.Transport.Channels;
using DotNetty.Transport.Channels.Sockets;
using Ixvino.IMR.Model;
using Newtonsoft.Json;
using Encoding = System.Text.Encoding;

namespace Ixvino.IMR.Socket.DotNettyNew
{
    public class DotNettyClient
    {
        /// <summary>
        /// Public so callers can subscribe to its ClientCommandReceived event; this same instance
        /// is added to the pipeline in Start.
        /// </summary>
        public DotNettyClientReceivedHandler ClientReceivedHandler;
        private Bootstrap bootstrap;
        private IChannel Channel;

        private MultithreadEventLoopGroup Group;
        private readonly ISerializeProvider SerializeProvider;
        private readonly IPEndPoint ServerIP;
        private readonly DotNettySendHandler SendHandler;

        public DotNettyClient(IPEndPoint serverIP)
        {
            SerializeProvider = new JsonSerializeProvider();
            ServerIP = serverIP;
            SendHandler = new DotNettySendHandler();
            ClientReceivedHandler = new DotNettyClientReceivedHandler();
            bootstrap = new Bootstrap();
            Group = new MultithreadEventLoopGroup();
        }

        public async Task Stop()
        {
            await Channel.CloseAsync();
            // Closes the socket first, then lets the event loops drain during a 100 ms quiet
            // period, giving up after at most one second.
            await  Group.ShutdownGracefullyAsync(TimeSpan.FromMilliseconds(100),TimeSpan.FromSeconds(1));
        }
        
        public async Task Start()
        {
            try
            {
                // Binding to port 0 takes any free local port. Broadcast is enabled and the
                // receive buffer is set to 1048576 bytes (1 MiB). A failure is only logged, and
                // Channel is left unset.
                bootstrap
                    .Group(Group)
                    .Channel<SocketDatagramChannel>()
                    .Option(ChannelOption.SoBroadcast, true)
                    .Option(ChannelOption.SoRcvbuf, 1048576)
                    .Handler(new ActionChannelInitializer<IChannel>(channel =>
                    {
                        channel.Pipeline.AddLast("SendHandler", SendHandler);
                        channel.Pipeline.AddLast("ClientReceivedHandler", ClientReceivedHandler);
                    }));
                Channel = await bootstrap.BindAsync(0);
            }
            catch (Exception ex)
            {
                LogHelper.Error("启动DotNettyClient错误！");
                LogHelper.Error(ex.Message);
            }
        }
        
        /// <summary>
        /// Serializes and compresses once, then every 5 seconds sends the same bytes, skipping a
        /// round while the channel is not active. The loop has no exit, so the returned task does
        /// not complete normally.
        /// </summary>
        public async Task SendForever(UpperMessage message)
        {
            byte[] buffer = SerializeProvider.Serialize(message);
            buffer = ZipHelper.Compress(buffer);
            while (true)
            {
                await Task.Delay(5000);
                // A new wrapper is needed for each send because the encoder reads the buffer to
                // its end, so a reused wrapper would have nothing left to read.
                var sendBuffer = Unpooled.WrappedBuffer(buffer);
                if (Channel.Active) await Channel.WriteAndFlushAsync(new DatagramPacket(sendBuffer, ServerIP));
            }
        }

        public async Task SendOnce(UpperMessage message)
        {
            try
            {
                byte[] buffer = SerializeProvider.Serialize(message);
                buffer = ZipHelper.Compress(buffer);
                var sendBuffer = Unpooled.WrappedBuffer(buffer);
                // Any failure, including one in serialization or compression, is logged and
                // swallowed, so the returned task still completes normally.
                await Channel.WriteAndFlushAsync(new DatagramPacket(sendBuffer, ServerIP));
            }
            catch (Exception ex)
            {
                LogHelper.Error("DotnettyClient SendOnce异常!");
                LogHelper.Error(ex.Message);
            }
        }
    }
}
