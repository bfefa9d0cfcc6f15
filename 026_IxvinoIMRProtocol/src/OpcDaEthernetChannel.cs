namespace Ixvino.IMR.Protocol
{
    /// <summary>
    /// OPC连接参数
    /// </summary>
    public class OpcDaEthernetChannel : Channel
    {        
        [ConfigAttribute("连接类型", ChannelTypeEnum.Channel)]
        public OPCServerConnectionType ConnectionType { get; set; }

        [ConfigAttribute("ProgID", ChannelTypeEnum.Channel)]
        public string ProgID { get; set; }

        [ConfigAttribute("远程机器名称", ChannelTypeEnum.Channel)]
        public string RemoteMachineName { get; set; }

        [ConfigAttribute("读取超时时间", ChannelTypeEnum.Channel)]
        public int NReadTimeOut { get; set; }

        [ConfigAttribute("写入超时时间", ChannelTypeEnum.Channel)]
        public int NWriteTimeOut { get; set; }

        [ConfigAttribute("轮询间隔", ChannelTypeEnum.Device)]
        public int DelayMS { get; set; }

        [ConfigAttribute("重试次数", ChannelTypeEnum.Device)]
        public int RetryTime { get; set; }

        [ConfigAttribute("出错时是否清除上一次正常值", ChannelTypeEnum.Device)]
        public bool SetNullValueWhenError { get; set; }
    }
}
