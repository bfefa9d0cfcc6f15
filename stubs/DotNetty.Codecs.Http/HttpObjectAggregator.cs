// Stands in for HttpObjectAggregator of the package DotNetty.Codecs.Http (not served). The stand-in
// HttpServerCodec already yields whole requests, so this handler passes every message on unchanged.
using DotNetty.Transport.Channels;

namespace DotNetty.Codecs.Http
{
    public class HttpObjectAggregator : ChannelHandlerAdapter
    {
        public HttpObjectAggregator(int maxContentLength)
        {
        }
    }
}
