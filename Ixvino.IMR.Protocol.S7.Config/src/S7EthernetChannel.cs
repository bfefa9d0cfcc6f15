/*
 * Adds an S7 channel's server IP and CPU model to the base Channel, both tagged as protocol
 * settings through ConfigAttribute, and declares the CPUType and DataType enumerations.
 */
using System;

namespace Ixvino.IMR.Protocol
{
    /// <summary>
    /// 通道配置
    /// </summary>
    public class S7EthernetChannel : Channel
    {
        /// <summary>
        /// 服务IP
        /// </summary>
        [ConfigAttribute("服务IP", ChannelTypeEnum.协议)]
        public string ServerIP { get; set; }
        /// <summary>
        /// CPU类型
        /// </summary>
        [ConfigAttribute("CPU类型", ChannelTypeEnum.协议)]
        public CPUType CPUType { get; set; }

    }
    /// <summary>
    /// The values are spaced in steps of ten. A channel whose CPUType is never set holds S7200, the
    /// zero value.
    /// </summary>
    public enum CPUType
    {
        S7200 = 0,
        S7300 = 10,
        S7400 = 20,
        S71200 = 30,
        S71500 = 40,
        S7200SMART = 50,
    }
    /// <summary>
    /// Each member has a fixed byte code. Input through DataBlock run consecutively from 0x81 to
    /// 0x84, and Timer and Counter sit below them.
    /// </summary>
    public enum DataType
    {
        Input = 0x81,
        Output = 0x82,
        Memory = 0x83,
        DataBlock = 0x84,

        Timer = 0x1D,
        Counter = 0x1C
    }
}
