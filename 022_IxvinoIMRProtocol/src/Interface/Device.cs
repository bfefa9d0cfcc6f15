using Ixvino.IMR.DataService;

namespace Ixvino.IMR.Protocol.Interface
{
    public abstract class IGroup<T>
    {
    }
}

namespace Ixvino.IMR.Protocol
{
    public enum HighLowPosition
    {
        AB = 1,
        BA = 2,
        ABCD = 3,
        CDAB = 4,
        DCBA = 5,
        BADC = 6,
        ABCDEFGH = 7,
        GHEFCDAB = 8,
        BADCFEHG = 9,
        HGFEDCBA = 10

    }



}
