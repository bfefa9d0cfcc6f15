/*
 * Two read patterns; 0, the default, is 逐个读取.
 */
namespace Ixvino.IMR.Protocol
{
    public enum ReadPatternEnum
    {
        逐个读取 = 0,
        批量读取 = 1
    }

}
