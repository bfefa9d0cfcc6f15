/*
 * Extends the Ethernet channel settings with a UDP-or-TCP protocol choice.
 */
namespace Ixvino.IMR.Protocol
{
    public enum EthernetProtocolEnum
    {
        /// <summary>
        /// UDP协议 is first, so it is 0 and the property's default.
        /// </summary>
        UDP协议, TCP协议
    }
    public class CustomEthernetChannel : EthernetChannel
    {
        [Config("目标协议", ChannelTypeEnum.网口)]
        public EthernetProtocolEnum ETHERNETPROTOCOL { get; set; }
    }
}
