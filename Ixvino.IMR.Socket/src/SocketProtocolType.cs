/*
 * Enum naming the two transport protocols, TCP and UDP.
 */
namespace Ixvino.IMR.Socket
{
    public enum SocketProtocolType
    {
        TCP,
        UDP
    }
}
