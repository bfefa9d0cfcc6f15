/*
 * Device communication outcomes; 未知 is 99, the value Device starts with.
 */
namespace Ixvino.IMR.Protocol
{
    public enum DeviceStateCode
    {
        正常 = 0,
        超时 = 1,
        通讯异常 = 2,
        数据异常 = 3,
        未知 = 99
    }

}
