/*
 * Subclasses SerialChannel without adding members; its constructor only calls the base
 * constructor.
 */
using Ixvino.IMR.Protocol;

namespace Ixvino.IMR.Protocol
{
    public class AlarmLightSerialChannel : SerialChannel
    {
        public AlarmLightSerialChannel() : base()
        {
        }
    }
}
