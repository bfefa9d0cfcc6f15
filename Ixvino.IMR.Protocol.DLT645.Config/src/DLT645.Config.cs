namespace Ixvino.IMR.Protocol
{
    /// <summary>
    /// DLT645读取功能码
    /// </summary>
    public enum DLTReadFunctionCodeEnum
    {
        读数据 = 11
    }

    /// <summary>
    /// DLT645地址类型   
    /// </summary>
    public enum DLTAddressTypeEnum
    {
        十六进制命令码
    }
}
