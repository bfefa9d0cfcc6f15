/*
 * Hosts a WebSocket listener on DotNetty and relays its connection events to subscribers of this
 * class. Start builds a server bootstrap whose per-connection pipeline is optional TLS, then HTTP
 * decoding and aggregation, then a fresh handler per connection. Each handler's OnMessage and
 * OnClose events are re-raised through this server's OnMessagePass and OnClosePass. SendResult
 * looks up a channel by session id in the handler's static channel list, sends the result as a
 * JSON text frame, and drops the entry when the channel is no longer active. Start blocks its
 * thread once the port is bound.
 */
using DotNetty.Codecs.Http;
using DotNetty.Codecs.Http.WebSockets;
using DotNetty.Transport.Bootstrapping;
using DotNetty.Transport.Channels;
using DotNetty.Transport.Channels.Sockets;
using Ixvino.IMR.Helper;
using Ixvino.IMR.Model;
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
namespace Ixvino.IMR.Socket.DotNettyNew
{
    public class DotNettyWebsocketServer
    {
        private int _port;
        /// <summary>
        /// When true, Start loads the certificate file named by CertificateName from the
        /// application base directory, using CertificatePWD as its password.
        /// </summary>
        private bool IsSSL;
        private string CertificateName;
        private string CertificatePWD;
        public DotNettyWebSocketServerHandler _dotNettyWebSocketServerHandler;
        public DotNettyWebsocketServer(int port,bool isSSL,string certificateName,string certificatePWD )
        {
            _port = port;
            _dotNettyWebSocketServerHandler = new DotNettyWebSocketServerHandler();
            IsSSL = isSSL;
            CertificateName = certificateName;
            CertificatePWD = certificatePWD;
        }
        public async Task Start()
        {
            LogHelper.Info(
                $"\n{System.Runtime.InteropServices.RuntimeInformation.OSArchitecture} {System.Runtime.InteropServices.RuntimeInformation.OSDescription}"
                    + $"\n{System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture} {System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription}"
                    + $"\nProcessor Count : {Environment.ProcessorCount}\n");

            // Chooses between the Libuv transport and the managed socket transport, both for the
            // event loop groups and for the channel type below.
            bool useLibuv = true;
            LogHelper.Info("Transport type : " + (useLibuv ? "Libuv" : "Socket"));

            // The latency mode is a process-wide setting, and it is changed only outside Windows.
            if (!System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                System.Runtime.GCSettings.LatencyMode = System.Runtime.GCLatencyMode.SustainedLowLatency;
            }
            LogHelper.Info("Server garbage collection : " + (System.Runtime.GCSettings.IsServerGC ? "Enabled" : "Disabled"));
            LogHelper.Info($"Current latency mode for garbage collection: {System.Runtime.GCSettings.LatencyMode}");
            System.Security.Cryptography.X509Certificates.X509Certificate2 tlsCertificate = null;
            if (IsSSL)
            {
                // This runs before the try block, so a missing file or a wrong password throws
                // straight out of Start before any event loop exists.
                tlsCertificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CertificateName), CertificatePWD);
            }
            IEventLoopGroup bossGroup;
            IEventLoopGroup workGroup;
            if (useLibuv)
            {
                // The Libuv dispatcher accepts connections and hands them to workers, so the
                // worker group must be built on this same dispatcher.
                var dispatcher = new DotNetty.Transport.Libuv.DispatcherEventLoopGroup();
                bossGroup = dispatcher;
                workGroup = new DotNetty.Transport.Libuv.WorkerEventLoopGroup(dispatcher);
            }
            else
            {
                // One thread accepts connections, and the worker group uses its default thread
                // count.
                bossGroup = new MultithreadEventLoopGroup(1);
                workGroup = new MultithreadEventLoopGroup();
            }
            try
            {
                var bootstrap = new ServerBootstrap();
                bootstrap.Group(bossGroup, workGroup);

                if (useLibuv)
                {
                    bootstrap
                    .Channel<DotNetty.Transport.Libuv.TcpServerChannel>();
                    // SO_REUSEPORT on the listener and SO_REUSEADDR on accepted sockets are set
                    // only on Linux and macOS.
                    if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux)
                        || System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
                    {
                        bootstrap
                            .Option(ChannelOption.SoReuseport, true)
                            .ChildOption(ChannelOption.SoReuseaddr, true);
                    }
                }
                else
                {
                    bootstrap
                        .Channel<TcpServerSocketChannel>();
                }
                // Up to 8192 pending connections may queue before they are accepted.
                bootstrap
                    .Option(ChannelOption.SoBacklog, 8192)
                    .ChildHandler(new ActionChannelInitializer<IChannel>(channel =>
                    {
                        IChannelPipeline pipeline = channel.Pipeline;
                        // TLS goes first, so every later handler sees decrypted bytes.
                        if (tlsCertificate != null)
                        {
                            pipeline.AddLast(DotNetty.Handlers.Tls.TlsHandler.Server(tlsCertificate));
                        }
                        // Each connection gets its own handler, and subscribing here routes its
                        // events to this server's pass events.
                        DotNettyWebSocketServerHandler handler = new DotNettyWebSocketServerHandler();
                        handler.OnMessage += OnMessagePassHandler;
                        handler.OnClose += OnClosePassHandler;
                        // The codec decodes raw HTTP, and the aggregator then joins parts into one
                        // full message of at most 65536 bytes, so the handler sees whole requests
                        // such as the upgrade handshake.
                        pipeline.AddLast(new HttpServerCodec());
                        pipeline.AddLast(new HttpObjectAggregator(65536));                        
                        pipeline.AddLast(handler);
                    }));

