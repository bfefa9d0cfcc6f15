/*
 * Builds, frames, receives and checks Modbus messages. A caller builds a PDU with Request or
 * WriteRegistersRequest. Pack adds the station and the Tcp, Rtu or Ascii envelope. Receive reads
 * one envelope from a stream, verifies it and returns station plus PDU. Check then matches the
 * reply PDU against the request. ModbusMasterBase joins these through the abstract Exchange, so
 * each public read or write returns an OperateResult and never throws.
 */
using System;
using System.IO;
using System.Text;

namespace Ixvino.IMR.DataService
{
    /// <summary>
    /// Modbus 报文的传输格式：Tcp 为 MBAP 头，Rtu 为 站号+PDU+CRC-16，Ascii 为 ':' 加 十六进制(站号+PDU+LRC) 加 CRLF
    /// </summary>
    public enum ModbusFraming
    {
        Tcp,
        Rtu,
        Ascii
    }

    /// <summary>
    /// Modbus 请求、应答及其报文，TCP 与串口客户端共用。
    /// 地址为从 0 起的十进制；读取时前缀 "x=N;" 选功能码 N
    /// </summary>
    public static class ModbusFrame
    {
        /// <summary>
        /// CRC-16/MODBUS（多项式 0xA001 反序，初值 0xFFFF），低字节先发
        /// </summary>
        public static ushort Crc16(byte[] data, int offset, int count)
        {
            // Each byte is XORed into the low end and shifted out bit by bit; a set low bit feeds
            // back the reflected polynomial.
            ushort crc = 0xFFFF;
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= data[i];
                for (int k = 0; k < 8; k++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            return crc;
        }

        /// <summary>
        /// LRC：字节和的补码
        /// </summary>
        public static byte Lrc(byte[] data, int offset, int count)
        {
            // Byte addition wraps modulo 256.
            byte sum = 0;
            for (int i = offset; i < offset + count; i++)
            {
                sum += data[i];
            }
            // Negating makes the sum plus the LRC zero modulo 256; bytes 01 03 sum to 4, so the
            // LRC is 0xFC.
            return (byte)(-sum);
        }

        /// <summary>
        /// 解析地址，"x=N;" 前缀改写功能码
        /// </summary>
        public static ushort ParseAddress(string address, ref byte function)
        {
            // Parts are taken in order, and the first non-empty part that is not a prefix is
            // returned. So "x=4;100" reads input registers at 100, while "100;x=4" returns 100
            // before the prefix is seen.
            foreach (var part in address.Split(';'))
            {
                // The prefix is matched untrimmed, so " x=4" falls through and fails to parse as
                // an address.
                if (part.StartsWith("x="))
                {
                    function = byte.Parse(part.Substring(2));
                }
                else if (part.Trim().Length > 0)
                {
                    return ushort.Parse(part.Trim());
                }
            }
            throw new FormatException("地址为空: " + address);
        }

        /// <summary>
        /// 功能码、地址、一个 16 位值组成的请求 PDU
        /// </summary>
        public static byte[] Request(byte function, ushort address, ushort value)
        {
            // All fields are big-endian; function 3, address 100, count 2 gives 03 00 64 00 02.
            return new byte[] { function, (byte)(address >> 8), (byte)address, (byte)(value >> 8), (byte)value };
        }

        /// <summary>
        /// 写多个保持寄存器（16）的请求 PDU
        /// </summary>
        public static byte[] WriteRegistersRequest(ushort address, byte[] values)
        {
            var pdu = new byte[6 + values.Length];
            pdu[0] = 0x10;
            pdu[1] = (byte)(address >> 8);
            pdu[2] = (byte)address;
            // The register count is the byte length halved, so 4 value bytes give count 2 and byte
            // count 4.
            pdu[3] = (byte)(values.Length / 2 >> 8);
            pdu[4] = (byte)(values.Length / 2);
            pdu[5] = (byte)values.Length;
            Array.Copy(values, 0, pdu, 6, values.Length);
            return pdu;
        }

        /// <summary>
        /// 按传输格式把站号和 PDU 组成报文
        /// </summary>
        public static byte[] Pack(ModbusFraming framing, ushort transaction, byte station, byte[] pdu)
        {
            // The station byte is put in front of the PDU for every framing.
            var adu = new byte[pdu.Length + 1];
            adu[0] = station;
            Array.Copy(pdu, 0, adu, 1, pdu.Length);
            switch (framing)
            {
                case ModbusFraming.Tcp:
                    var tcp = new byte[adu.Length + 6];
                    // Bytes 2 and 3, the protocol id, stay zero.
                    tcp[0] = (byte)(transaction >> 8);
                    tcp[1] = (byte)transaction;
                    // The length counts the station plus the PDU, so a 5-byte PDU gives length 6
                    // and a 12-byte frame.
                    tcp[4] = (byte)(adu.Length >> 8);
                    tcp[5] = (byte)adu.Length;
                    Array.Copy(adu, 0, tcp, 6, adu.Length);
                    return tcp;
                case ModbusFraming.Rtu:
                    var rtu = new byte[adu.Length + 2];
                    Array.Copy(adu, rtu, adu.Length);
                    var crc = Crc16(adu, 0, adu.Length);
                    // The CRC is computed over station and PDU and appended low byte first.
                    rtu[adu.Length] = (byte)crc;
                    rtu[adu.Length + 1] = (byte)(crc >> 8);
                    return rtu;
                default:
                    var text = new StringBuilder(":");
                    foreach (var b in adu)
                    {
                        // Each byte becomes two uppercase hex digits, and the LRC is taken over
                        // the raw bytes, not over the text.
                        text.Append(b.ToString("X2"));
                    }
                    text.Append(Lrc(adu, 0, adu.Length).ToString("X2")).Append("\r\n");
                    return Encoding.ASCII.GetBytes(text.ToString());
            }
        }

        /// <summary>
        /// 读一帧，校验后返回 站号+PDU；Tcp 时 transaction 为 MBAP 事务号。
        /// request 为 true 时等主站请求，为 false 时等从站应答，决定 RTU 的帧长
        /// </summary>
        public static byte[] Receive(ModbusFraming framing, Stream stream, bool request, out ushort transaction)
        {
            transaction = 0;
            switch (framing)
            {
                case ModbusFraming.Tcp:
                    {
                        var head = ReadExact(stream, 6);
                        transaction = (ushort)(head[0] << 8 | head[1]);
                        // The remaining byte count comes from the MBAP length field, so the result
                        // starts with the unit id.
                        return ReadExact(stream, head[4] << 8 | head[5]);
                    }
                case ModbusFraming.Rtu:
                    {
                        // The third byte is enough to size every RTU frame handled here, since the
                        // length cannot be known from a stream without a gap in time.
                        var head = ReadExact(stream, 3);
                        int fc = head[1], total;
                        if (!request && (fc & 0x80) != 0)
                        {
                            // Exception reply: station, function|0x80, code and two CRC bytes.
                            total = 5;
                        }
                        else if (!request && fc <= 4)
                        {
                            // Replies to functions 1 to 4 carry a byte count in head[2]; for two
                            // registers that is 4, so the frame is 9 bytes.
                            total = 5 + head[2];
                        }
                        else if (request && (fc == 15 || fc == 16))
                        {
                            // Requests 15 and 16 have address and quantity before their byte
                            // count, which becomes head[6] once 7 bytes are in hand.
                            head = Concat(head, ReadExact(stream, 4));
                            total = 9 + head[6];
                        }
                        else
                        {
                            // Any other frame is a fixed station, function, four bytes and CRC,
                            // which covers read requests and the echo replies to writes.
                            total = 8;
                        }
                        var frame = Concat(head, ReadExact(stream, total - head.Length));
                        // The CRC is recomputed over everything except the two trailing bytes and
                        // compared low byte first, matching Pack.
                        var crc = Crc16(frame, 0, total - 2);
                        if (frame[total - 2] != (byte)crc || frame[total - 1] != (byte)(crc >> 8))
                        {
                            throw new InvalidDataException("CRC校验失败");
                        }
                        return frame.AsSpan(0, total - 2).ToArray();
                    }
                default:
                    {
                        int c;
                        // Bytes before the ':' start mark are discarded.
                        while ((c = stream.ReadByte()) != ':')
                        {
                            if (c < 0)
                            {
                                throw new EndOfStreamException();
                            }
                        }
                        var text = new StringBuilder();
                        while ((c = stream.ReadByte()) != '\n')
                        {
                            if (c < 0)
                            {
                                throw new EndOfStreamException();
                            }
                            if (c != '\r')
                            {
                                text.Append((char)c);
                            }
                        }
                        // FromHexString throws on an odd digit count or a non-hex character.
                        var frame = Convert.FromHexString(text.ToString());
                        // At least station, one PDU byte and the LRC are required.
                        if (frame.Length < 3 || Lrc(frame, 0, frame.Length - 1) != frame[frame.Length - 1])
                        {
                            throw new InvalidDataException("LRC校验失败");
                        }
                        return frame.AsSpan(0, frame.Length - 1).ToArray();
                    }
            }
        }

        /// <summary>
        /// 按请求检查应答 PDU：异常应答（功能码 | 0x80）为失败
        /// </summary>
        public static OperateResult<byte[]> Check(byte[] request, byte[] response)
        {
            // An exception reply gives a failure whose ErrorCode is the Modbus exception code.
            if (response.Length >= 2 && response[0] == (request[0] | 0x80))
            {
                return new OperateResult<byte[]>("Modbus异常码 " + response[1]) { ErrorCode = response[1] };
            }
            if (response.Length < 2 || response[0] != request[0])
            {
                return new OperateResult<byte[]>("功能码不符");
            }
            // On success the whole PDU comes back, function code and byte count included.
            return OperateResult<byte[]>.Ok(response);
        }

        private static byte[] ReadExact(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int got = 0, n; got < count; got += n)
            {
                // Stream.Read may return fewer bytes than asked for, so the loop repeats; 0 means
                // the peer closed.
                if ((n = stream.Read(buffer, got, count - got)) <= 0)
                {
                    throw new EndOfStreamException("连接已断开");
                }
            }
            return buffer;
        }

