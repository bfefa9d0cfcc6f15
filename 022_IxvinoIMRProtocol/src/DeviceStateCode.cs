namespace Ixvino.IMR.Protocol
{
    public enum DeviceStateCode
    {
        正常 = 0,
        超时 = 1,
        通讯错误 = 2,
        未知 = 99
    }

}
