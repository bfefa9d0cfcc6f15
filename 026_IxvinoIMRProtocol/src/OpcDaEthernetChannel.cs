namespace Ixvino.IMR.Protocol
{
    /// <summary>
    /// OPC连接参数
    /// </summary>
    public class OpcDaEthernetChannel : Channel
    {        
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

        [ConfigAttribute("轮询间隔", ChannelTypeEnum.协议)]
        public int DelayMS { get; set; }

        [ConfigAttribute("重试次数", ChannelTypeEnum.协议)]
        public int RetryTime { get; set; }

        [ConfigAttribute("出错时是否清除上一次正常值", ChannelTypeEnum.协议)]
        public bool SetNullValueWhenError { get; set; }
    }
}
