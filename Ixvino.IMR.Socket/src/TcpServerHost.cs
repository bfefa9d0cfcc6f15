/*
 * Runs a TCP server that accepts connections, keeps them in a concurrent map keyed by the remote
 * "address:port", and sends raw bytes to those peers. Init must run before Receive, which binds,
 * listens and starts the accept loop with the callback to call for each message. Each connection
 * reads 16-byte chunks into its AsyncUserToken queues and marks a message boundary whenever no
 * more bytes are waiting. The token's StartReceive task joins those chunks into messages for the
 * callback. Send returns false for a destination that is not a current connection, and send args
 * are recycled through a stack.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace Ixvino.IMR.Socket
{
    public class TcpServerHost : ISocketHost
    {
        private int _port;
        private IPAddress _ip;
        private System.Net.Sockets.Socket _socket;
        private ISerializeProvider _provider;
        private Action<byte[], System.Net.IPEndPoint> _receivedCallback;
        private ConcurrentStack<SocketAsyncEventArgs> _sendargs;
        private ConcurrentDictionary<string, System.Net.Sockets.Socket> _acceptSockets;
        /// <summary>
        /// 16 bytes per read, so longer messages arrive as several chunks that are joined by their
        /// queued length.
        /// </summary>
        private const int BUFFERSIZE_TCP = 16;

        public bool Init(IPAddress ip, int port, ISerializeProvider provider)
        {
            _socket = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            _socket.ReceiveBufferSize = BUFFERSIZE_TCP;
            _socket.SendBufferSize = BUFFERSIZE_TCP;
            _ip = ip;
            _port = port;
            _provider = provider;
            _acceptSockets = new ConcurrentDictionary<string, System.Net.Sockets.Socket>();
            _sendargs = new ConcurrentStack<SocketAsyncEventArgs>();
            return true;
        }

        public bool Receive(Action<byte[], System.Net.IPEndPoint> receivedCallback)
        {
            _receivedCallback = receivedCallback;
            _socket.Bind(new IPEndPoint(_ip, _port));
            _socket.Listen(1000);
            //开始异步接收数据
            StartAccept(null);
            
            return true;
        }

        public bool Send(IPEndPoint destip, byte[] sendMessage)
        {
            var hostname = destip.Address.ToString() + ":" + destip.Port.ToString();
            // Only peers with an accepted inbound connection can be sent to; this class never
            // opens outgoing connections.
            if(_acceptSockets.TryGetValue(hostname, out var sendsocket))
            {
                var sendevents = GetSendArg();
                sendevents.RemoteEndPoint = destip;
                sendevents.SetBuffer(sendMessage, 0, sendMessage.Length);
                // True only means the send was posted; ProcessSend returns the args to the stack
                // whether the send succeeded or failed.
                var willRaiseEvent = sendsocket.SendAsync(sendevents);
                if (!willRaiseEvent)
                {
                    //表示是直接成功完成
                    ProcessSend(sendevents);
                }
                return true;
            }
            else
            {
                return false;
            }
        }
        private SocketAsyncEventArgs GetSendArg()
        {
            SocketAsyncEventArgs result = null;
            // Reused args already have IO_Completed attached, and SetBuffer(0, 0) resets offset
            // and count before Send assigns the new array.
            if (_sendargs.TryPop(out result))
            {
                if (result == null)
                {
                    result = new SocketAsyncEventArgs();
                    result.Completed += IO_Completed;
                }
                else
                {
                    result.SetBuffer(0, 0);
                }
            }
            else
            {
                result = new SocketAsyncEventArgs();
                result.Completed += IO_Completed;
            }
            return result;
        }

        /// <summary>
        /// 开始接收
        /// </summary>
        private void StartAccept(SocketAsyncEventArgs acceptEventArg)
        {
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
            acceptEventArg.Completed += IO_Completed;
            var token = new AsyncUserToken();
            token.Socket = e.AcceptSocket;
            // Each connection starts its own assembling task, which reads the same token queues
            // that ProcessReceive fills.
            token.StartReceive(_receivedCallback);
            acceptEventArg.UserToken = token;
            acceptEventArg.SetBuffer(new byte[BUFFERSIZE_TCP], 0, BUFFERSIZE_TCP);
            //开始投递连接后台操作
            var remoteip = (e.AcceptSocket.RemoteEndPoint as IPEndPoint);
            var hostname = remoteip.Address.ToString() + ":" + remoteip.Port.ToString();
            // Assigning through the indexer replaces any entry left under the same key, where Add
            // would throw.
            _acceptSockets[hostname] = e.AcceptSocket;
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
        /// 发送消息完成处理
        /// </summary>
        private void ProcessSend(SocketAsyncEventArgs e)
        {
            // Every completed send, successful or not, goes back on the stack for GetSendArg to
            // reuse.
            _sendargs.Push(e);
        }
        private const int FIONREAD = 0X4004667F;
        /// <summary>
        /// The lock is static, so ProcessReceive is serialized across all connections of every
        /// TcpServerHost instance.
        /// </summary>
        private static Object recvlock = new Object();
        /// <summary>
        /// 处理接收消息
        /// </summary>
        private void ProcessReceive(SocketAsyncEventArgs e)
        {
            lock (recvlock)
            {
                var token = (AsyncUserToken)e.UserToken;
                if (e.BytesTransferred > 0 && e.SocketError == SocketError.Success)
                {
                    //---------------锁定检测标记为在检测获取缓冲区中导致的问题
                    var pendingbuffer = token.Socket.Available;
                    // The chunk is copied because e.Buffer is reused by the next ReceiveAsync.
                    var receivedbuffer = new byte[e.BytesTransferred];
                    Buffer.BlockCopy(e.Buffer, e.Offset, receivedbuffer, 0, e.BytesTransferred);
                    token.Buffers.Enqueue(receivedbuffer);
                    token.BufferSize += e.BytesTransferred;
                    // Boundaries come from Socket.Available, sampled before the copy. For example,
                    // a 40-byte send read as 16, 16 and 8 bytes, with bytes still waiting after
                    // the first two reads, queues those three chunks. BufferSize reaches 40,
                    // length 40 is enqueued, and BufferSize resets to 0.
                    if (pendingbuffer == 0)
                    {
                        token.BufferLengths.Enqueue(token.BufferSize);
                        token.BufferSize = 0;
                    }

                    //继续WSARecv
                    var willRaiseEvent = token.Socket.ReceiveAsync(e);
                    if (!willRaiseEvent)
                    {
                        ProcessReceive(e);
                    }
                }
                else
                {
                    // Zero bytes (the peer closed) or an error closes the connection and drops its
                    // map entry.
                    CloseClientSocket(e);
                }
            }
        }
        /// <summary>
        /// 处理接收到的信息
        /// </summary>
        private void ProcessReceivedMessage(AsyncUserToken token, byte[] buffer,int pendinglength)
        {
            while (token.BufferLengths.Count > 0)//持续深度验证缓冲队列中的完整消息
            {
                //从长度队列中获取该条消息长度
                var length = token.BufferLengths.Dequeue();
                int offset = 0;
                var receivedbytes = new byte[length];
                while (token.Buffers.Count > 0)//从获取的消息长度开始遍历消息体，进行聚合操作是消息完整
                {
                    //1、获取本接收缓冲区
                    var buf = token.Buffers.Dequeue();
                    //2、将获取的缓冲线复制到临时队列中
                    Buffer.BlockCopy(buf, 0, receivedbytes, offset, buf.Length);
                    offset += buf.Length;
                    //3、判断接收的缓冲该条消息是否已经到此为止，到此为止则跳出，否则还有下条信息的话会把协议错乱
                    if (offset == length)
                    {
                        //6、此时消息已经聚合了，可以开始针对消息进行处理
                        var remote = token.Socket.RemoteEndPoint as IPEndPoint;
                        System.Threading.Tasks.Task.Run(() => _receivedCallback(receivedbytes, remote));
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// 关闭连接
        /// </summary>
        private void CloseClientSocket(SocketAsyncEventArgs e)
        {
            var token = e.UserToken as AsyncUserToken;
            // The key is read before Dispose, after which RemoteEndPoint is no longer available.
            var remoteip = (token.Socket.RemoteEndPoint as IPEndPoint);
            var hostname = remoteip.Address.ToString() + ":" + remoteip.Port.ToString();
            //关闭发送
            try
            {
                // Shutdown can throw on an already reset connection; ignoring that lets Dispose
                // and the map removal still run.
                token.Socket.Shutdown(SocketShutdown.Send);
            }
            catch (Exception)
            {

            }
            //释放SOCKET
            token.Socket.Dispose();
            // TryRemove does nothing if the key is already gone.
            _acceptSockets.TryRemove(hostname, out _);
        }
    }
}
