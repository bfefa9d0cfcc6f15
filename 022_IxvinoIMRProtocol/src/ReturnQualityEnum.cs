using ProtoBuf;

namespace Ixvino.IMR.Protocol
{
    /// <summary>
    /// 读取回来数据的返回质量
    /// </summary>
    public enum ReturnQualityEnum
    {
        GOOD = 0,
        BAD,
        COMMUNICATIONERROR,
        PROTOCOLERROR,
        TYPEERROR,
        TIMEOUT,
        UNKNOWN

    }

}
