/*
 * Sends a fixed eight-byte command over a serial port to pick one of three alarm sounds. A new
 * port is opened for each write, using the settings of the SerialChannel that Run stored. Run must
 * therefore be called before AsyncWriteValue. Reading yields no values.
 */
using System;
using Ixvino.IMR.Helper;
using RJCP.IO.Ports;
using System.Threading;





namespace Ixvino.IMR.Protocol
{
    public class AlarmLightProtocol : IProtocol
    {
        public Guid ChannelPK { get; set; }



        public SerialChannel Channel;

        /// <summary>
        /// Stores the channel, then blocks the calling thread until the token is cancelled; if the
        /// channel is not a SerialChannel, Channel becomes null.
        /// </summary>
        public void Run(Channel channel, CancellationTokenSource canceltoken) { Channel = channel as SerialChannel; canceltoken.Token.WaitHandle.WaitOne(); }

        public void AsyncReadValue()
        {

        }
        public void AsyncWriteValue(string[] stagnames, object[] ovalues, object serveroperationcontext)
        {
            // Only the first tag name decides the command; ovalues and the context are not used.
            string stagname = stagnames[0];
            // Byte 6 selects the sound and stays 0x01 for sound1 or for any name matching none of
            // the checks.
            byte[] curCommand = new byte[] { 0X7E, 0XFF, 0X06, 0X03, 0X00, 0X00, 0X01, 0XEF };

            // Names are tested in order, so "sound12" contains "sound1" and sends 0x01.
            if (stagname.Contains("sound1"))
            {
            }
            else if (stagname.Contains("sound2"))
            {
                curCommand[6] = 0x02;
            }
            else if (stagname.Contains("sound3"))
            {
                curCommand[6] = 0x03;
            }

            using RJCP.IO.Ports.SerialPortStream sp = new RJCP.IO.Ports.SerialPortStream();
            switch (this.Channel.SPARITY)
            {
                case ParityEnum.None: sp.Parity = RJCP.IO.Ports.Parity.None; break;
                case ParityEnum.Even: sp.Parity = RJCP.IO.Ports.Parity.Even; break;
                case ParityEnum.Odd: sp.Parity = RJCP.IO.Ports.Parity.Odd; break;
                case ParityEnum.Space: sp.Parity = RJCP.IO.Ports.Parity.Space; break;
                case ParityEnum.Mark: sp.Parity = RJCP.IO.Ports.Parity.Mark; break;

            }
            switch (this.Channel.NSTOPBITS)
            {
                // StopBitsEnum.None falls back to one stop bit.
                case StopBitsEnum.None: sp.StopBits = RJCP.IO.Ports.StopBits.One; break;
                case StopBitsEnum.One: sp.StopBits = RJCP.IO.Ports.StopBits.One; break;
                case StopBitsEnum.OnePointFive: sp.StopBits = RJCP.IO.Ports.StopBits.One5; break;
                case StopBitsEnum.Two: sp.StopBits = RJCP.IO.Ports.StopBits.Two; break;
            }
            sp.BaudRate = this.Channel.NBAUD;
            sp.DataBits = this.Channel.NDATABITS;
            sp.PortName = this.Channel.SCOMMNO;
            try
            {
                // The port is opened, written and closed on every call, so nothing stays open
                // between writes.
                sp.Open();
                sp.Write(new ReadOnlySpan<byte>(curCommand));

                sp.Close();
                // Logs the command as hyphenated hex, for example 7E-FF-06-03-00-00-02-EF for
                // sound2.
                LogHelper.Info("AlarmLightProtocol=================>给报警灯发送的命令" + BitConverter.ToString(curCommand));
            }
            catch (Exception ex)
            {
                // An open or write failure is only logged, and the caller sees no exception.
                LogHelper.Info("AlarmLightProtocol=================>写入失败", ex.Message);
            }
        }


        public event PDataValueChanged ValueChanged;
        public event PDataWriteComplete WriteComplete;
        public event PDataReadComplete ReadComplete;
        public event PDataAlived Alived;




        public void Dispose() { }


        public PData[] GetValue()
        {
            return null;
        }

    }
}
