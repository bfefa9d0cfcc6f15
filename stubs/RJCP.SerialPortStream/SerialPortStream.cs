// Stands in for SerialPortStream, Parity and StopBits of the package SerialPortStream (assembly RJCP.SerialPortStream,
// not served): the members the plug-ins call, handing on to a System.IO.Ports.SerialPort.
using System;
using System.IO;

namespace RJCP.IO.Ports
{
    /// <summary>
    /// 校验位
    /// </summary>
    public enum Parity
    {
        None = 0,
        Odd = 1,
        Even = 2,
        Mark = 3,
        Space = 4
    }

    /// <summary>
    /// 停止位
    /// </summary>
    public enum StopBits
    {
        One = 0,
        One5 = 1,
        Two = 2
    }

    /// <summary>
    /// 串口流：设置和读写都交给 System.IO.Ports.SerialPort
    /// </summary>
    public class SerialPortStream : Stream
    {
        private readonly System.IO.Ports.SerialPort port = new System.IO.Ports.SerialPort();

        public static string[] GetPortNames()
        {
            return System.IO.Ports.SerialPort.GetPortNames();
        }

        public string PortName
        {
            get { return port.PortName; }
            set { port.PortName = value; }
        }

        public int BaudRate
        {
            get { return port.BaudRate; }
            set { port.BaudRate = value; }
        }

        public int DataBits
        {
            get { return port.DataBits; }
            set { port.DataBits = value; }
        }

        public Parity Parity
        {
            get { return (Parity)port.Parity; }
            set { port.Parity = (System.IO.Ports.Parity)value; }
        }

        public StopBits StopBits
        {
            get
            {
                switch (port.StopBits)
                {
                    case System.IO.Ports.StopBits.OnePointFive: return StopBits.One5;
                    case System.IO.Ports.StopBits.Two: return StopBits.Two;
                    default: return StopBits.One;
                }
            }
            set
            {
                switch (value)
                {
                    case StopBits.One5: port.StopBits = System.IO.Ports.StopBits.OnePointFive; break;
                    case StopBits.Two: port.StopBits = System.IO.Ports.StopBits.Two; break;
                    default: port.StopBits = System.IO.Ports.StopBits.One; break;
                }
            }
        }

        public override int ReadTimeout
        {
            get { return port.ReadTimeout; }
            set { port.ReadTimeout = value; }
        }

        public bool IsOpen
        {
            get { return port.IsOpen; }
        }

        public int BytesToRead
        {
            get { return port.BytesToRead; }
        }

        public void Open()
        {
            port.Open();
        }

        public override void Close()
        {
            port.Close();
        }

        public void DiscardInBuffer()
        {
            port.DiscardInBuffer();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return port.Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            port.Write(buffer, offset, count);
        }

        public override bool CanRead
        {
            get { return port.IsOpen; }
        }

        public override bool CanWrite
        {
            get { return port.IsOpen; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Flush returns at once here, whereas the library's SerialPortStream blocks until its
        /// write buffer has been sent out to the port.
        /// </summary>
        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                port.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
