/*
 * Holds one device's OPC DA group settings as settable properties on a Device subclass. Each
 * property is marked with a ConfigAttribute label under ChannelTypeEnum.协议.
 */
namespace Ixvino.IMR.Protocol
{
    /// <summary>
    /// OPC客户端设备属性
    /// </summary>
    public class OpcDaDevice : Device
    {
        [ConfigAttribute("分组名称", ChannelTypeEnum.协议)]
        public string GroupName { get; set; }

        /// <summary>
        /// Stored as a float exactly as set; this class applies no bounds.
        /// </summary>
        [ConfigAttribute("死区", ChannelTypeEnum.协议)]
        public float PercentDeadband { get; set; }

        /// <summary>
        /// Takes OPCGroupUpdateMode, where Exception is 0 and Poll is 1, so an unset value defaults
        /// to Exception.
        /// </summary>
        [ConfigAttribute("更新模式", ChannelTypeEnum.协议)]
        public OPCGroupUpdateMode UpdateMode { get; set; }

        [ConfigAttribute("语言编号", ChannelTypeEnum.协议)]
        public uint LanguageID { get; set; }

        [ConfigAttribute("最多读取项", ChannelTypeEnum.协议)]
        public int MaxItemsPerRead { get; set; }

        [ConfigAttribute("最多写入项", ChannelTypeEnum.协议)]
        public int MaxItemsPerWrite { get; set; }

        [ConfigAttribute("读取超时", ChannelTypeEnum.协议)]
        public int ReadTimeout { get; set; }

        [ConfigAttribute("写入超时", ChannelTypeEnum.协议)]
        public int WriteTimeout { get; set; }

        [ConfigAttribute("延时毫秒", ChannelTypeEnum.协议)]
        public int DelayMS { get; set; }
    }
}
