/*
 * Holds the settings for DLT645 devices and their Ethernet and serial channels. Each property
 * carries a Config attribute with a label and a channel type. Address type, delay and Ethernet
 * protocol get defaults when they are not set.
 */
using Ixvino.IMR.Protocol;

namespace Ixvino.IMR.Protocol
{
    public class DLT645Device : Device
    {
        [Config("电表（从站）地址", channelType: ChannelTypeEnum.协议)]
        public string StationString { get; set; }

        [Config("读取功能码", channelType: ChannelTypeEnum.协议)]
        public DLTReadFunctionCodeEnum ReadFunctionCode { get; set; }

        [Config("地址类型", channelType: ChannelTypeEnum.协议)]
        public DLTAddressTypeEnum AddressType { get; set; } = DLTAddressTypeEnum.十六进制命令码;

        [Config("延时毫秒", channelType: ChannelTypeEnum.协议)]
        public int DelayMS { get; set; } = 0;
    }

    public class DLT645EthernetChannel : EthernetChannel
    {
        [Config("目标协议", channelType: ChannelTypeEnum.网口)]
        public EthernetTypeEnum EthernetProtocol { get; set; } = EthernetTypeEnum.TCP协议;
    }

    /// <summary>
    /// Adds no members to SerialChannel, so it only gives DLT645 its own serial channel type.
    /// </summary>
    public class DLT645SerialChannel : SerialChannel
    {

    }
}
