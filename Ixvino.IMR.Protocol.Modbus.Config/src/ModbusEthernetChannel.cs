/*
 * Holds the settings of a Modbus channel over Ethernet: target protocol, transmission mode,
 * connection lifetime and a DTU identifier. A new channel defaults to TCP mode with a long-lived
 * connection.
 */
namespace Ixvino.IMR.Protocol
{
    public class ModbusEthernetChannel : EthernetChannel
    {
        /// <summary>
        /// 连接协议类型
        /// </summary>
        [ConfigAttribute("目标协议", ChannelTypeEnum.网口)]
        public EthernetTypeEnum EthernetProtocol
        {
            get;
            set;
        }
        /// <summary>
        /// 传输模式
        /// </summary>
        [ConfigAttribute("传输模式", ChannelTypeEnum.网口)]
        public TranMode TranMode
        {
            get;
            set;
        } = TranMode.TCP;
        /// <summary>
        /// 链接模式
        /// </summary>
        [ConfigAttribute("链接模式", ChannelTypeEnum.网口)]
        public ConnectionType ConnectionType
        {
            get;
            set;
        } = ConnectionType.长链接;

        /// <summary>
        /// DTU设备ID
        /// </summary>
        [ConfigAttribute("DTU设备ID（用于TCPSERVER）", ChannelTypeEnum.网口)]
        public string DTUID
        {
            // Per its label, this applies when TranMode is TCPSERVER.
            get;
            set;
        }

    }
}
