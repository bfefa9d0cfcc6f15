namespace Ixvino.IMR.Protocol
{
    /// <summary>
    /// 自定义协议设备配置类
    /// </summary>
    public class SelfDevice : Device
    {
        /// <summary>
        /// 目的机IP
        /// </summary>
        [Config("目的机IP", ChannelTypeEnum.协议)]
        public string DestIP { get; set; }

        /// <summary>
        /// 目的机端口
        /// </summary>
        [Config("目的机端口", ChannelTypeEnum.协议)]
        public int DestPort { get; set; }

        /// <summary>
        /// 发送数据帧延时时间(毫秒)
        /// </summary>
        [Config("发送数据帧延时时间(毫秒)", ChannelTypeEnum.协议)]
        public int DelayMS { get; set; }
    }
}
