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
        public string DestIP { get; set; }

        /// <summary>
        /// 目的机端口
        /// </summary>
        public int DestPort { get; set; }

        /// <summary>
        /// 发送数据帧延时时间(毫秒)
        /// </summary>
        public int DelayMS { get; set; }
    }
}
