/*
 * Extends Device with a millisecond delay and a read mode, both tagged as protocol configuration.
 */
namespace Ixvino.IMR.Protocol
{
    public class LongTengDevice:Device
    {
        [Config("延时毫秒", ChannelTypeEnum.协议)]
        public int DelayMS { get; set; }

        [Config("读取方式", ChannelTypeEnum.协议)]
        public LongTengReadFunctionCodeEnum longTengReadFunctionCode { get; set; }
    }
    /// <summary>
    /// Read modes: active or passive.
    /// </summary>
    public enum LongTengReadFunctionCodeEnum
    {
        主动=11,
        被动=12
    }
}
