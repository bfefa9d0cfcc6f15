/*
 * Pairs one watched register address with its first and latest values.
 */

namespace Ixvino.IMR.Protocol
{
    internal struct MonitorAddress
    {
        public ushort Address;
        public short ValueOrigin;
        public short ValueNew;
    }
}
