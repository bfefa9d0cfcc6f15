/*
 * Archive modes for a point; DIFFERENCE is another name for value 1.
 */
namespace Ixvino.IMR.Protocol
{
    public enum ArchiveModeEnum
    {
        实时 = 0,
        累计 =1,
        DIFFERENCE = 累计
    }

}
