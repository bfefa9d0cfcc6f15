/*
 * Modbus masters on a serial line. The port settings are forwarded straight to one
 * SerialPortStream. Exchange sends one framed request and reads one reply under a lock, so
 * requests from several threads never interleave on the wire. The concrete classes differ only in
 * the framing they return, and both use ReverseWordTransform.
 */
using System;
using RJCP.IO.Ports;

namespace Ixvino.IMR.DataService.Serial
{
    /// <summary>
    /// 串口上的 Modbus 主站（RJCP SerialPortStream），报文格式由子类给出
    /// </summary>
    public abstract class SerialDeviceBase<TTransform> : ModbusMasterBase where TTransform : ByteTransform, new()
    {
        private readonly SerialPortStream sp = new SerialPortStream();
        private readonly object sync = new object();
        protected abstract ModbusFraming Framing { get; }

        public int BaudRate
        {
            get { return sp.BaudRate; }
            set { sp.BaudRate = value; }
        }

        public int DataBits
        {
            get { return sp.DataBits; }
            set { sp.DataBits = value; }
        }

        public Parity Parity
        {
            get { return sp.Parity; }
            set { sp.Parity = value; }
        }

        public StopBits StopBits
        {
            get { return sp.StopBits; }
            set { sp.StopBits = value; }
        }

        /// <summary>
        /// 串口名、应答超时（毫秒，不大于 0 时为 1000）和两次轮询间的停顿（毫秒）
        /// </summary>
        public void SerialPortInni(string portName, int receiveTimeout, int sleepTime)
        {
            // An open port is closed first so the new port name can be applied; the caller must
            // call Open again afterwards.
            if (sp.IsOpen)
            {
                sp.Close();
            }
            sp.PortName = portName;
            sp.ReadTimeout = receiveTimeout > 0 ? receiveTimeout : 1000;
        }

        /// <summary>
        /// 打开串口，打不开时抛出异常
        /// </summary>
        public void Open()
        {
            if (!sp.IsOpen)
            {
                sp.Open();
            }
        }

        /// <summary>
        /// 关闭串口
        /// </summary>
        public void Close()
        {
            sp.Close();
        }

        protected override byte[] Exchange(byte[] pdu)
        {
            lock (sync)
            {
                // Leftover bytes are dropped so they are not parsed as this request's answer, such
                // as a late reply to a timed-out request.
                sp.DiscardInBuffer();
                // Serial framings carry no transaction id, so 0 is passed.
                var frame = ModbusFrame.Pack(Framing, 0, Station, pdu);
                sp.Write(frame, 0, frame.Length);
                var adu = ModbusFrame.Receive(Framing, sp, false, out _);
                // The first ADU byte is the responding station; it is removed from the returned
                // bytes.
                if (adu[0] != Station)
                {
                    throw new InvalidOperationException("站号不符");
                }
                return adu.AsSpan(1).ToArray();
            }
        }
    }

    /// <summary>
    /// 串口上的 Modbus RTU（CRC-16）
    /// </summary>
    public class ModbusRtu : SerialDeviceBase<ReverseWordTransform>
    {
        protected override ModbusFraming Framing
        {
            get { return ModbusFraming.Rtu; }
        }

        /// <summary>
        /// 写单个保持寄存器（06），16 位值
        /// </summary>
        public OperateResult WriteOneRegister(string address, short value)
        {
            // Splits the value high byte first: -2 (0xFFFE) is sent as 0xFF, 0xFE.
            return WriteOneRegister(address, (byte)(value >> 8), (byte)value);
        }
    }

    /// <summary>
    /// 串口上的 Modbus ASCII（LRC）
    /// </summary>
    public class ModbusAscii : ModbusRtu
    {
        /// <summary>
        /// Only the framing changes; ASCII inherits WriteOneRegister and the byte transform from
        /// ModbusRtu.
        /// </summary>
        protected override ModbusFraming Framing
        {
            get { return ModbusFraming.Ascii; }
        }
    }
}
