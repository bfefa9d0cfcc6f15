// Stands in for TcpServerChannel of the package DotNetty.Transport.Libuv (not served): the listening TCP
// channel of the DotNetty 0.7.6 socket transport.
using DotNetty.Transport.Channels.Sockets;

namespace DotNetty.Transport.Libuv
{
    public sealed class TcpServerChannel : TcpServerSocketChannel
    {
    }
}
