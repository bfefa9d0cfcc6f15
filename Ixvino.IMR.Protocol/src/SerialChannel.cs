/*
 * Channel subclass whose added settings are grouped under 串口, apart from the inherited 协议
 * settings; parity and stop bits use the enums declared with Channel.
 */
namespace Ixvino.IMR.Protocol
{
    public class SerialChannel : Channel
    {
        [ConfigAttribute("串口编号", ChannelTypeEnum.串口)]
        public string SCOMMNO
        {
            get;
            set;
        }
        [ConfigAttribute("波特率", ChannelTypeEnum.串口)]
        public int NBAUD
        {
            get;
            set;
        }
        [ConfigAttribute("数据位", ChannelTypeEnum.串口)]
        public int NDATABITS
        {
            get;
            set;
        }
        /// <summary>
        /// Unset, it is ParityEnum.None, value 0.
        /// </summary>
        [ConfigAttribute("校验", ChannelTypeEnum.串口)]
        public ParityEnum SPARITY
        {
            get;
            set;
        }
        /// <summary>
        /// Unset, it is StopBitsEnum.None, value 0.
        /// </summary>
        [ConfigAttribute("停止位", ChannelTypeEnum.串口)]
        public StopBitsEnum NSTOPBITS { get; set; }
        [ConfigAttribute("串口读取超时时间", ChannelTypeEnum.串口)]
        public int NREADTIMEOUT
        {
            get;
            set;
        }
        [ConfigAttribute("串口写入超时时间", ChannelTypeEnum.串口)]
        public int NWRITETIMEOUT { get; set; }
    }
}
