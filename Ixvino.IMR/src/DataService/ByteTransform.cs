/*
 * Converts between numbers and the bytes a device sends or expects. ByteTransformBase routes every
 * multi-byte value through Order. Readers reorder device bytes into big-endian and decode them
 * with BinaryPrimitives. Writers encode big-endian and call Order again, which works because each
 * order undone twice gives back the input. Single-byte values skip ordering, and
 * ReverseWordTransform only presets the order to ABCD.
 */
using System;
using System.Buffers.Binary;

namespace Ixvino.IMR.DataService
{
    /// <summary>
    /// 数值与设备字节之间的转换，字节顺序由 DataFormat 给出
    /// </summary>
    public interface ByteTransform
    {
        DataFormat DataFormat { get; set; }
        byte[] TransByte(bool value);
        byte[] TransByte(byte value);
        byte[] TransByte(sbyte value);
        byte[] TransByte(short value);
        byte[] TransByte(ushort value);
        byte[] TransByte(int value);
        byte[] TransByte(uint value);
        byte[] TransByte(long value);
        byte[] TransByte(ulong value);
        byte[] TransByte(float value);
        byte[] TransByte(double value);
        short TransInt16(byte[] buffer, int index);
    }

    /// <summary>
    /// 按字节顺序转换，A 为最高字节。2 字节：ABCD、CDAB 为 AB，BADC、DCBA 为 BA；
    /// 4 字节：ABCD，BADC（每个字内两字节互换），CDAB（两个字互换），DCBA（全部倒序）；
    /// 8 字节：ABCDEFGH、BADCFEHG、GHEFCDAB、HGFEDCBA。HL 同 ABCD，LHBA 同 DCBA
    /// </summary>
    public class ByteTransformBase : ByteTransform
    {
        /// <summary>
        /// Order reads this on every call, so changing it affects every later conversion made by
        /// the same instance.
        /// </summary>
        public DataFormat DataFormat { get; set; }

        public ByteTransformBase(DataFormat dataFormat)
        {
            DataFormat = dataFormat;
        }

        /// <summary>
        /// 取 index 起 length 个字节，从设备顺序排成高字节在前；每种顺序排两次即复原
        /// </summary>
        private byte[] Order(byte[] buffer, int index, int length)
        {
            var b = new byte[length];
            // Working on a copy leaves the caller's buffer untouched; Array.Copy throws if index
            // plus length runs past the buffer.
            Array.Copy(buffer, index, b, 0, length);
            // The two flags combine: DCBA and LHBA reverse the word order and then swap the bytes
            // inside each word.
            var swapBytes = DataFormat == DataFormat.BADC || DataFormat == DataFormat.DCBA || DataFormat == DataFormat.LHBA;
            var swapWords = DataFormat == DataFormat.CDAB || DataFormat == DataFormat.DCBA || DataFormat == DataFormat.LHBA;
            // Two-byte values have only one word, so only the byte swap can apply to them.
            if (swapWords && length > 2)
            {
                var w = new byte[length];
                for (int i = 0; i < length; i += 2)
                {
                    // Word i/2 is moved to the mirrored position; under CDAB, 8 bytes 1..8 become
                    // 7,8,5,6,3,4,1,2.
                    w[length - 2 - i] = b[i];
                    w[length - 1 - i] = b[i + 1];
                }
                b = w;
            }
            if (swapBytes)
            {
                // The i + 1 < length bound leaves a trailing odd byte in place.
                for (int i = 0; i + 1 < length; i += 2)
                {
                    byte temp = b[i];
                    b[i] = b[i + 1];
                    b[i + 1] = temp;
                }
            }
            return b;
        }

