using Ixvino.IMR.Helper;
using Ixvino.IMR.Model;
using System;

namespace Ixvino.IMR.Socket
{
    /// <summary>
    /// WebSocket事件参数
    /// </summary>
    public class WebSocketMessageEventArgs : EventArgs
    {
        /// <summary>
        /// WebSocket命令
        /// </summary>
        public WebSocketCommand Command { get; set; }

        /// <summary>
        /// WebSocket消息
        /// </summary>
        public string Message { get; set; }


        /// <summary>
        /// SessionID
        /// </summary>
        public string WebSocketSessionID { get; set; }

        /// <summary>
        /// 异常信息
        /// </summary>
        public Exception Error { get; set; }

    }
}
