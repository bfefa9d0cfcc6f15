using System;
using RJCP.IO.Ports;

namespace Ixvino.IMR.DataService.Serial
{
    /// <summary>
    /// A Modbus master on a serial port (RJCP SerialPortStream); the framing is the subclass's.
    /// </summary>
    public abstract class SerialDeviceBase<TTransform> : ModbusMasterBase where TTransform : ByteTransform, new()
    {
        private readonly SerialPortStream sp = new SerialPortStream();
        private readonly object sync = new object();
        protected abstract ModbusFraming Framing { get; }

        public int BaudRate { get => sp.BaudRate; set => sp.BaudRate = value; }
        public int DataBits { get => sp.DataBits; set => sp.DataBits = value; }
        public Parity Parity { get => sp.Parity; set => sp.Parity = value; }
        public StopBits StopBits { get => sp.StopBits; set => sp.StopBits = value; }

        /// <summary>Port name, reply timeout in ms (1000 when not above 0) and the pause in ms between polls.</summary>
        public void SerialPortInni(string portName, int receiveTimeout, int sleepTime)
        {
            if (sp.IsOpen) sp.Close();
            sp.PortName = portName;
            sp.ReadTimeout = receiveTimeout > 0 ? receiveTimeout : 1000;
        }

        /// <summary>Opens the port; throws when it cannot.</summary>
        public void Open()
        {
            if (!sp.IsOpen) sp.Open();
        }

        protected override byte[] Exchange(byte[] pdu)
        {
            lock (sync)
            {
                sp.DiscardInBuffer();
                var frame = ModbusFrame.Pack(Framing, 0, Station, pdu);
                sp.Write(frame, 0, frame.Length);
                var adu = ModbusFrame.Receive(Framing, sp, false, out _);
                if (adu[0] != Station) throw new InvalidOperationException("站号不符");
                return adu.AsSpan(1).ToArray();
            }
        }
    }

    /// <summary>Modbus RTU (CRC-16) on a serial port.</summary>
    public class ModbusRtu : SerialDeviceBase<ReverseWordTransform>
    {
        protected override ModbusFraming Framing => ModbusFraming.Rtu;

        /// <summary>FC06 with a 16-bit value.</summary>
        public OperateResult WriteOneRegister(string address, short value) => WriteOneRegister(address, (byte)(value >> 8), (byte)value);
    }

    /// <summary>Modbus ASCII (LRC) on a serial port.</summary>
    public class ModbusAscii : ModbusRtu
    {
        protected override ModbusFraming Framing => ModbusFraming.Ascii;
    }
}
