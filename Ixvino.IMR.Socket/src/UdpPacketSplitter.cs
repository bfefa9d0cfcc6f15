/*
 * Cuts a byte array into packets of at most chunkLength bytes, numbered from 1, each carrying the
 * shared sequence and the total count. For example, 25 bytes with chunkLength 10 give
 * fullChunkCount 2 and leftLength 5: three packets of 10, 10 and 5 bytes with orders 1, 2 and 3
 * and total 3. An empty array gives no packets, and chunkLength must be positive, since 0 makes
 * the division throw.
 */
using System;
using System.Collections.Generic;

namespace Ixvino.IMR.Socket
{
    /// <summary>
    /// UDP包分割
    /// </summary>
    public static class UdpPacketSplitter
    {
        /// <summary>
        /// 分
        /// </summary>
        public static ICollection<UdpPacket> Split(long sequence, byte[] datagram, int chunkLength)
        {
            if (datagram == null)
                throw new ArgumentNullException("datagram");
            List<UdpPacket> resultPackets = new List<UdpPacket>();
            int fullChunkCount = datagram.Length / chunkLength;
            int leftLength = datagram.Length % chunkLength;
            int totalPackageCount = fullChunkCount;
            if (leftLength > 0)
                totalPackageCount++;
            for (int i = 1; i <= fullChunkCount; i++)
            {
                byte[] buffer = new byte[chunkLength];
                Buffer.BlockCopy(datagram, (i - 1) * chunkLength, buffer, 0, chunkLength);
                resultPackets.Add(new UdpPacket(sequence, totalPackageCount, i, buffer, chunkLength));
            }
            if (leftLength > 0)
            {
                // This equals leftLength, the bytes left after the full chunks.
                int length = datagram.Length - chunkLength * fullChunkCount;
                byte[] buffer = new byte[length];
                Buffer.BlockCopy(datagram, chunkLength * fullChunkCount, buffer, 0, length);
                resultPackets.Add(new UdpPacket(sequence, totalPackageCount, totalPackageCount, buffer, length));
            }

            return resultPackets;
        }
    }
}
