/*
 * Holds Modbus serial channel settings, adding a transmission mode that defaults to RTU.
 */
namespace Ixvino.IMR.Protocol
{
    public class ModbusSerialChannel : SerialChannel
    {
        [Config("传输模式", ChannelTypeEnum.串口)]
        public TranMode TranMode
        {
            get;
            set;
        } = TranMode.RTU;
    }
}
