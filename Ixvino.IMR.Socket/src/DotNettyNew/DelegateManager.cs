using System.Net;

using Ixvino.IMR.Model;

namespace Ixvino.IMR.Socket.DotNettyNew
{
    /// <summary>
    /// 服务端收到客户端命令后触发的消息
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="message"></param>
    /// <param name="host"></param>
    public delegate void ServerCommandReceived(object sender, UpperMessage message, IPEndPoint host);

    /// <summary>
    /// 客户端收到服务端的心跳后触发的消息
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="message"></param>
    /// <param name="host"></param>
    public delegate void ServerHeatBeatReceived(object sender, UpperMessage message, IPEndPoint host);

    /// <summary>
    /// 客户端收到服务端的回复后触发的消息
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="message"></param>
    /// <param name="host"></param>
    public delegate void ClientCommandReceived(object sender, UpperMessage message, IPEndPoint host);
 
}
