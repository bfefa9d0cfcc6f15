// Stands in for the websocket frame types of the package DotNetty.Codecs.Http (not served): WebSocketFrame,
// TextWebSocketFrame, CloseWebSocketFrame, PingWebSocketFrame and PongWebSocketFrame, each holding its payload.
using System.Text;
using DotNetty.Buffers;

namespace DotNetty.Codecs.Http.WebSockets
{
    public abstract class WebSocketFrame : DefaultByteBufferHolder
    {
        protected WebSocketFrame(IByteBuffer content)
            : base(content)
        {
        }
    }

    public class TextWebSocketFrame : WebSocketFrame
    {
        public TextWebSocketFrame(string text)
            : base(Unpooled.WrappedBuffer(Encoding.UTF8.GetBytes(text)))
        {
        }

        public TextWebSocketFrame(IByteBuffer content)
            : base(content)
        {
        }

        public string Text() => Content.ToString(Encoding.UTF8);
    }

    public class CloseWebSocketFrame : WebSocketFrame
    {
        public CloseWebSocketFrame(IByteBuffer content)
            : base(content)
        {
        }
    }

    public class PingWebSocketFrame : WebSocketFrame
    {
        public PingWebSocketFrame(IByteBuffer content)
            : base(content)
        {
        }
    }

    public class PongWebSocketFrame : WebSocketFrame
    {
        public PongWebSocketFrame(IByteBuffer content)
            : base(content)
        {
        }
    }
}
