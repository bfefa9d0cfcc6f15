/*================================================
 * 文件名:CustomDevice.cs
 * 内容:协议设备配置类
 *==============================================*/

namespace Ixvino.IMR.Protocol
{
    /// <summary>
    /// Extends Device with one added setting, DelayMS.
    /// </summary>
    public class CustomDevice : Device
    {
        /// <summary>
        /// The attribute labels it as the variable polling interval, under the 协议 channel type.
        /// </summary>
        [Config("变量轮询间隔", ChannelTypeEnum.协议)]
        public int DelayMS { get; set; }
    }
}
