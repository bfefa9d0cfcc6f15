/*
 * Names the byte orders that ByteTransformBase maps onto byte and word swaps.
 */
namespace Ixvino.IMR.DataService
{
    /// <summary>
    /// 多字节数值在线路上的字节顺序（A 为最高字节）
    /// </summary>
    public enum DataFormat
    {
        ABCD = 0,
        BADC = 1,
        CDAB = 2,
        DCBA = 3,
        HL = 4,
        LHBA = 5,
    }
}
