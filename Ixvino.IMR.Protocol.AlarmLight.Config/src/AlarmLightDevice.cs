/*
 * Extends Device with one settable integer, DelayMS, which construction leaves at zero.
 */
using Ixvino.IMR.Protocol;

namespace Ixvino.IMR.Protocol
{
    public class AlarmLightDevice : Device
    {
        public int DelayMS { get; set; }
        public AlarmLightDevice() : base()
        {
        }
    }
}
