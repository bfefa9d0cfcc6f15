// Stands in for WebSocket13FrameDecoder and WebSocket13FrameEncoder of the package DotNetty.Codecs.Http
// (not served): websocket frames as RFC 6455 lays them out, server side (client frames masked, own frames not).
// Text, close, ping and pong frames are read; a frame of another kind (binary, continuation) is dropped.
using System.Collections.Generic;
using DotNetty.Buffers;
using DotNetty.Transport.Channels;

namespace DotNetty.Codecs.Http.WebSockets
{
    public class WebSocket13FrameDecoder : ByteToMessageDecoder
    {
        protected override void Decode(IChannelHandlerContext context, IByteBuffer input, List<object> output)
        {
            if (input.ReadableBytes < 2)
                return;
            int start = input.ReaderIndex;
            int opcode = input.GetByte(start) & 0x0F;
            bool masked = (input.GetByte(start + 1) & 0x80) != 0;
            long length = input.GetByte(start + 1) & 0x7F;
            int headerLength = 2;
            if (length == 126)
            {
                if (input.ReadableBytes < 4)
                    return;
                length = input.GetUnsignedShort(start + 2);
                headerLength = 4;
            }
            else if (length == 127)
            {
                if (input.ReadableBytes < 10)
                    return;
                length = input.GetLong(start + 2);
                headerLength = 10;
            }
            if (masked)
                headerLength += 4;
            if (input.ReadableBytes < headerLength + length)
                return;

            var mask = new byte[4];
            if (masked)
                input.GetBytes(start + headerLength - 4, mask);
            input.SkipBytes(headerLength);
            var payload = new byte[length];
            input.ReadBytes(payload);
            for (int i = 0; i < payload.Length; i++)
                payload[i] ^= mask[i % 4];

            IByteBuffer content = Unpooled.WrappedBuffer(payload);
            switch (opcode)
            {
                case 1:
                    output.Add(new TextWebSocketFrame(content));
                    break;
                case 8:
                    output.Add(new CloseWebSocketFrame(content));
                    break;
                case 9:
                    output.Add(new PingWebSocketFrame(content));
                    break;
                case 10:
                    output.Add(new PongWebSocketFrame(content));
                    break;
            }
        }
    }

    public class WebSocket13FrameEncoder : MessageToByteEncoder<WebSocketFrame>
    {
        protected override void Encode(IChannelHandlerContext context, WebSocketFrame message, IByteBuffer output)
        {
            int opcode = message is TextWebSocketFrame ? 1 : message is CloseWebSocketFrame ? 8 : message is PingWebSocketFrame ? 9 : 10;
            int length = message.Content.ReadableBytes;
            output.WriteByte(0x80 | opcode);
            if (length < 126)
            {
                output.WriteByte(length);
            }
            else if (length <= 0xFFFF)
            {
                output.WriteByte(126);
                output.WriteShort(length);
            }
            else
            {
                output.WriteByte(127);
                output.WriteLong(length);
            }
            output.WriteBytes(message.Content, message.Content.ReaderIndex, length);
        }
    }
}