        private static byte[] Concat(byte[] a, byte[] b)
        {
            var result = new byte[a.Length + b.Length];
            Array.Copy(a, result, a.Length);
            Array.Copy(b, 0, result, a.Length, b.Length);
            return result;
        }
    }

    /// <summary>
    /// 一次交换（发出 PDU，收回 PDU）之上的 Modbus 主站请求，各种传输共用
    /// </summary>
    public abstract class ModbusMasterBase
    {
        /// <summary>
        /// Station defaults to 1 and is the target of every Exchange.
        /// </summary>
        public byte Station { get; set; } = 1;

        /// <summary>
        /// 向 Station 发一个请求 PDU 并返回应答 PDU；传输出错时抛出异常
        /// </summary>
        protected abstract byte[] Exchange(byte[] pdu);

        private OperateResult<byte[]> Send(byte[] pdu)
        {
            try
            {
                return ModbusFrame.Check(pdu, Exchange(pdu));
            }
            catch (Exception ex)
            {
                // Transport exceptions from Exchange become failed results carrying only the
                // message.
                return new OperateResult<byte[]>(ex.Message);
            }
        }

        protected OperateResult<bool[]> ReadBits(string address, ushort length, byte function)
        {
            try
            {
                // The "x=N;" prefix can replace the default function code here, for example to
                // read discrete inputs through ReadCoil.
                var start = ModbusFrame.ParseAddress(address, ref function);
                var response = Send(ModbusFrame.Request(function, start, length));
                if (!response.IsSuccess)
                {
                    return new OperateResult<bool[]>(response.Message) { ErrorCode = response.ErrorCode };
                }
                var bits = new bool[length];
                for (int i = 0; i < length; i++)
                {
                    // The reply is function, byte count, then packed bits, lowest bit first; bit 9
                    // is bit 1 of Content[3]. A reply that is too short throws, and the catch
                    // turns that into a failure.
                    bits[i] = (response.Content[2 + i / 8] & (1 << (i % 8))) != 0;
                }
                return OperateResult<bool[]>.Ok(bits);
            }
            catch (Exception ex)
            {
                return new OperateResult<bool[]>(ex.Message);
            }
        }

