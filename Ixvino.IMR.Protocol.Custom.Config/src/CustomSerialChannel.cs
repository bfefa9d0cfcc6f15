/*================================================
 * 文件名:CustomSerialChannel.cs
 * 内容:串口协议通讯配置类
 *==============================================*/

namespace Ixvino.IMR.Protocol
{
    /// <summary>
    /// Adds no members, so only the inherited SerialChannel settings apply.
    /// </summary>
    public class CustomSerialChannel : SerialChannel
    {
    }
}
