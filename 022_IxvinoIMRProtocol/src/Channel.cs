namespace Ixvino.IMR.Protocol
{
    public enum ChannelTypeEnum
    {
        串口,
        网口,
        协议

    }
    public enum ParityEnum
    {
        None = 0,
        Odd = 1,
        Even = 2,
        Mark = 3,
        Space = 4
    }
    public enum StopBitsEnum
    {
        None = 0,
        One = 1,
        Two = 2,
        OnePointFive = 3
    }

}
