/*
 * Handles one WebSocket connection inside a DotNetty pipeline. A full HTTP request performs the
 * handshake and registers the channel in a shared table, and text frames are parsed as JSON
 * commands and raised through OnMessage. When a registered channel goes inactive, it is removed
 * and OnClose is raised. Ping frames are answered with pong, close frames complete the closing
 * handshake, and other frame types are dropped.
 */
using System;
using System.Collections.Concurrent;
using DotNetty.Codecs.Http;
using DotNetty.Codecs.Http.WebSockets;
using DotNetty.Transport.Channels;
using Ixvino.IMR.Model;
using Newtonsoft.Json;

namespace Ixvino.IMR.Socket.DotNettyNew
{
    /// <summary>
    /// WebSocket连接处理：握手、文本帧转为命令事件、连接关闭
    /// </summary>
    public class DotNettyWebSocketServerHandler : SimpleChannelInboundHandler<object>
    {
        /// <summary>
        /// 已握手的连接，键为通道ID（即WebSocketSessionID）
        /// </summary>
        public static ConcurrentDictionary<string, IChannel> ConnChannelList = new ConcurrentDictionary<string, IChannel>();

        public event WebSocketEnventHandler OnMessage;
        public event WebSocketEnventHandler OnClose;

        /// <summary>
        /// The handshaker is per-instance state, so each channel needs its own handler instance;
        /// the close branch uses it and so requires the handshake request to have arrived first on
        /// this channel.
        /// </summary>
        private WebSocketServerHandshaker _handshaker;

        public DotNettyWebSocketServerHandler()
        {
        }

        protected override void ChannelRead0(IChannelHandlerContext ctx, object msg)
        {
            if (msg is IFullHttpRequest request)
            {
                // The location is rebuilt from the Host header and the request URI, with no
                // subprotocols offered and extensions allowed; a null handshaker means the
                // requested WebSocket version is unsupported.
                _handshaker = new WebSocketServerHandshakerFactory("ws://" + request.Headers.Get("Host") + request.Uri, null, true).NewHandshaker(request);
                if (_handshaker == null)
                {
                    WebSocketServerHandshakerFactory.SendUnsupportedVersionResponse(ctx.Channel);
                    return;
                }
                // The handshake is started without awaiting, and the channel is registered under
                // its ID at once so that later frames and ChannelInactive can find it.
                _handshaker.HandshakeAsync(ctx.Channel, request);
                ConnChannelList[ctx.Channel.Id.ToString()] = ctx.Channel;
            }
            else if (msg is CloseWebSocketFrame close)
            {
                // Retain keeps the frame alive past this method, since the base class releases the
                // message once ChannelRead0 returns.
                _handshaker.CloseAsync(ctx.Channel, (CloseWebSocketFrame)close.Retain());
            }
            else if (msg is PingWebSocketFrame ping)
            {
                // RetainedDuplicate is needed for the same reason: the ping frame is released
                // after this method, while the pong is still being written.
                ctx.WriteAndFlushAsync(new PongWebSocketFrame(ping.Content.RetainedDuplicate()));
            }
            else if (msg is TextWebSocketFrame text)
            {
                var args = new WebSocketMessageEventArgs { Message = text.Text(), WebSocketSessionID = ctx.Channel.Id.ToString() };
                try
                {
                    // A message that is not valid JSON leaves Command null and stores the
                    // exception in Error; OnMessage is raised either way, so subscribers must
                    // check Error.
                    args.Command = JsonConvert.DeserializeObject<WebSocketCommand>(args.Message);
                }
                catch (Exception ex)
                {
                    args.Error = ex;
                }
                OnMessage?.Invoke(this, args);
            }
        }

        public override void ChannelInactive(IChannelHandlerContext ctx)
        {
            // TryRemove succeeds only for a channel that went through the handshake branch and is
            // still registered, so OnClose fires at most once per connection.
            if (ConnChannelList.TryRemove(ctx.Channel.Id.ToString(), out _))
                OnClose?.Invoke(this, new WebSocketMessageEventArgs { WebSocketSessionID = ctx.Channel.Id.ToString() });
            base.ChannelInactive(ctx);
        }

        public override void ExceptionCaught(IChannelHandlerContext ctx, Exception exception)
        {
            LogHelper.Error(exception, "WebSocket连接异常");
            // Closing the channel leads to ChannelInactive, which unregisters it and raises
            // OnClose.
            ctx.CloseAsync();
        }
    }
}
