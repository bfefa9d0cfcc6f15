/*
 * Socket endpoint contract: initialise on an address, port and serializer, then receive and send
 * raw bytes.
 */
using System;
using System.Net;

namespace Ixvino.IMR.Socket
{
    public interface ISocketHost
    {
        bool Init(IPAddress ip, int port, ISerializeProvider provider);

        /// <summary>
        /// The callback gets each received payload together with the sender's endpoint.
        /// </summary>
        bool Receive(Action<byte[], IPEndPoint> receivedCallback);

        bool Send(IPEndPoint destip, byte[] sendMessage);

    }
}
