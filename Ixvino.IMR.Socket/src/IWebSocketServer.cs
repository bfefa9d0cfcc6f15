/*
 * Declares the WebSocket event delegate and a server contract with start, stop, message, close and
 * error events, plus one message sent to several sessions.
 */
using System;
using System.Collections.Generic;

namespace Ixvino.IMR.Socket
{
    public delegate void OnWebSocketMessageEventHandler(object sender, WebSocketMessageEventArgs e);

    public interface IWebSocketServer
    {
        void Start();
        void Stop();
        event OnWebSocketMessageEventHandler OnMessage;
        event OnWebSocketMessageEventHandler OnClose;
        event OnWebSocketMessageEventHandler OnError;

        void SendMessage(List<string> websocketsessionids, Object message);
    }
}
