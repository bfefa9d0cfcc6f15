using System.Net;

namespace Ixvino.IMR.Socket
{
    /// <summary>
    /// 转发事件处理器
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="sender">转发对象</param>
    /// <param name="message">消息</param>
    /// <param name="host">发送端点</param>
    public delegate void ReceivedEventHandler<T>(object sender, T message, IPEndPoint host);
}
