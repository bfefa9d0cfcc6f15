/*
 * Represents one part of a message carried in several UDP datagrams. ToArray writes the 18-byte
 * header followed by PayloadSize payload bytes. FromArray validates a received datagram and
 * returns a packet with Success false when it does not fit the layout. Sequence groups the parts
 * of one message, and Total and Order place each part within it.
 */
using System;

namespace Ixvino.IMR.Socket
{
    /// <summary>
    /// UDP分包：18字节包头（序列号 long、总包数 int、包序号 int（从1起）、负载长度 ushort，小端）+ 负载
    /// </summary>
    public class UdpPacket
    {
        internal const int HEADERSIZE = 18;

        public UdpPacket(long sequence, int total, int order, byte[] payload, int payloadSize)
        {
            Sequence = sequence;
            Total = total;
            Order = order;
            Payload = payload;
            PayloadSize = payloadSize;
            Success = true;
        }

        private UdpPacket()
        {
        }

        public long Sequence { get; private set; }

        public int Total { get; private set; }

        public int Order { get; private set; }

        public byte[] Payload { get; private set; }

        public int PayloadSize { get; private set; }

        /// <summary>
        /// 是否为分包格式的数据
        /// </summary>
        public bool Success { get; private set; }

        public byte[] ToArray()
        {
            var datagram = new byte[HEADERSIZE + PayloadSize];
            // Offsets 0, 8, 12 and 16 hold sequence, total, order and payload size, and
            // BitConverter writes them in the machine's byte order.
            BitConverter.TryWriteBytes(new Span<byte>(datagram, 0, 8), Sequence);
            BitConverter.TryWriteBytes(new Span<byte>(datagram, 8, 4), Total);
            BitConverter.TryWriteBytes(new Span<byte>(datagram, 12, 4), Order);
            // Only two bytes carry the size, so PayloadSize must stay at or below 65535 for
            // FromArray to accept the datagram again.
            BitConverter.TryWriteBytes(new Span<byte>(datagram, 16, 2), (ushort)PayloadSize);
            // Payload may be longer than PayloadSize; only its first PayloadSize bytes are sent.
            Buffer.BlockCopy(Payload, 0, datagram, HEADERSIZE, PayloadSize);
            return datagram;
        }

        /// <summary>
        /// 解析分包；不是分包格式（旧格式）时返回 Success 为 false 的对象
        /// </summary>
        public static UdpPacket FromArray(byte[] datagram)
        {
            if (datagram == null || datagram.Length < HEADERSIZE)
                return new UdpPacket();
            int total = BitConverter.ToInt32(datagram, 8);
            int order = BitConverter.ToInt32(datagram, 12);
            int payloadSize = BitConverter.ToUInt16(datagram, 16);
            // The declared size must match the datagram length exactly and order must satisfy 1 <=
            // order <= total. For example, a 1018-byte datagram with size 1000, order 2 and total
            // 3 passes, while total 0 always fails.
            if (HEADERSIZE + payloadSize != datagram.Length || order < 1 || order > total)
                return new UdpPacket();
            // The payload is copied out so the packet does not share the receive buffer.
            var payload = new byte[payloadSize];
            Buffer.BlockCopy(datagram, HEADERSIZE, payload, 0, payloadSize);
            return new UdpPacket(BitConverter.ToInt64(datagram, 0), total, order, payload, payloadSize);
        }
    }
}
