/*
 * Holds the per-device settings for an S7 connection on top of the base Device: connection type,
 * rack and slot numbers, read pattern, polling delay, and the byte order used to decode each
 * integer and floating-point width. Every property carries a ConfigAttribute with a display label
 * and the ChannelTypeEnum.协议 category, which marks it as a protocol setting. The 16-bit order
 * defaults to DataFormat.HL, while the 32- and 64-bit integer and float orders default to
 * DataFormat.LHBA. The other properties start at their type defaults, so DelayMS is 0 and
 * ConnectType is PG unless they are set.
 */
using Ixvino.IMR.DataService;
using System;

namespace Ixvino.IMR.Protocol
{
    /// <summary>
    /// 设备配置
    /// </summary>
    public class S7Device : Device
    {
        /// <summary>
        /// 连接类型
        /// </summary>
        [ConfigAttribute("连接类型", ChannelTypeEnum.协议)]
        public ConnectType ConnectType { get; set; }
        /// <summary>
        /// 机架
        /// </summary>

        [ConfigAttribute("支架编号", ChannelTypeEnum.协议)]
        public Int16 Rack { get; set; }
        /// <summary>
        /// 插槽
        /// </summary>
        [ConfigAttribute("卡槽编号", ChannelTypeEnum.协议)]
        public Int16 Slot { get; set; }
        /// <summary>
        /// 读取模式
        /// </summary>
        [ConfigAttribute("读取方式", ChannelTypeEnum.协议)]
        public ReadPatternEnum ReadPattern { get; set; }
        /// <summary>
        /// 轮询变量间隔时间
        /// </summary>
        [ConfigAttribute("变量轮询间隔", ChannelTypeEnum.协议)]
        public int DelayMS { get; set; }
        /// <summary>
        /// 16位整型数据解码顺序
        /// </summary>
        [ConfigAttribute("16位整型解码顺序", ChannelTypeEnum.协议)]
        public DataFormat Integer16HL { get; set; } = DataFormat.HL;
        /// <summary>
        /// 32位整型数据解码顺序
        /// </summary>
        [ConfigAttribute("32位整型解码顺序", ChannelTypeEnum.协议)]
        public DataFormat Integer32HL { get; set; } = DataFormat.LHBA;
        /// <summary>
        /// 64位整型数据解码顺序
        /// </summary>
        [ConfigAttribute("64位整型解码顺序", ChannelTypeEnum.协议)]
        public DataFormat Integer64HL { get; set; } = DataFormat.LHBA;
        /// <summary>
        /// 32位浮点数据解码顺序
        /// </summary>
        [ConfigAttribute("32位浮点解码顺序", ChannelTypeEnum.协议)]
        public DataFormat Floating32HL { get; set; } = DataFormat.LHBA;
        /// <summary>
        /// 64位浮点数据解码顺序
        /// </summary>
        [ConfigAttribute("64位浮点解码顺序", ChannelTypeEnum.协议)]
        public DataFormat Floating64HL { get; set; } = DataFormat.LHBA;
    }

    /// <summary>
    /// Selected per device through S7Device.ConnectType. The values 0, 1 and 2 are given
    /// explicitly, so a stored number maps to the same member even if the list is reordered.
    /// </summary>
    public enum ConnectType
    {
        PG = 0,
        OP = 1,
        S7BASIC = 2,
    }
}
