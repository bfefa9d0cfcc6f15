/*
 * Enumerations for Modbus settings: station number radix, read and write function codes, address
 * style, transmission mode and connection lifetime.
 */
namespace Ixvino.IMR.Protocol
{
    public enum StationStringTypeEnum
    {
        十进制=0,
        十六进制=1
    }
    public enum ReadFunctionCodeEnum
    {
        /// <summary>
        /// Values equal Modbus function codes; CreateGroupMap uses only these four, chosen by
        /// leading address digit.
        /// </summary>
        读线圈状态01 = 1,
        读离散输入状态02 = 2,
        读保持寄存器03 = 3,
        读输入寄存器04 =4,
        寄存器PLC地址第一位=5
    }
    public enum WriteFunctionCodeEnum
    {
        写单个线圈05 = 5,
        写单个保持寄存器06 = 6,
        写多个线圈15 = 15,
        写多个保持寄存器16 = 16
    }
    public enum AddressTypeEnum
    {
        寄存器协议地址,
        寄存器PLC地址=1,
    }
    public enum TranMode
    {
        ASCII,
        RTU,
        TCP,
        TCPSERVER,
        RTU_TCP,
    }
    public enum ConnectionType
    {
        长链接,
        短链接
    }
}
