namespace Ixvino.IMR.Protocol
{
    /// <summary>
    /// OPC客户端设备属性
    /// </summary>
    public class OpcDaDevice : Device
    {
        [ConfigAttribute("分组名称", ChannelTypeEnum.Device)]
        public string GroupName { get; set; }

        [ConfigAttribute("死区", ChannelTypeEnum.Device)]
        public float PercentDeadband { get; set; }

        [ConfigAttribute("更新模式", ChannelTypeEnum.Device)]
        public OPCGroupUpdateMode UpdateMode { get; set; }

        [ConfigAttribute("语言编号", ChannelTypeEnum.Device)]
        public uint LanguageID { get; set; }

        [ConfigAttribute("最多读取项", ChannelTypeEnum.Device)]
        public int MaxItemsPerRead { get; set; }

        [ConfigAttribute("最多写入项", ChannelTypeEnum.Device)]
        public int MaxItemsPerWrite { get; set; }

        [ConfigAttribute("读取超时", ChannelTypeEnum.Device)]
        public int ReadTimeout { get; set; }

        [ConfigAttribute("写入超时", ChannelTypeEnum.Device)]
        public int WriteTimeout { get; set; }

        [ConfigAttribute("延时毫秒", ChannelTypeEnum.Device)]
        public int DelayMS { get; set; }
    }
}
