namespace Ixvino.IMR.DataService
{
    /// <summary>
    /// Byte order of a multi-byte value as it comes off the wire (A = most significant byte).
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
