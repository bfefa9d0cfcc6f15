/*
 * Two delegates with one WebSocket event signature; the server's pass events use the second.
 */
namespace Ixvino.IMR.Socket.DotNettyNew
{
    public delegate void WebSocketEnventHandler(object sender, WebSocketMessageEventArgs eventArgs);

    public delegate void WebSocketEnventPassHandler(object sender, WebSocketMessageEventArgs eventArgs);

}
