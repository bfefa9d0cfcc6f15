// Stands in for WebSocketServerHandshakerFactory and WebSocketServerHandshaker of the package
// DotNetty.Codecs.Http (not served): the RFC 6455 (version 13) upgrade only. The handshake answers
// 101 with Sec-WebSocket-Accept and swaps the HTTP handlers of the pipeline for the frame codec.
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using DotNetty.Transport.Channels;

namespace DotNetty.Codecs.Http.WebSockets
{
    public class WebSocketServerHandshakerFactory
    {
        public WebSocketServerHandshakerFactory(string webSocketUrl, string subprotocols, bool allowExtensions)
        {
        }

        /// <summary>A handshaker for a version 13 upgrade request, else null.</summary>
        public WebSocketServerHandshaker NewHandshaker(IFullHttpRequest req)
        {
            return req.Headers.Get("Sec-WebSocket-Version") == "13" ? new WebSocketServerHandshaker() : null;
        }

        public static Task SendUnsupportedVersionResponse(IChannel channel)
        {
            var res = new DefaultFullHttpResponse(HttpResponseStatus.UpgradeRequired);
            res.Headers.Set("Sec-WebSocket-Version", "13").Set("Content-Length", 0);
            return channel.WriteAndFlushAsync(res);
        }
    }

    public class WebSocketServerHandshaker
    {
        private const string AcceptGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

        /// <summary>Answers the upgrade; to be called on the channel's event loop, as a handler's ChannelRead is.</summary>
        public Task HandshakeAsync(IChannel channel, IFullHttpRequest req)
        {
            string key = req.Headers.Get("Sec-WebSocket-Key");
            if (key == null)
                return Task.FromException(new InvalidOperationException("not a websocket upgrade request: no Sec-WebSocket-Key"));
            var res = new DefaultFullHttpResponse(HttpResponseStatus.SwitchingProtocols);
            res.Headers.Set("Upgrade", "websocket").Set("Connection", "Upgrade")
                .Set("Sec-WebSocket-Accept", Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key.Trim() + AcceptGuid))));

            IChannelPipeline pipeline = channel.Pipeline;
            IChannelHandlerContext codec = pipeline.Context<HttpServerCodec>();
            Task written = channel.WriteAndFlushAsync(res);
            pipeline.AddAfter(codec.Name, "wsencoder", new WebSocket13FrameEncoder());
            pipeline.AddAfter(codec.Name, "wsdecoder", new WebSocket13FrameDecoder());
            if (pipeline.Get<HttpObjectAggregator>() != null)
                pipeline.Remove<HttpObjectAggregator>();
            pipeline.Remove(codec.Handler);
            return written;
        }

        public async Task CloseAsync(IChannel channel, CloseWebSocketFrame frame)
        {
            await channel.WriteAndFlushAsync(frame);
            await channel.CloseAsync();
        }
    }
}
