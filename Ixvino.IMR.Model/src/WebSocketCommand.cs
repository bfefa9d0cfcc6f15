/*
 * Defines the messages exchanged over a live connection: a command from the client, per-unit
 * online results, a full status result and the reply to a command. Every class except
 * WebSocketResultValue derives from WebSocketMessageBase and so carries the connection's
 * SessionID. None has protobuf attributes, so these are not protobuf contracts like the entities.
 * The command's Guid is a string while WebSocketResultValue.Guid is a Guid, so matching a reply to
 * its command needs a parse.
 */
using System;
using System.Collections.Generic;

namespace Ixvino.IMR.Model
{
    /// <summary>
    /// WebSocket消息格式
    /// </summary>
    public abstract class WebSocketMessageBase
    {
        /// <summary>
        /// 当前连接的SessionID
        /// </summary>
        public string SessionID { get; set; }
    }

    /// <summary>
    /// 客户端发来的调用命令
    /// </summary>
    public class WebSocketCommand : WebSocketMessageBase
    { 
        /// <summary>
        /// 要调用的命令名
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 这个命令的参数
        /// </summary>
        public object[] Arguments { get; set; }
        /// <summary>
        /// 这次命令调用的GUID
        /// </summary>
        public string Guid { get; set; }
    }

    /// <summary>
    /// 表示上端机的连接状态
    /// </summary>
    public class UpperConnectionResult : WebSocketMessageBase
    {
        /// <summary>
        /// Key of the gateway unit this status refers to; UpperStatusResult inherits it with
        /// IsOnline and SessionID.
        /// </summary>
        public Guid PK { get; set; }
        /// <summary>
        /// 当前上端机是否在线
        /// </summary>
        public bool IsOnline { get; set; }
    }

    /// <summary>
    /// 表示上端机的连接状态的集合
    /// </summary>
    public class UpperConnectionArrayResult : WebSocketMessageBase
    {
        /// <summary>
        /// Starts the list empty so results can be added straight away; assigning null later would
        /// undo that.
        /// </summary>
        public UpperConnectionArrayResult()
        {
            ConnectionStatusArray = new List<UpperConnectionResult>();
        }
        /// <summary>
        /// 所有上端机的在线情况
        /// </summary>
        public List<UpperConnectionResult> ConnectionStatusArray { get; set; }
    }

    /// <summary>
    /// 返回上端机状态
    /// </summary>
    public class UpperStatusResult : UpperConnectionResult
    {

        /// <summary>
        /// Mirrors UpperStatus but drops its variable list and serial numbers and shows the version
        /// as one string instead of three ints.
        /// </summary>
        public DateTime? ActiveTime { get; set; }
        /// <summary>
        /// IP
        /// </summary>
        public string IP { get; set; }
        /// <summary>
        /// 心跳端口
        /// </summary>
        public int HeartbeatPort { get; set; }
        /// <summary>
        /// 版本
        /// </summary>
        public string Version { get; set; }
        /// <summary>
        /// WEB服务端口
        /// </summary>
        public int WebServerPort { get; set; }
        /// <summary>
        /// WCF服务端口
        /// </summary>
        public int SelfServerPort { get; set; }
        /// <summary>
        /// OpcUa端口
        /// </summary>
        public int OpcUaServerPort { get; set; }
        /// <summary>
        /// 消息内容
        /// </summary>
        public string Message { get; set; }
        /// <summary>
        /// 调式消息
        /// </summary>
        public string DebugMessage { get; set; }
    }

    /// <summary>
    /// 服务起返回客户端调用命令的结果
    /// </summary>
    public class WebSocketResult : WebSocketMessageBase
    {
        /// <summary>
        /// 当前的命令名称
        /// </summary>
        public string CommandName { get; set; }
        /// <summary>
        /// 调用结果
        /// </summary>
        public object Value { get; set; }
    }

    /// <summary>
    /// 服务器端返回给客户端的结果
    /// </summary>
    public class WebSocketResultValue
    {
        /// <summary>
        /// 返回的结果
        /// </summary>
        public object Result { get; set; }
        /// <summary>
        /// 异常信息
        /// </summary>
        public Exception Ex { get; set; }
        /// <summary>
        /// 请求的GUID
        /// </summary>
        public Guid Guid { get; set; }
    }
}
