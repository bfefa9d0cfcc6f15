/*
 * Quality of a returned reading; each alias shares a number with a main member, and UNKNOWN is 6.
 */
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
        UNKNOWN,

        // 其他文件中的写法
        CORRECT = GOOD, OK = GOOD, Good = GOOD, Sucess = GOOD, Normal = GOOD, NOVALUE = BAD, WRONG = TYPEERROR
    }

}
