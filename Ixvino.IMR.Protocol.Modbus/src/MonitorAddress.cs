/*
 * Pairs one watched register address with its first and latest values.
 */
using RJCP.IO.Ports;

namespace Ixvino.IMR.Protocol
{
    internal struct MonitorAddress
    {
        public ushort Address;
        public short ValueOrigin;
        public short ValueNew;
    }
}