        protected OperateResult<byte[]> ReadRegisters(string address, ushort length, byte function)
        {
            try
            {
                var start = ModbusFrame.ParseAddress(address, ref function);
                var response = Send(ModbusFrame.Request(function, start, length));
                if (!response.IsSuccess)
                {
                    return response;
                }
                // The byte count is a single byte, so a length above 127 registers can never pass
                // this check.
                if (response.Content[1] != length * 2 || response.Content.Length < 2 + length * 2)
                {
                    return new OperateResult<byte[]>("返回长度不符");
                }
                // Only the register bytes are returned, still in the device's byte order.
                return OperateResult<byte[]>.Ok(response.Content.AsSpan(2, length * 2).ToArray());
            }
            catch (Exception ex)
            {
                return new OperateResult<byte[]>(ex.Message);
            }
        }

        private OperateResult Execute(string address, Func<ushort, byte[]> request)
        {
            try
            {
                // Write requests fix their own function code, so a prefix only changes this local
                // value and has no effect.
                byte function = 0;
                var response = Send(request(ModbusFrame.ParseAddress(address, ref function)));
                return response.IsSuccess ? OperateResult.Ok() : response;
            }
            catch (Exception ex)
            {
                return new OperateResult(ex.Message);
            }
        }

        /// <summary>
        /// 读线圈（01）
        /// </summary>
        public OperateResult<bool[]> ReadCoil(string address, ushort length)
        {
            return ReadBits(address, length, 1);
        }

        /// <summary>
        /// 读离散输入（02）
        /// </summary>
        public OperateResult<bool[]> ReadDiscrete(string address, ushort length)
        {
            return ReadBits(address, length, 2);
        }

        /// <summary>
        /// 读保持寄存器（03），前缀 "x=4;" 时读输入寄存器（04）：length 个寄存器，每个 2 字节，按线路顺序
        /// </summary>
        public OperateResult<byte[]> Read(string address, ushort length)
        {
            return ReadRegisters(address, length, 3);
        }

        /// <summary>
        /// 写单个线圈（05）
        /// </summary>
        public OperateResult WriteCoil(string address, bool value)
        {
            // Modbus encodes coil on as 0xFF00 and off as 0.
            return Execute(address, start => ModbusFrame.Request(5, start, (ushort)(value ? 0xFF00 : 0)));
        }

        /// <summary>
        /// 写单个保持寄存器（06）
        /// </summary>
        public OperateResult WriteOneRegister(string address, byte high, byte low)
        {
            return Execute(address, start => ModbusFrame.Request(6, start, (ushort)(high << 8 | low)));
        }

        /// <summary>
        /// 写多个保持寄存器（16），共 value.Length / 2 个
        /// </summary>
        public OperateResult Write(string address, byte[] value)
        {
            return Execute(address, start => ModbusFrame.WriteRegistersRequest(start, value));
        }
    }
}
