using System;
using System.Buffers.Binary;

namespace Ixvino.IMR.DataService
{
    /// <summary>
    /// Turns values into the bytes a device stores and back, in the byte order DataFormat names.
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
    /// Byte orders, A being the most significant byte. 2 bytes: ABCD and CDAB keep AB, BADC and DCBA give BA.
    /// 4 bytes: ABCD, BADC (bytes swapped in each word), CDAB (words swapped), DCBA (all reversed).
    /// 8 bytes: ABCDEFGH, BADCFEHG, GHEFCDAB, HGFEDCBA. HL is ABCD and LHBA is DCBA.
    /// </summary>
    public class ByteTransformBase : ByteTransform
    {
        public DataFormat DataFormat { get; set; }

        public ByteTransformBase(DataFormat dataFormat) { DataFormat = dataFormat; }

        /// <summary>
        /// Copies length bytes at index from device order into big-endian order; every order is its own inverse.
        /// </summary>
        private byte[] Order(byte[] buffer, int index, int length)
        {
            var b = new byte[length];
            Array.Copy(buffer, index, b, 0, length);
            var swapBytes = DataFormat == DataFormat.BADC || DataFormat == DataFormat.DCBA || DataFormat == DataFormat.LHBA;
            var swapWords = DataFormat == DataFormat.CDAB || DataFormat == DataFormat.DCBA || DataFormat == DataFormat.LHBA;
            if (swapWords && length > 2)
            {
                var w = new byte[length];
                for (int i = 0; i < length; i += 2)
                {
                    w[length - 2 - i] = b[i];
                    w[length - 1 - i] = b[i + 1];
                }
                b = w;
            }
            if (swapBytes)
            {
                for (int i = 0; i + 1 < length; i += 2)
                    (b[i], b[i + 1]) = (b[i + 1], b[i]);
            }
            return b;
        }

        /// <summary>
        /// length bytes give length*8 bools; within each 16-bit register element k is bit k of its value.
        /// </summary>
        public bool[] TransBool(byte[] buffer, int index, int length)
        {
            var result = new bool[length * 8];
            for (int i = 0; i < length; i += 2)
            {
                int value = i + 1 < length ? TransUInt16(buffer, index + i) : buffer[index + i];
                for (int k = 0; k < 16 && i * 8 + k < result.Length; k++)
                    result[i * 8 + k] = (value & (1 << k)) != 0;
            }
            return result;
        }

        public ushort TransUInt16(byte[] buffer, int index) => BinaryPrimitives.ReadUInt16BigEndian(Order(buffer, index, 2));
        public short TransInt16(byte[] buffer, int index) => BinaryPrimitives.ReadInt16BigEndian(Order(buffer, index, 2));
        public uint TransUInt32(byte[] buffer, int index) => BinaryPrimitives.ReadUInt32BigEndian(Order(buffer, index, 4));
        public int TransInt32(byte[] buffer, int index) => BinaryPrimitives.ReadInt32BigEndian(Order(buffer, index, 4));
        public ulong TransUInt64(byte[] buffer, int index) => BinaryPrimitives.ReadUInt64BigEndian(Order(buffer, index, 8));
        public long TransInt64(byte[] buffer, int index) => BinaryPrimitives.ReadInt64BigEndian(Order(buffer, index, 8));
        public float TransSingle(byte[] buffer, int index) => BinaryPrimitives.ReadSingleBigEndian(Order(buffer, index, 4));
        public double TransDouble(byte[] buffer, int index) => BinaryPrimitives.ReadDoubleBigEndian(Order(buffer, index, 8));

        public byte[] TransByte(bool value) => new byte[] { (byte)(value ? 1 : 0) };
        public byte[] TransByte(byte value) => new byte[] { value };
        public byte[] TransByte(sbyte value) => new byte[] { (byte)value };
        public byte[] TransByte(short value) { var b = new byte[2]; BinaryPrimitives.WriteInt16BigEndian(b, value); return Order(b, 0, 2); }
        public byte[] TransByte(ushort value) { var b = new byte[2]; BinaryPrimitives.WriteUInt16BigEndian(b, value); return Order(b, 0, 2); }
        public byte[] TransByte(int value) { var b = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(b, value); return Order(b, 0, 4); }
        public byte[] TransByte(uint value) { var b = new byte[4]; BinaryPrimitives.WriteUInt32BigEndian(b, value); return Order(b, 0, 4); }
        public byte[] TransByte(long value) { var b = new byte[8]; BinaryPrimitives.WriteInt64BigEndian(b, value); return Order(b, 0, 8); }
        public byte[] TransByte(ulong value) { var b = new byte[8]; BinaryPrimitives.WriteUInt64BigEndian(b, value); return Order(b, 0, 8); }
        public byte[] TransByte(float value) { var b = new byte[4]; BinaryPrimitives.WriteSingleBigEndian(b, value); return Order(b, 0, 4); }
        public byte[] TransByte(double value) { var b = new byte[8]; BinaryPrimitives.WriteDoubleBigEndian(b, value); return Order(b, 0, 8); }
    }

    /// <summary>
    /// The transform the Modbus clients carry: registers in the order the device's DataFormat gives.
    /// </summary>
    public class ReverseWordTransform : ByteTransformBase
    {
        public ReverseWordTransform() : base(DataFormat.ABCD) { }
    }
}