                // Binds on all interfaces, even though the log line below shows localhost.
                IChannel bootstrapChannel = await bootstrap.BindAsync(IPAddress.Any, _port);
                LogHelper.Info("Listening on " + (IsSSL ? "wss" : "ws") + $"://localhost:{_port}/");
                // Blocks this thread without end, so the task from Start does not complete while
                // the server runs; an interruption surfaces as an exception handled below.
                System.Threading.Thread.Sleep(-1);
                await bootstrapChannel.CloseAsync();
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and Start returns normally afterwards.
                LogHelper.Info(ex.Message);
            }
            finally
            {
                // Workers shut down before the boss group, and each shutdown is waited on
                // synchronously.
                workGroup.ShutdownGracefullyAsync().Wait();
                bossGroup.ShutdownGracefullyAsync().Wait();
            }
        }
        /// <summary>
        /// Raised with the per-connection handler as sender.
        /// </summary>
        public event WebSocketEnventPassHandler OnMessagePass;
        public event WebSocketEnventPassHandler OnClosePass;
        /// <summary>
        /// The caller cannot await this method; errors are logged and never thrown, and an unknown
        /// session id sends nothing.
        /// </summary>
        public async void SendResult(string commandName, string websocketsessionid, object result)
        {
            try
            {
                WebSocketResult ret = new WebSocketResult();
                ret.CommandName = commandName;
                ret.Value = result;
                // Serializes the command name and result together as the CommandName and Value of
                // one JSON object.
                string retJson = Newtonsoft.Json.JsonConvert.SerializeObject(ret);
                // A null or empty channel list means no client is connected, so nothing is sent.
                if (DotNettyWebSocketServerHandler.ConnChannelList != null && DotNettyWebSocketServerHandler.ConnChannelList.Count > 0)
                {
                    if (DotNettyWebSocketServerHandler.ConnChannelList.ContainsKey(websocketsessionid)) //是否存在相应的websocket客户端
                    {

                        // Yields the same key as websocketsessionid whenever ContainsKey above
                        // succeeded.
                        string channelID = DotNettyWebSocketServerHandler.ConnChannelList.Keys.FirstOrDefault(e => e == websocketsessionid);
                        DotNetty.Transport.Channels.IChannel channel;
                        DotNettyWebSocketServerHandler.ConnChannelList.TryGetValue(channelID, out channel);
                        // A missing or inactive channel gets no write; its entry is removed
                        // instead and the result is dropped.
                        if (channel != null && channel.Active)
                        {
                            await channel.WriteAndFlushAsync(new TextWebSocketFrame(retJson));
                        }
                        else
                        {
                            DotNetty.Transport.Channels.IChannel removedChannel;
                            DotNettyWebSocketServerHandler.ConnChannelList.TryRemove(websocketsessionid, out removedChannel); //释放不用的内容
                            LogHelper.Info("客户端websocket连接直接关闭，但并没有发送正式websocket关闭命令通知服务器端，服务器端删除本连接, WebsocketID:" + websocketsessionid);

                        }
                    }
                     
                }
            }
            catch(Exception ex)
            {
                LogHelper.Error("DotnettyWebsocketSever SendResult异常！");
                LogHelper.Error(ex);
            }
        }

         
        #region WebSocketEvent
        /// <summary>
        /// The sender is the handler of the connection that produced the message.
        /// </summary>
        public void OnMessagePassHandler(object sender, WebSocketMessageEventArgs eventArgs)
        {
            this.OnMessagePass?.Invoke(sender, eventArgs);
        }
        public void OnClosePassHandler(object sender, WebSocketMessageEventArgs eventArgs)
        {
            this.OnClosePass?.Invoke(sender, eventArgs);

        }
        #endregion WebSocketEvent
    }

     
}
