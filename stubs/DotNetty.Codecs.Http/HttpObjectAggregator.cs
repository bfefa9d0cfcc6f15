// Stands in for HttpObjectAggregator of the package DotNetty.Codecs.Http (not served). The stand-in
// HttpServerCodec already yields whole requests, so this handler passes every message on unchanged;
// the codec reads its maxContentLength and answers a request whose body is longer with 413.
using DotNetty.Transport.Channels;

namespace DotNetty.Codecs.Http
{
    public class HttpObjectAggregator : ChannelHandlerAdapter
    {
        public HttpObjectAggregator(int maxContentLength)
        {
            MaxContentLength = maxContentLength;
        }

        public int MaxContentLength { get; }
    }
}
