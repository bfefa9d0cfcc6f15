/*
 * Subclasses SerialChannel without adding members, and its constructor body is empty.
 */
namespace Ixvino.IMR.Protocol
{
    public class LongTengSerialChannel: SerialChannel
    {
        public LongTengSerialChannel()
        {

        }
    }
}
