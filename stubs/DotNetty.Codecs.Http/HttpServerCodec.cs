// Stands in for HttpServerCodec of the package DotNetty.Codecs.Http (not served). Inbound it turns each
// HTTP/1.1 request (request line, headers, a body of Content-Length bytes) into one DefaultFullHttpRequest;
// outbound it writes a DefaultFullHttpResponse as bytes. Chunked request bodies are not read. A body longer
// than the maxContentLength of the pipeline's HttpObjectAggregator is not read: the answer is 413 and the
// connection is closed, as the package's aggregator does.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using DotNetty.Buffers;
using DotNetty.Transport.Channels;

namespace DotNetty.Codecs.Http
{
    public class HttpServerCodec : ByteToMessageDecoder
    {
        private bool discarding;

        protected override void Decode(IChannelHandlerContext context, IByteBuffer input, List<object> output)
        {
            if (discarding)
            {
                input.SkipBytes(input.ReadableBytes);
                return;
            }
            int start = input.ReaderIndex;
            int headLength = -1;
            for (int i = start; i + 3 < input.WriterIndex; i++)
            {
                if (input.GetByte(i) == '\r' && input.GetByte(i + 1) == '\n' && input.GetByte(i + 2) == '\r' && input.GetByte(i + 3) == '\n')
                {
                    headLength = i + 4 - start;
                    break;
                }
            }
            if (headLength < 0)
                return;

            string[] lines = input.ToString(start, headLength, Encoding.ASCII).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
            string[] requestLine = lines[0].Split(' ');
            var headers = new HttpHeaders();
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0)
                    headers.Set(lines[i].Substring(0, colon).Trim(), lines[i].Substring(colon + 1).Trim());
            }
            int.TryParse(headers.Get("Content-Length"), out int contentLength);
            HttpObjectAggregator aggregator = context.Channel.Pipeline.Get<HttpObjectAggregator>();
            if (aggregator != null && contentLength > aggregator.MaxContentLength)
            {
                discarding = true;
                input.SkipBytes(input.ReadableBytes);
                var tooLarge = new DefaultFullHttpResponse(HttpResponseStatus.RequestEntityTooLarge);
                tooLarge.Headers.Set("Content-Length", 0).Set("Connection", "close");
                context.Channel.WriteAndFlushAsync(tooLarge).ContinueWith(t => context.Channel.CloseAsync());
                return;
            }
            if (input.ReadableBytes < headLength + contentLength)
                return;

            input.SkipBytes(headLength);
            IByteBuffer content = contentLength > 0 ? input.ReadBytes(contentLength) : Unpooled.Empty;
            output.Add(new DefaultFullHttpRequest(requestLine[0], requestLine.Length > 1 ? requestLine[1] : "/", headers, content));
        }

        public override Task WriteAsync(IChannelHandlerContext context, object message)
        {
            if (!(message is DefaultFullHttpResponse response))
                return context.WriteAsync(message);

            var head = new StringBuilder();
            head.Append("HTTP/1.1 ").Append(response.Status.Code).Append(' ').Append(response.Status.ReasonPhrase).Append("\r\n");
            foreach (var header in response.Headers.Entries())
                head.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
            head.Append("\r\n");
            IByteBuffer bytes = Unpooled.WrappedBuffer(Unpooled.WrappedBuffer(Encoding.ASCII.GetBytes(head.ToString())), (IByteBuffer)response.Content.Retain());
            response.Release();
            return context.WriteAsync(bytes);
        }
    }
}
