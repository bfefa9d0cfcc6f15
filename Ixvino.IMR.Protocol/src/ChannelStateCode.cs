/*
 * Channel connection outcomes; 未知 is 99, the value Channel starts with.
 */
namespace Ixvino.IMR.Protocol
{
    public enum ChannelStateCode
    {
        正常 = 0,
        端口占用 = 1,
        连接超时 = 2,
        连接失败 = 3,
        未知 = 99

    }

}
