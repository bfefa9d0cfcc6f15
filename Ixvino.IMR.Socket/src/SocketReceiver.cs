/*
 * Sends and receives messages of type T over TCP or UDP using SocketAsyncEventArgs completion
 * callbacks. Listen binds a socket. For TCP it keeps an accept loop running that registers each
 * accepted connection under its "address:port" key and posts a receive on it. For UDP it posts
 * ReceiveMessageFrom on the one bound socket. Received bytes pass through AsyncUserToken and the
 * serialize provider and are raised through the Received event. Send looks up an accepted or
 * earlier outgoing socket by the same key, or opens a new outgoing TCP connection, and the three
 * socket and args dictionaries share one lock.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;

namespace Ixvino.IMR.Socket
{
    public class SocketReceiver<T>
    {
        /// <summary>
        /// Defaults to 0 in the parameterless constructor, so Listen then binds to a port chosen by
        /// the operating system.
        /// </summary>
        private int _port;
        private IPAddress _ip;
        private SocketProtocolType _protocoltype;
        /// <summary>
        /// The listening socket for TCP, or for UDP the single bound socket used both to receive
        /// and to send; set by Listen, or for UDP by GetSendSocket if it is still null.
        /// </summary>
        private System.Net.Sockets.Socket _socket;
        /// <summary>
        /// Converts T to bytes for sending and bytes to T on receipt; the default
        /// StringSerializeProvider produces a string cast to T, so T must be string when it is
        /// used.
        /// </summary>
        private ISerializeProvider _provider;
        /// <summary>
        /// Inbound TCP connections keyed by the remote "address:port" string; added in
        /// ProcessAccept and removed in CloseClientSocket.
        /// </summary>
        private Dictionary<string, System.Net.Sockets.Socket> _acceptSockets;
        /// <summary>
        /// Outbound TCP connections opened by GetSendSocket, keyed the same way; ProcessSend adds a
        /// socket only after its first successful send, and only if the key is not already an
        /// accepted connection.
        /// </summary>
        private Dictionary<string, System.Net.Sockets.Socket> _sendSockets;
        /// <summary>
        /// Idle send args per destination key. Send takes an entry out while a send is in flight
        /// and ProcessSend puts it back on success, so two overlapping sends to one destination
        /// never share an args object.
        /// </summary>
        private Dictionary<string, System.Net.Sockets.SocketAsyncEventArgs> _sendArgs;
        /// <summary>
        /// The one lock guarding _acceptSockets, _sendSockets and _sendArgs, taken both by Send and
        /// by the completion handlers.
        /// </summary>
        private object _sendSocketsLock = new object();

        /// <summary>
        /// Raised once per completed receive that yields a message, with the deserialized value and
        /// the sender's endpoint.
        /// </summary>
        public event ReceivedEventHandler<T> Received;
        /// <summary>
        /// The overloads differ only in which values are supplied: ip defaults to IPAddress.Any,
        /// port to 0, protocol to TCP and provider to StringSerializeProvider. Each overload
        /// creates empty dictionaries.
        /// </summary>
        public SocketReceiver()
        {
            _port = 0;
            _ip = IPAddress.Any;
            _protocoltype = SocketProtocolType.TCP;
            _provider = new StringSerializeProvider();
            _acceptSockets = new Dictionary<string, System.Net.Sockets.Socket>();
            _sendSockets = new Dictionary<string, System.Net.Sockets.Socket>();
            _sendArgs = new Dictionary<string, SocketAsyncEventArgs>();
        }
        public SocketReceiver(int port)
        {
            _port = port;
            _ip = IPAddress.Any;
            _protocoltype = SocketProtocolType.TCP;
            _provider = new StringSerializeProvider();
            _acceptSockets = new Dictionary<string, System.Net.Sockets.Socket>();
            _sendSockets = new Dictionary<string, System.Net.Sockets.Socket>();
            _sendArgs = new Dictionary<string, SocketAsyncEventArgs>();

        }
        public SocketReceiver(int port,SocketProtocolType protocoltype)
        {
            _port = port;
            _ip = IPAddress.Any;
            _protocoltype = protocoltype;
            _provider = new StringSerializeProvider();
            _acceptSockets = new Dictionary<string, System.Net.Sockets.Socket>();
            _sendSockets = new Dictionary<string, System.Net.Sockets.Socket>();
            _sendArgs = new Dictionary<string, SocketAsyncEventArgs>();
        }
        public SocketReceiver(int port,ISerializeProvider provider)
        {
            _port = port;
            _ip = IPAddress.Any;
            _protocoltype = SocketProtocolType.TCP;
            _provider = provider;
            _acceptSockets = new Dictionary<string, System.Net.Sockets.Socket>();
            _sendSockets = new Dictionary<string, System.Net.Sockets.Socket>();
            _sendArgs = new Dictionary<string, SocketAsyncEventArgs>();
        }
        public SocketReceiver(int port,SocketProtocolType protocoltype, ISerializeProvider provider)
        {
            _port = port;
            _ip = IPAddress.Any;
            _protocoltype = protocoltype;
            _provider = provider;
            _acceptSockets = new Dictionary<string, System.Net.Sockets.Socket>();
            _sendSockets = new Dictionary<string, System.Net.Sockets.Socket>();
            _sendArgs = new Dictionary<string, SocketAsyncEventArgs>();
        }
        public SocketReceiver(IPAddress ip ,int port)
        {
            _port = port;
            _ip = ip;
            _protocoltype = SocketProtocolType.TCP;
            _provider = new StringSerializeProvider();
            _acceptSockets = new Dictionary<string, System.Net.Sockets.Socket>();
            _sendSockets = new Dictionary<string, System.Net.Sockets.Socket>();
            _sendArgs = new Dictionary<string, SocketAsyncEventArgs>();

        }
        public SocketReceiver(IPAddress ip, int port, SocketProtocolType protocoltype)
        {
            _port = port;
            _ip = ip;
            _protocoltype = protocoltype;
            _provider = new StringSerializeProvider();
            _acceptSockets = new Dictionary<string, System.Net.Sockets.Socket>();
            _sendSockets = new Dictionary<string, System.Net.Sockets.Socket>();
            _sendArgs = new Dictionary<string, SocketAsyncEventArgs>();
        }
        public SocketReceiver(IPAddress ip, int port, ISerializeProvider provider)
        {
            _port = port;
            _ip = ip;
            _protocoltype = SocketProtocolType.TCP;
            _provider = provider;
            _acceptSockets = new Dictionary<string, System.Net.Sockets.Socket>();
            _sendSockets = new Dictionary<string, System.Net.Sockets.Socket>();
            _sendArgs = new Dictionary<string, SocketAsyncEventArgs>();
        }
        public SocketReceiver(IPAddress ip, int port, SocketProtocolType protocoltype, ISerializeProvider provider)
        {
            _port = port;
            _ip = ip;
            _protocoltype = protocoltype;
            _provider = provider;
            _acceptSockets = new Dictionary<string, System.Net.Sockets.Socket>();
            _sendSockets = new Dictionary<string, System.Net.Sockets.Socket>();
            _sendArgs = new Dictionary<string, SocketAsyncEventArgs>();
        }
        
        #region 接收
        
        /// <summary>
        /// 获取Socket
        /// </summary>
        private System.Net.Sockets.Socket GetSocket(SocketProtocolType protocoltype)
        {
            System.Net.Sockets.Socket socket = null;
            // Sockets are created for AddressFamily.InterNetwork, so the bind address and every
            // destination must be IPv4.
            switch (protocoltype)
            {
                case SocketProtocolType.TCP:
                    socket = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    // For TCP the operating system buffer sizes are set to the same 32 bytes used
                    // for each receive buffer.
                    socket.ReceiveBufferSize = BUFFERSIZE_TCP;
                    socket.SendBufferSize = BUFFERSIZE_TCP;
                    break;
                case SocketProtocolType.UDP:
                    socket = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    // 65536 bytes lets any single datagram fit in one receive.
                    socket.ReceiveBufferSize = BUFFERSIZE_UDP;
                    socket.SendBufferSize = BUFFERSIZE_UDP;
                    break;
                default:
                    // Any other protocol value throws here, before a socket exists.
                    throw new NotImplementedException();
            }
            return socket;
        }
        
        /// <summary>
        /// 开始监听
        /// </summary>
        public void Listen()
        {
            // The socket is bound to _ip:_port; for UDP this same socket is the one GetSendSocket
            // hands to Send.
            _socket = GetSocket(_protocoltype);
            _socket.Bind(new IPEndPoint(_ip, _port));
            if (_protocoltype == SocketProtocolType.TCP)
            {
                // The backlog allows up to 1000 pending connections to queue before AcceptAsync
                // takes them.
                _socket.Listen(1000);
                //开始异步接收数据
                StartAccept(null);
            }
            else
            {
                // One receive args with a 64 KiB buffer serves every datagram; ProcessReceive
                // reposts it after each one.
                SocketAsyncEventArgs receiveargs = new SocketAsyncEventArgs();
                receiveargs.Completed += IO_Completed;
                receiveargs.SetBuffer(new byte[BUFFERSIZE_UDP], 0, BUFFERSIZE_UDP);
                var token = new AsyncUserToken(_socket);
                receiveargs.UserToken = token;
                // ReceiveMessageFromAsync requires RemoteEndPoint to be set; this any-address
                // placeholder is replaced by each datagram's sender.
                receiveargs.RemoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
                var willraiseEventUdp = _socket.ReceiveMessageFromAsync(receiveargs);
                // A false return means the operation finished synchronously and Completed will not
                // fire, so the result is handled here. The same check follows every *Async call in
                // this class.
                if (!willraiseEventUdp)
                {
                    ProcessReceive(receiveargs);
                }
            }
        }
        /// <summary>
        /// 开始接收
        /// </summary>
        private void StartAccept(SocketAsyncEventArgs acceptEventArg)
        {
            // On the first call the args are created and the handler is wired. Later calls recycle
            // the same args and clear AcceptSocket, because AcceptAsync needs it null or unbound.
            if (acceptEventArg == null)
            {
                acceptEventArg = new SocketAsyncEventArgs();
                acceptEventArg.Completed += AcceptEventArg_Completed;
            }
            else
            {
                acceptEventArg.AcceptSocket = null;
            }
            var willRaiseEvent = _socket.AcceptAsync(acceptEventArg);
            if (!willRaiseEvent)
            {
                ProcessAccept(acceptEventArg);
            }
        }
        /// <summary>
        /// 客户端请求连接成功处理的函数
        /// </summary>
        private void AcceptEventArg_Completed(object sender, SocketAsyncEventArgs e)
        {
            ProcessAccept(e);
        }
        /// <summary>
        /// 处理连接成功事件
        /// </summary>
        private void ProcessAccept(SocketAsyncEventArgs e)
        {
            //接受连接失败：客户端握手中断开则继续接受，监听已关闭则停止
            if (e.SocketError != SocketError.Success)
            {
                if (e.SocketError != SocketError.OperationAborted) StartAccept(e);
                return;
            }
            //目标连接套接字，设置连接后台操作
            var acceptEventArg = new SocketAsyncEventArgs();
            // Each accepted connection gets its own receive args with a fresh 32-byte buffer, so
            // receives on different connections never share a buffer.
            acceptEventArg.Completed += IO_Completed;
            var token = new AsyncUserToken();
            token.Socket = e.AcceptSocket;
            acceptEventArg.UserToken = token;
            acceptEventArg.SetBuffer(new byte[BUFFERSIZE_TCP], 0, BUFFERSIZE_TCP);
            //开始投递连接后台操作
            var remoteip = (e.AcceptSocket.RemoteEndPoint as IPEndPoint);
            // The key is the remote address and port joined by a colon; GetSendSocket, ProcessSend
            // and CloseClientSocket build it the same way.
            var hostname = remoteip.Address.ToString() + ":" + remoteip.Port.ToString();
            // Dictionary.Add throws if the key is already present, that is if an earlier
            // connection from the same remote address and port was never removed.
            lock (_sendSocketsLock) _acceptSockets.Add(hostname, e.AcceptSocket);
            // If this first receive completes synchronously, ProcessReceive runs and may keep
            // reposting before the next accept is posted below.
            var willRaiseEvent = e.AcceptSocket.ReceiveAsync(acceptEventArg);
            if (!willRaiseEvent)
            {
                ProcessReceive(acceptEventArg);
            }
            //释放请求处理参数
            StartAccept(e);
        }
        /// <summary>
        /// 回调处理
        /// </summary>
        private void IO_Completed(object sender, SocketAsyncEventArgs e)
        {
            // Dispatches completions for receive and send args by LastOperation. Connect and
            // accept completions have their own handlers, so any other operation throws.
            switch (e.LastOperation)
            {
                case SocketAsyncOperation.Receive:
                case SocketAsyncOperation.ReceiveFrom:
                case SocketAsyncOperation.ReceiveMessageFrom:
                    ProcessReceive(e);
                    break;
                case SocketAsyncOperation.Send:
                case SocketAsyncOperation.SendTo:
                    ProcessSend(e);
                    break;
                default:
                    throw new ArgumentException("The last operation completed on the socket was not a receive or send");
            }
        }
        /// <summary>
        /// 处理接收消息
        /// </summary>
        private void ProcessReceive(SocketAsyncEventArgs e)
        {
            // The token carries the socket the args belong to: the connection for TCP, or the
            // shared bound socket for UDP.
            var token = (AsyncUserToken)e.UserToken;
            // Zero bytes with Success means the TCP peer closed its side, and that case goes to
            // CloseClientSocket. For UDP, a zero-byte datagram or any error other than
            // ConnectionReset also lands there; that method does nothing for UDP, and no receive
            // is reposted.
            if (e.BytesTransferred > 0 && e.SocketError == SocketError.Success)
            {
                var willRaiseEvent = false;
                //收到消息
                if (token.ReceiveBuffer(e.Buffer, e.Offset, e.BytesTransferred, _protocoltype))
                {
                    // Deserializing from the token's copy leaves e.Buffer free for the receive
                    // posted below.
                    var message = _provider.Deserialize<T>(token.ReceivedBuffer);
                    switch (_protocoltype)
                    {
                        case SocketProtocolType.TCP:
                            // Received runs synchronously on the completion thread before the next
                            // read is posted, so a slow handler delays further reads on this
                            // connection.
                            Received?.Invoke(this, message, token.Socket.RemoteEndPoint as IPEndPoint);
                            //继续WSARecv
                            willRaiseEvent = token.Socket.ReceiveAsync(e);
                            break;
                        case SocketProtocolType.UDP:
                            // For UDP the sender comes from e.RemoteEndPoint, which
                            // ReceiveMessageFrom fills in for each datagram.
                            Received?.Invoke(this, message, e.RemoteEndPoint as IPEndPoint);
                            //继续WSARecvFrom
                            willRaiseEvent = token.Socket.ReceiveMessageFromAsync(e);
                            break;
                        default:
                            throw new NotImplementedException();
                    }
                }
                else
                {
                    switch (_protocoltype)
                    {
                        case SocketProtocolType.TCP:
                            //继续WSARecv
                            willRaiseEvent = token.Socket.ReceiveAsync(e);
                            break;
                        case SocketProtocolType.UDP:
                            //继续WSARecvFrom
                            willRaiseEvent = token.Socket.ReceiveMessageFromAsync(e);
                            break;
                        default:
                            throw new NotImplementedException();
                    }
                }
                // A synchronous completion recurses into ProcessReceive with the same args.
                if (!willRaiseEvent)
                {
                    ProcessReceive(e);
                }
            }
            else if (_protocoltype ==SocketProtocolType.UDP && e.SocketError == SocketError.ConnectionReset)
            {
                //在UDP通信环境中，该异常产生的原因是发送端向接收端发送数据包后，
                //经过网络传输这个包被接收端丢弃了，接收端返回ICMP报文说明端口不可达,windows首先会调用一个icmp unreachable，
                //后续的异常就和tcp那样了，就server.receive方法抛出异常,这里的解决方法就是不接受该异常，添加下面的代码：while循环监听就好。
                var willRaiseEvent = token.Socket.ReceiveMessageFromAsync(e);
                if (!willRaiseEvent)
                {
                    ProcessReceive(e);
                }
            }
            else CloseClientSocket(e);

        }
        /// <summary>
        /// 发送消息完成处理
        /// </summary>
        private void ProcessSend(SocketAsyncEventArgs e)
        {
            if (e.SocketError == SocketError.Success)
            {
                //发送完成，参数放回表中供同一目标下次发送
                var dest = e.RemoteEndPoint as IPEndPoint;
                // Only args that carry a RemoteEndPoint go back to _sendArgs. The args created in
                // ConnEventArg_Completed have none, so they are not pooled.
                if (dest != null) lock (_sendSocketsLock) _sendArgs[dest.Address.ToString() + ":" + dest.Port.ToString()] = e;
                // For TCP, the first successful send on an outgoing connection registers its
                // socket so later Sends to that key reuse it. A key already in either dictionary
                // is left as it is.
                if(_protocoltype ==SocketProtocolType.TCP)
                {
                    var token = e.UserToken as AsyncUserToken;
                    var remoteip = (token.Socket.RemoteEndPoint as IPEndPoint);
                    var hostname = remoteip.Address.ToString() + ":" + remoteip.Port.ToString();
                    lock (_sendSocketsLock)
                    {
                        if (!_sendSockets.ContainsKey(hostname))
                        {
                            if (!_acceptSockets.ContainsKey(hostname))
                            {
                                _sendSockets.Add(hostname, token.Socket);
                            }
                        }
                    }
                }
            }
            else
            {
                // A NotConnected error is ignored without closing anything; any other error goes
                // to CloseClientSocket, which acts only for TCP.
                if(e.SocketError != SocketError.NotConnected)
                {
                    CloseClientSocket(e);
                }
            }
        }
        /// <summary>
        /// 关闭连接
        /// </summary>
        private void CloseClientSocket(SocketAsyncEventArgs e)
        {
            // UDP uses one shared socket, so nothing is closed or removed for it.
            if (_protocoltype ==SocketProtocolType.TCP)
            {
                var token = e.UserToken as AsyncUserToken;
                // The key is built from RemoteEndPoint before Dispose, since the endpoint cannot
                // be read from a disposed socket.
                var remoteip = (token.Socket.RemoteEndPoint as IPEndPoint);
                var hostname = remoteip.Address.ToString() + ":" + remoteip.Port.ToString();
                //关闭发送
                try
                {
                    // Shutdown can throw if the connection is already reset; the exception is
                    // swallowed so Dispose and the map removal still run.
                    token.Socket.Shutdown(SocketShutdown.Send);
                }
                catch (Exception)
                {

                }
                token.Socket.Dispose();
                // The key is removed from both maps, because the socket may have been registered
                // as inbound or outbound.
                lock (_sendSocketsLock) { _acceptSockets.Remove(hostname); _sendSockets.Remove(hostname); }
                //释放SOCKET     
            }
        }
        #endregion
        #region 发送
        public void Send(IPEndPoint serverip, T message)
        {
            // Every public overload ends in Send(IPAddress, int, T).
            Send(serverip.Address, serverip.Port, message);
        }
        public void Send(string hostname, int port, T message)
        {
            // Only literal IP strings are accepted; host names are not resolved and the port is
            // not validated here.
            if (IPAddress.TryParse(hostname, out IPAddress ip))
            {
                Send(ip, port, message);
            }
            else
            {
                throw new Exception($"{hostname} 不是合法ip 或 {port} 不是合法端口");
            }
        }
        public void Send(IPAddress ip, int port, T message)
        {
            // Holding the lock across the socket lookup, a possible new connect and taking args
            // from _sendArgs makes these steps atomic with respect to other Sends and to
            // ProcessSend and CloseClientSocket.
            lock (_sendSocketsLock)
            {
                // For a new TCP destination, GetSendSocket starts a connect and keeps the
                // serialized message in the connect token. If that connect completes
                // synchronously, the socket is already Connected and the message is sent just
                // below instead.
                var sendsocket = GetSendSocket(ip, port, message);
                //新建的TCP连接尚未连通时不在其上发送，消息在连接完成后发出(ConnEventArg_Completed)
                if (_protocoltype != SocketProtocolType.TCP || sendsocket.Connected) Send(sendsocket, ip,port, message);
            }
        }
        private void Send(System.Net.Sockets.Socket sendsocket, IPAddress ip, int port, T message)
        {
            var hostname = ip.ToString() + ":" + port.ToString();
            // Dictionary.Remove with an out value hands back the idle args for this key, if any,
            // and keeps it out of the table until ProcessSend returns it. If there is none, new
            // args with their own token and handler are built.
            SocketAsyncEventArgs sendArgs = null;
            //发送中的参数不在表中，完成后(ProcessSend)才放回
            if (!_sendArgs.Remove(hostname, out sendArgs))
            {
                var asyncToken = new AsyncUserToken(sendsocket);
                sendArgs = new SocketAsyncEventArgs();
                // RemoteEndPoint serves SendToAsync and also gives ProcessSend the key under which
                // it pools these args.
                sendArgs.RemoteEndPoint = new IPEndPoint(ip, port);
                sendArgs.UserToken = asyncToken;
                sendArgs.Completed += IO_Completed;
            }
            else
            {
                ((AsyncUserToken)sendArgs.UserToken).Socket = sendsocket;
                sendArgs.SetBuffer(0, 0);
            }
            // The message is serialized again for each send; nothing carries over between sends.
            var sendbyteArr = _provider.Serialize<T>(message);
            sendArgs.SetBuffer(sendbyteArr, 0, sendbyteArr.Length);
            var willRaiseEvent = sendsocket.SendToAsync(sendArgs);
            // On synchronous completion the args are handled here, which includes putting them
            // back into _sendArgs.
            if (!willRaiseEvent)
            {
                //表示是直接成功完成
                ProcessSend(sendArgs);
            }
        }
        /// <summary>
        /// 获取发送套接字
        /// </summary>
        private System.Net.Sockets.Socket GetSendSocket(IPAddress ip, int port, T message)
        {
            if (_protocoltype == SocketProtocolType.TCP)
            {
                var hostname = ip.ToString() + ":" + port.ToString();
                // An accepted inbound connection with this key takes precedence over an outgoing
                // one.
                if (_acceptSockets.ContainsKey(hostname))
                {
                    return _acceptSockets[hostname];
                }
                else if(_sendSockets.ContainsKey(hostname))
                {
                    return _sendSockets[hostname];
                }
                else
                {
                    // Otherwise a new client socket is bound to any local address on an ephemeral
                    // port and connected asynchronously. It is returned before the connect
                    // finishes and reaches _sendSockets only after its first send succeeds.
                    var sendSocket = GetSocket(_protocoltype);
                    sendSocket.Bind(new IPEndPoint(IPAddress.Any, 0));
                    //构造连接
                    var connEventArgs = new SocketAsyncEventArgs();
                    connEventArgs.RemoteEndPoint = new IPEndPoint(ip, port);
                    var asyncToken = new AsyncUserToken(sendSocket);
                    // The first message is serialized into the connect token so the connect
                    // completion can send it.
                    asyncToken.SendBuffer = _provider.Serialize<T>(message);
                    connEventArgs.UserToken = asyncToken;
                    connEventArgs.Completed += ConnEventArg_Completed;

                    var willraiseEvent = sendSocket.ConnectAsync(connEventArgs);
                    if (!willraiseEvent)
                    {
                        // A synchronous connect failure makes ProcessConnect dispose the socket
                        // and throw SocketException out through Send.
                        ProcessConnect(connEventArgs);
                    }
                    return sendSocket;
                }
            }
            else if (_protocoltype == SocketProtocolType.UDP)
            {
                // UDP sends go through the shared bound socket, which is created and bound here if
                // Listen has not run.
                if (_socket == null)
                {
                    _socket = GetSocket(_protocoltype);
                    _socket.Bind(new IPEndPoint(_ip, _port));
                }
                return _socket;
            }
            else
            {
                throw new NotImplementedException();
            }
        }
        private void ConnEventArg_Completed(object sender, SocketAsyncEventArgs e)
        {
            //处理连接套接字
            var conntoken = (AsyncUserToken)e.UserToken;
            // An asynchronous connect failure only disposes the socket; the message held in
            // SendBuffer is not sent, and the caller of Send has already returned.
            if (e.SocketError != SocketError.Success)
            {
                conntoken.Socket.Dispose();
                return;
            }

            var sendtoken = new AsyncUserToken(conntoken.Socket);

            // These are separate args for the first message, with no RemoteEndPoint, so
            // ProcessSend registers the socket but does not pool them.
            var sendevents = new SocketAsyncEventArgs();
            sendevents.UserToken = sendtoken;
            sendevents.Completed += IO_Completed;
            var sendmessage = conntoken.SendBuffer;
            sendevents.SetBuffer(sendmessage, 0, sendmessage.Length);
            //发送消息
            var willraiseEvent = conntoken.Socket.SendAsync(sendevents);
            if (!willraiseEvent)
            {
                if (sendevents.SocketError != SocketError.NotConnected)
                {
                    ProcessSend(sendevents);
                }
            }
            // ProcessConnect then posts the first receive on the new connection.
            ProcessConnect(e);
        }
        private void ProcessConnect(SocketAsyncEventArgs e)
        {
            //处理连接套接字
            var conntoken = (AsyncUserToken)e.UserToken;
            if (e.SocketError != SocketError.Success)
            {
                //同步完成的连接失败，交给调用Send的一方
                conntoken.Socket.Dispose();
                throw new SocketException((int)e.SocketError);
            }

            //开始接收
            var receiveevents = new SocketAsyncEventArgs();
            // Replies on an outgoing connection flow through the same ProcessReceive path and
            // Received event as inbound traffic.
            receiveevents.Completed += IO_Completed;
            var receivetoken = new AsyncUserToken();
            receivetoken.Socket = e.ConnectSocket;
            receiveevents.UserToken = receivetoken;
            // Only the TCP case is reached here, since GetSendSocket connects only for TCP.
            switch (_protocoltype)
            {
                case SocketProtocolType.TCP:
                    receiveevents.SetBuffer(new byte[BUFFERSIZE_TCP], 0, BUFFERSIZE_TCP);
                    break;
                case SocketProtocolType.UDP:
                    receiveevents.SetBuffer(new byte[BUFFERSIZE_UDP], 0, BUFFERSIZE_UDP);
                    break;
                default:
                    break;
            }
            
            var remoteip = e.ConnectSocket.RemoteEndPoint as IPEndPoint;
            var hostname = remoteip.Address.ToString() + ":" + remoteip.Port.ToString();
            var willraiseEvent = e.ConnectSocket.ReceiveAsync(receiveevents);
            if (!willraiseEvent)
            {
                ProcessReceive(receiveevents);
            }
        }
        #endregion

        /// <summary>
        /// Because each read is treated as one message, this also caps a single Received TCP
        /// message at 32 bytes.
        /// </summary>
        private const int BUFFERSIZE_TCP = 32;
        private const int BUFFERSIZE_UDP = 65536;
    }

    /// <summary>
    /// Per-connection or per-operation state kept in SocketAsyncEventArgs.UserToken. It holds the
    /// socket, a copy of the last read (used by SocketReceiver), and chunk and length queues that
    /// TcpServerHost fills and StartReceive drains to rebuild messages.
    /// </summary>
    internal class AsyncUserToken
    {
        private System.Net.Sockets.Socket m_socket;

        ///<summary>
        ///缓冲队列
        ///</summary>
        private Queue<byte[]> buffers;
        /// <summary>
        /// Each entry is the total length of one message made of consecutive chunks in buffers.
        /// </summary>
        private Queue<int> bufferlengths;
        /// <summary>
        /// The running byte count of chunks queued since the last length was enqueued.
        /// </summary>
        private int buffersize;

        private System.IO.MemoryStream receivedStream;
        private byte[] receivedBuffer;
        
        /// <summary>
        /// 构造函数
        /// </summary>
        public AsyncUserToken()
        {
            buffers = new Queue<byte[]>();
            bufferlengths = new Queue<int>();
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        public AsyncUserToken(System.Net.Sockets.Socket socket)
        {
            m_socket = socket;
            buffers = new Queue<byte[]>();
            bufferlengths = new Queue<int>();
        }
        public System.Net.Sockets.Socket Socket
        {
            get
            {
                return m_socket;
            }
            set
            {
                m_socket = value;
            }
        }
        public Queue<byte[]> Buffers
        {
            get
            {
                return this.buffers;
            }
        }
        public Queue<int> BufferLengths
        {
            get
            {
                return this.bufferlengths;
            }
        }
        public int BufferSize
        {
            get { return buffersize; }
            set { buffersize = value; }
        }
        /// <summary>
        /// 开始接收(针对tcp)
        /// </summary>
        public void StartReceive(Action<byte[], System.Net.IPEndPoint> receivedaction)
        {
            // Starts one background loop per token that checks every 100 ms for a queued length,
            // then dequeues chunks until their total reaches it and passes the joined bytes to the
            // callback on a separate task. For example, a queued length of 37 with chunks of 16,
            // 16 and 5 bytes fills offsets 0, 16 and 32 and fires at offset 37.
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                try
                {
                    // The loop has no exit condition; it ends only through an exception, which is
                    // logged below.
                    while (true)
                    {
                        if (bufferlengths.Count > 0)
                        {
                            var pendinglength = bufferlengths.Dequeue();
                            int offset = 0;
                            var receivedbytes = new byte[pendinglength];
                            while (true)
                            {
                                if (buffers.Count > 0)
                                {
                                    var buffer = buffers.Dequeue();
                                    if (buffer != null)
                                    {
                                        Buffer.BlockCopy(buffer, 0, receivedbytes, offset, buffer.Length);
                                        offset += buffer.Length;
                                        if (offset == pendinglength)
                                        {
                                            //6、此时消息已经聚合了，可以开始针对消息进行处理
                                            var remote = m_socket.RemoteEndPoint as System.Net.IPEndPoint;
                                            System.Threading.Tasks.Task.Run(() => receivedaction(receivedbytes, remote));
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        // A null chunk, or running out of chunks below, ends the
                                        // inner loop; the length already dequeued and the bytes
                                        // copied so far are not revisited.
                                        break;
                                    }
                                }
                                else
                                {
                                    break;
                                }
                            }
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(100);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error(ex, "异常位置StartReceive");
                }
            });

        }
        /// <summary>
        /// 收到消息
        /// </summary>
        /// <returns>接接收到的信息是否完整</returns>
        public bool ReceiveBuffer(byte[] buffer, int offset, int length,SocketProtocolType protocoltype)
        {
            // Copies exactly the received range into a new array and reports every read as
            // complete; protocoltype is not consulted.
            receivedBuffer = new byte[length];
            Buffer.BlockCopy(buffer, offset, receivedBuffer, 0, length);
            return true;
        }
        public byte[] ReceivedBuffer
        {
            get { return receivedBuffer; }
        }
        /// <summary>
        /// Holds the message bytes waiting for a connect to finish; set in GetSendSocket and read
        /// in ConnEventArg_Completed.
        /// </summary>
        public byte[] SendBuffer { get; set; }

    }
}
