/*
 * Polls devices over a serial port by sending each data item's address as a UTF-8 line and taking
 * whatever bytes come back as that item's value. Run accepts only a LongTengSerialChannel;
 * RunSerial configures the shared port from the channel settings, and RunSerialDevice then opens
 * it and reads every device in turn until cancellation. A read error closes the port and sends
 * control back to reopen it. Results reach callers through the Alived and ValueChanged events
 * rather than through GetValue.
 */
using RJCP.IO.Ports;
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace Ixvino.IMR.Protocol
{
    public class LongTengProtocol : IProtocol
    {
        /// <summary>
        /// Created in RunSerial and shared by the read loop and Dispose; it stays null until Run
        /// reaches a serial channel, which is why Dispose closes it with a null-conditional call.
        /// </summary>
        private SerialPortStream SerialPort;

        /// <summary>
        /// Raised only when a new reply string differs from the item's stored value, while Alived
        /// is raised after every completed read.
        /// </summary>
        public event PDataValueChanged ValueChanged;
        public event PDataWriteComplete WriteComplete;
        public event PDataReadComplete ReadComplete;
        public event PDataAlived Alived;

        public Guid ChannelPK { get; set; }

        public void AsyncReadValue() { }
        public void AsyncWriteValue(string[] stagnames, object[] ovalues, object serveroperationcontext) { }

        /// <summary>
        /// 释放协议占用资源
        /// </summary>
        public void Dispose() { SerialPort?.Close(); }

        /// <summary>
        /// 此协议只能通过上报的方式获取数据
        /// </summary>
        /// <returns></returns>
        public PData[] GetValue()
        {
            return null;
        }

        /// <summary>
        /// 长腾协议实现
        /// </summary>                
        public void Run(Channel channel, CancellationTokenSource canceltoken)
        {
            try
            {
                // A null channel fails this type test and then throws from GetType, so it is
                // logged and rethrown like an unsupported channel type.
                if (channel is LongTengSerialChannel)
                {
                    RunSerial(channel as LongTengSerialChannel, canceltoken);
                }
                else
                {
                    throw new Exception("不支持 " + channel.GetType().ToString() + " 类型的通道");
                }
            }
            catch (Exception e)
            {
                // Run both logs the error and passes it on to the caller.
                LogHelper.Error(e, e.Message);
                throw e;
            }
        }
        
        private void RunSerial(LongTengSerialChannel channel, CancellationTokenSource cancelToken)
        {
            LogHelper.Debug("LongTeng开始初始化串口对象");
            // Port names are only printed; the port actually opened comes from channel.SCOMMNO.
            string[] ArrayPortName = SerialPortStream.GetPortNames();
            Console.WriteLine("Computer has " + ArrayPortName.Length + " Serial ports");
            foreach (string portName in ArrayPortName)
            {
                Console.WriteLine(portName);
            }

            SerialPort = new SerialPortStream();
            // A parity value outside these five cases leaves the port's default parity in place.
            switch (channel.SPARITY)
            {
                case ParityEnum.Even:
                    SerialPort.Parity = Parity.Even;
                    break;
                case ParityEnum.Mark:
                    SerialPort.Parity = Parity.Mark;
                    break;
                case ParityEnum.None:
                    SerialPort.Parity = Parity.None;
                    break;
                case ParityEnum.Odd:
                    SerialPort.Parity = Parity.Odd;
                    break;
                case ParityEnum.Space:
                    SerialPort.Parity = Parity.Space;
                    break;
            }
            switch (channel.NSTOPBITS)
            {
                // StopBitsEnum.None is mapped to one stop bit, the same as One.
                case StopBitsEnum.None:
                    SerialPort.StopBits = StopBits.One;
                    break;
                case StopBitsEnum.One:
                    SerialPort.StopBits = StopBits.One;
                    break;
                case StopBitsEnum.OnePointFive:
                    SerialPort.StopBits = StopBits.One5;
                    break;
                case StopBitsEnum.Two:
                    SerialPort.StopBits = StopBits.Two;
                    break;
            }
            SerialPort.BaudRate = channel.NBAUD;
            SerialPort.DataBits = channel.NDATABITS;
            SerialPort.PortName = channel.SCOMMNO;

            // All port settings are assigned before RunSerialDevice opens the port, and this call
            // blocks until cancellation.
            RunSerialDevice(channel, channel.RetryTime, channel.SetNullValueWhenError, cancelToken);
        }

        private void RunSerialDevice(LongTengSerialChannel channel, int retryTime, bool setNullValueWhenError, CancellationTokenSource cancelToken)
        {
            // Each pass tries to open the port; if that fails, every device is marked 通讯异常, the
            // loop waits RECONNECTIONTIMESLOT milliseconds and tries again.
            while (!cancelToken.IsCancellationRequested)
            {
                try
                {
                    SerialPort.Open();
                    LogHelper.Info("LongTeng协议" + channel.SCOMMNO + "串口已打开");
                }
                catch (Exception e)
                {
                    LogHelper.Error(e.Message);
                    LogHelper.Error("LongTeng协议串口连接异常!" + channel.RECONNECTIONTIMESLOT + "毫秒后重新连接...");
                    foreach (var device in channel.Devices)
                    {
                        var mdevice = (LongTengDevice)device;
                        mdevice?.ChangeState(false, DeviceStateCode.通讯异常);
                    }
                    Thread.Sleep(channel.RECONNECTIONTIMESLOT);
                    continue;
                }
                // Tells a read failure, which must reopen the port, apart from an exit caused by
                // cancellation, which returns.
                var reconnect = false;
                while (!cancelToken.IsCancellationRequested)
                {
                    try
                    {
                        foreach (var device in channel.Devices)
                        {
                            // Paces each device to DelayMS: with DelayMS 1000 and a read taking
                            // 300 ms, the loop sleeps 700 ms; a read longer than DelayMS gets no
                            // sleep. Each data item costs at least one 200 ms wait inside
                            // ReadSerialPort.
                            var RecordingStartTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                            var mdevice = (LongTengDevice)device;
                            // Passing false for awaitData means a reply must start arriving within
                            // the first 200 ms wait or the item's value becomes empty.
                            ReadSerialPort(mdevice, mdevice.Datas.ToArray(), false);
                            // A device is marked normal once all its items were read without an
                            // exception.
                            mdevice?.ChangeState(true, DeviceStateCode.正常);
                            var RecordingEndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                            var RunningTimeMs = RecordingEndTime - RecordingStartTime;
                            if (RunningTimeMs < mdevice.DelayMS)
                            {
                                Thread.Sleep((int)(mdevice.DelayMS - RunningTimeMs));
                            }
                        }
                    }
                    catch (Exception er)
                    {
                        // Any exception from any device ends the whole polling pass; the port is
                        // closed after NREADTIMEOUT milliseconds and the outer loop reopens it.
                        LogHelper.Error(er.Message);
                        LogHelper.Error("LongTeng协议串口读取数据异常!");
                        Thread.Sleep(channel.NREADTIMEOUT);
                        SerialPort.Close();
                        reconnect = true;
                        break;
                    }
                }
                if (!reconnect)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// 读取设备各数据项的值
        /// </summary>
        /// <param name="mdevice"></param>
        /// <param name="pData"></param>
        /// <param name="awaitData"></param>
        private void ReadSerialPort(LongTengDevice mdevice, PData[] pData, bool awaitData)
        {
            switch (mdevice.longTengReadFunctionCode)
            {
                // For each data item, the address plus CRLF is written as UTF-8 and the reply is
                // gathered before moving to the next item.
                case LongTengReadFunctionCodeEnum.主动://按utf-8编码字符串
                    for (int i = 0; i < mdevice.Datas.Count; i++)
                    {
                        var ValueChange = false;
                        var data = mdevice.Datas[i];

                        var address = Encoding.UTF8.GetBytes(data.Address + "\r\n");
                        SerialPort.Write(address, 0, address.Length);
                        // Each Read fills at most 2048 bytes; the memory stream joins the chunks
                        // of one reply.
                        var ResponsePacketData = new byte[2048];
                        var ReadDataMemoryBlock = new MemoryStream();
                        var ReadDataTime = DateTime.Now;
                        // Every 200 ms the port is checked. With nothing pending, data already
                        // received means the reply is complete; otherwise awaitData decides
                        // whether to keep waiting. The 5000 ms timeout can only be reached when
                        // awaitData is true, because with false an empty first check ends the loop
                        // at once.
                        while (true)
                        {
                            Thread.Sleep(200);
                            try
                            {
                                if (SerialPort.BytesToRead < 1)
                                {
                                    //超时5秒，退出当前接收。
                                    if ((DateTime.Now - ReadDataTime).TotalMilliseconds > 5000)
                                    {
                                        LogHelper.Info("LongTeng协议串口读取超时");
                                        ReadDataMemoryBlock.Dispose();
                                        break;
                                    }
                                    else
                                    {
                                        if (ReadDataMemoryBlock.Length > 0)
                                        {
                                            break;
                                        }
                                        else if (awaitData)
                                        {
                                            continue;
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                }
                                // Takes whatever is available now; the loop then waits again in
                                // case more of the reply is still coming.
                                var readLen = SerialPort.Read(ResponsePacketData, 0, ResponsePacketData.Length);
                                ReadDataMemoryBlock.Write(ResponsePacketData, 0, readLen);
                            }
                            catch (Exception er)
                            {
                                // The exception is rethrown so RunSerialDevice closes and reopens
                                // the port.
                                ReadDataMemoryBlock.Dispose();
                                LogHelper.Error(er);
                                throw;
                            }
                        }
                        var ResponsePacket = ReadDataMemoryBlock.ToArray();
                        ReadDataMemoryBlock.Dispose();
                        // The whole reply, including any line ending the device sends, becomes the
                        // value. An empty reply gives an empty string that is still marked GOOD.
                        var valueString = Encoding.UTF8.GetString(ResponsePacket);
                        ValueChange = !Equals(valueString, data.Value);
                        data.Value = valueString;
                        data.RawValue = ResponsePacket;
                        data.Quality = ReturnQualityEnum.GOOD;
                        data.Timestamp = DateTime.Now;
                        // If a device answers "12.5" twice in a row, the second read raises only
                        // Alived, since ValueChange is false.
                        Alived?.Invoke(data);
                        if (ValueChange)
                        {
                            ValueChanged?.Invoke(data);
                        }
                    }
                    break;
                case LongTengReadFunctionCodeEnum.被动://按十六进制返回uint32
                    break;
            }
        }
    }
}
