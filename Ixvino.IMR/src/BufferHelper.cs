/*
 * Frames an outgoing packet by putting two fixed bytes before the payload and two after it, so a
 * 3-byte payload becomes 7 bytes.
 */
using System;

namespace Ixvino.IMR
{
    public class BufferHelper
    {
        /// <summary>
        /// 处理发送协议
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public static byte[] GetSendBuffer(byte[] buffer)
        {
            byte[] bBuffer = new byte[buffer.Length + 4];

            bBuffer[0] = 0x29;//41
            bBuffer[1] = 0x21;//33
            Buffer.BlockCopy(buffer, 0, bBuffer, 2, buffer.Length);
            bBuffer[bBuffer.Length - 2] = 0x37;//55
            bBuffer[bBuffer.Length - 1] = 0x52;//82

            return bBuffer;
        }
    }
}
