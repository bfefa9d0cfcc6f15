using ProtoBuf;

namespace Ixvino.IMR.Protocol
{
    public enum ValueTypeEnum
    {
        WORD = 0,
        DWORD = 1,
        FLOAT = 2,

        IEEE754 = 3,
        DATE = 4,
        STRING = 5,
        BOOL = 6,
        DOUBLE = 7,
        SHORT = 8,
        INT = 9,
        ULONG = 10,
        LONG = 11,
        UINT8 = 12,
        INT8 = 13

    }

    /// <summary>
    /// 协议相关数据：协议变量，内部变量，报警标示变量
    /// </summary>
    public enum VARCATEGORY
    {
        协议变量 = 1,
        内部变量 =2 ,
        报警变量 = 3
    }


   


}
