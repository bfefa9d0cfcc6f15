/*
 * Holds the OPC DA server connection settings as properties on a Channel subclass. Each property
 * is marked with a ConfigAttribute under ChannelTypeEnum.协议.
 */
namespace Ixvino.IMR.Protocol
{
    /// <summary>
    /// OPC连接参数
    /// </summary>
    public class OpcDaEthernetChannel : Channel
    {        
        /// <summary>
        /// When unset, ConnectionType is 0, which matches none of InProc (1), Local (4) or Any
        /// (21).
        /// </summary>
        [ConfigAttribute("连接类型", ChannelTypeEnum.协议)]
        public OPCServerConnectionType ConnectionType { get; set; }

        [ConfigAttribute("ProgID", ChannelTypeEnum.协议)]
        public string ProgID { get; set; }

        [ConfigAttribute("远程机器名称", ChannelTypeEnum.协议)]
        public string RemoteMachineName { get; set; }

        [ConfigAttribute("读取超时时间", ChannelTypeEnum.协议)]
        public int NReadTimeOut { get; set; }

        [ConfigAttribute("写入超时时间", ChannelTypeEnum.协议)]
        public int NWriteTimeOut { get; set; }
    }
}
