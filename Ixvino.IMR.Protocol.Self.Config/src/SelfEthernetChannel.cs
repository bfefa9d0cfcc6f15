namespace Ixvino.IMR.Protocol
{
    /// <summary>
    /// 自定义协议通道配置类
    /// </summary>
    public class SelfEthernetChannel : EthernetChannel
    {
    }
}