        /// <summary>
        /// length 个字节得 length*8 个 bool；每个 16 位寄存器中第 k 个为其值的第 k 位
        /// </summary>
        public bool[] TransBool(byte[] buffer, int index, int length)
        {
            var result = new bool[length * 8];
            // Each pair of bytes becomes one register, and its bits fill result slots i*8 to
            // i*8+15. Under ABCD, bytes 0x01,0x80 give register 0x0180, so result[7] and result[8]
            // are true.
            for (int i = 0; i < length; i += 2)
            {
                // A final lone byte is taken raw and fills only the last 8 slots, which the bound
                // on k enforces.
                int value = i + 1 < length ? TransUInt16(buffer, index + i) : buffer[index + i];
                for (int k = 0; k < 16 && i * 8 + k < result.Length; k++)
                {
                    result[i * 8 + k] = (value & (1 << k)) != 0;
                }
            }
            return result;
        }

        public ushort TransUInt16(byte[] buffer, int index)
        {
            return BinaryPrimitives.ReadUInt16BigEndian(Order(buffer, index, 2));
        }

        public short TransInt16(byte[] buffer, int index)
        {
            return BinaryPrimitives.ReadInt16BigEndian(Order(buffer, index, 2));
        }

        public uint TransUInt32(byte[] buffer, int index)
        {
            return BinaryPrimitives.ReadUInt32BigEndian(Order(buffer, index, 4));
        }

        public int TransInt32(byte[] buffer, int index)
        {
            return BinaryPrimitives.ReadInt32BigEndian(Order(buffer, index, 4));
        }

        public ulong TransUInt64(byte[] buffer, int index)
        {
            return BinaryPrimitives.ReadUInt64BigEndian(Order(buffer, index, 8));
        }

        public long TransInt64(byte[] buffer, int index)
        {
            return BinaryPrimitives.ReadInt64BigEndian(Order(buffer, index, 8));
        }

        public float TransSingle(byte[] buffer, int index)
        {
            return BinaryPrimitives.ReadSingleBigEndian(Order(buffer, index, 4));
        }

        public double TransDouble(byte[] buffer, int index)
        {
            return BinaryPrimitives.ReadDoubleBigEndian(Order(buffer, index, 8));
        }

        public byte[] TransByte(bool value)
        {
            return new byte[] { (byte)(value ? 1 : 0) };
        }

        public byte[] TransByte(byte value)
        {
            return new byte[] { value };
        }

        public byte[] TransByte(sbyte value)
        {
            // The cast keeps the two's-complement bits, so -1 becomes 0xFF.
            return new byte[] { (byte)value };
        }

        public byte[] TransByte(short value)
        {
            var b = new byte[2];
            BinaryPrimitives.WriteInt16BigEndian(b, value);
            // Big-endian bytes pass through Order into device order; under CDAB, int 0x01020304
            // becomes 03 04 01 02.
            return Order(b, 0, 2);
        }

        public byte[] TransByte(ushort value)
        {
            var b = new byte[2];
            BinaryPrimitives.WriteUInt16BigEndian(b, value);
            return Order(b, 0, 2);
        }

        public byte[] TransByte(int value)
        {
            var b = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(b, value);
            return Order(b, 0, 4);
        }

        public byte[] TransByte(uint value)
        {
            var b = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(b, value);
            return Order(b, 0, 4);
        }

        public byte[] TransByte(long value)
        {
            var b = new byte[8];
            BinaryPrimitives.WriteInt64BigEndian(b, value);
            return Order(b, 0, 8);
        }

        public byte[] TransByte(ulong value)
        {
            var b = new byte[8];
            BinaryPrimitives.WriteUInt64BigEndian(b, value);
            return Order(b, 0, 8);
        }

        public byte[] TransByte(float value)
        {
            var b = new byte[4];
            BinaryPrimitives.WriteSingleBigEndian(b, value);
            return Order(b, 0, 4);
        }

        public byte[] TransByte(double value)
        {
            var b = new byte[8];
            BinaryPrimitives.WriteDoubleBigEndian(b, value);
            return Order(b, 0, 8);
        }
    }

    /// <summary>
    /// Modbus 客户端带的转换：寄存器按设备的 DataFormat 排列
    /// </summary>
    public class ReverseWordTransform : ByteTransformBase
    {
        /// <summary>
        /// This fixes ABCD only at construction; DataFormat can still be set afterwards.
        /// </summary>
        public ReverseWordTransform() : base(DataFormat.ABCD)
        {
        }
    }
}
