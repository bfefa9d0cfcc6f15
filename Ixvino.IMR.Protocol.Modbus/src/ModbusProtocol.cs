/*
 * Polls Modbus field devices on one channel, either over a serial port with RTU or ASCII framing
 * or over Ethernet as Modbus TCP, RTU over TCP, ASCII over TCP, or devices that dial in to a local
 * listener. Run validates the channel, raises its delay and retry floors and hands off to the
 * serial or Ethernet path. Each path connects with retries and then loops until the cancellation
 * token fires, setting the station for each device and calling SetTypedValue once per
 * function-code group. SetTypedValue reads the grouped range, decodes each point into its PData
 * and raises ValueChanged and Alived. Values queued by AsyncWriteValue in WriteDic are sent by
 * WriteModbus, which raises WriteComplete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using Ixvino.IMR.DataService;
using Ixvino.IMR.DataService.Net;
using Ixvino.IMR.DataService.Serial;
using System.Threading;
using static System.Convert;

namespace Ixvino.IMR.Protocol
{
    /// <summary>
    /// Run keeps the channel, the cancellation source and the active client in fields, and every
    /// helper below reads them from there, so a second Run on the same instance would replace the
    /// state the first one is using.
    /// </summary>
    public class ModbusProtocol : IProtocol
    {
        /// <summary>
        /// Created in the signalled state, so the WaitOne in ReadTcpModbus returns at once unless
        /// the event has been reset; ReadTcpModbus skips the wait entirely when called with
        /// afterwrite set.
        /// </summary>
        private System.Threading.ManualResetEvent writewaiter = new System.Threading.ManualResetEvent(true);
        /// <summary>
        /// Assigned at the start of Run, before its null check, and read later by WriteModbus to
        /// choose between the serial and Ethernet clients, so writes depend on Run having been
        /// called first.
        /// </summary>
        private Channel channel;
        /// <summary>
        /// Set by Run only after the null check passes; both polling loops stop when it is
        /// cancelled, and RunSerial and ReConnection pass this field on rather than a parameter of
        /// their own.
        /// </summary>
        private CancellationTokenSource canceltoken = null;
        /// <summary>
        /// Held by ReadTcpModbus for a whole read over one device's function-code groups, so two
        /// reads through this lock on the same instance cannot interleave their requests on the
        /// shared client.
        /// </summary>
        private object modbuslock = new object();

        /// <summary>
        /// Only one of these four clients is created for a channel, chosen by its TranMode:
        /// modbusTcp serves TCP and TCPSERVER, modbusRtuTcp serves RTU_TCP, modbusAsciiTcp serves
        /// Ethernet Ascii and modbusRtu serves serial ports. The other three stay null for the life
        /// of the instance.
        /// </summary>
        private ModbusTcpNet modbusTcp;
        private ModbusRtuTcp modbusRtuTcp;
        private ModbusAsciiTcp modbusAsciiTcp;
        /// <summary>
        /// Serial client. RunSerial stores a ModbusAscii in this same field when the serial
        /// TranMode is Ascii, so the serial read and write code drives both framings through one
        /// reference without branching.
        /// </summary>
        private ModbusRtu modbusRtu;

        /// <summary>
        /// Floor in milliseconds that Run applies to the channel's DelayMS before polling starts; a
        /// configured 20 becomes 100, while a configured 250 is kept unchanged.
        /// </summary>
        private const int MINDELAYMS = 100;

        /// <summary>
        /// TCP通讯时，校验读写数据返回值中的地址有效性
        /// </summary>
        private bool SetNullValueWhenError = true;

        /// <summary>
        /// Shared decoder for register reads. The BADC order given here is overwritten in
        /// SetTypedValue by the device's configured order before every decode, so the device
        /// settings decide the byte order rather than this default.
        /// </summary>
        private DataService.ByteTransformBase transfer = new DataService.ByteTransformBase(DataService.DataFormat.BADC);

        /// <summary>
        /// 写入的数据队列
        /// </summary>
        private IDictionary<string, object> WriteDic = new ConcurrentDictionary<string, object>();

        #region ModbusTCP

        /// <summary>
        /// 网口网关通讯方式下的网口服务器
        /// </summary>
        private DataService.NetworkAlienClient networkAlien = null;


        #endregion ModbusTCP

        #region 接口实现
        public Guid ChannelPK { get; set; }

        /// <summary>
        /// Raised from SetTypedValue only when a point's decoded value differs from its stored
        /// Value, or the stored Value is null, and only after Value and RawValue have been updated.
        /// </summary>
        public event PDataValueChanged ValueChanged;

        /// <summary>
        /// Raised by WriteModbus from a finally block for every write it attempts, whether the
        /// device accepted it or the conversion or send threw, so it marks the end of an attempt
        /// rather than a confirmed success.
        /// </summary>
        public event PDataWriteComplete WriteComplete;
        public event PDataReadComplete ReadComplete;

        /// <summary>
        /// Raised for every point decoded in a read pass, whether or not its value changed, after
        /// the point's Quality is set to GOOD and its Timestamp to the local time.
        /// </summary>
        public event PDataAlived Alived;

        /// <summary>
        /// Values are not read on request here; they reach callers only through the events raised
        /// by the polling loop, so this call always throws.
        /// </summary>
        public void AsyncReadValue()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Queues writes instead of sending them: each tag name is paired by index with its value
        /// in WriteDic, and the next polling pass of the owning device sends them later through WriteModbus. Null
        /// arrays or arrays of different lengths are ignored without an error, so a mismatched call
        /// queues nothing at all.
        /// </summary>
        public void AsyncWriteValue(string[] stagnames, object[] ovalues, object serveroperationcontext)
        {
            if (stagnames == null)
                return;
            if (ovalues == null)
                return;
            if (stagnames.Length != ovalues.Length)
                return;
            for (int i = 0; i < stagnames.Count(); i++)
            {
                // A tag that is already queued has its pending value replaced, so only the latest
                // value per tag is written; queuing A=1 and then A=2 before the next pass sends
                // just 2.
                if (WriteDic.ContainsKey(stagnames[i]))
                {
                    WriteDic.Remove(stagnames[i]);
                    WriteDic[stagnames[i]] = ovalues[i];
                }
                else
                {
                    WriteDic[stagnames[i]] = ovalues[i];
                }
            }
        }

        public void Dispose()
        {
            modbusRtu?.Close();
            modbusTcp?.ConnectClose();
            modbusRtuTcp?.ConnectClose();
            modbusAsciiTcp?.ConnectClose();
            networkAlien?.ServerClose();
        }

        /// <summary>
        /// Current values are pushed through ValueChanged and Alived rather than pulled by callers,
        /// so this call always throws.
        /// </summary>
        public PData[] GetValue()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Blocks for the life of the channel, because the chosen path returns only after
        /// cancellation or an exception. The cancellation source is checked before the channel, so
        /// a call with both null reports the missing source.
        /// </summary>
        public void Run(Channel channel, CancellationTokenSource _canceltoken)
        {
            this.channel = channel;
            if (_canceltoken == null)
                throw new ModbusProtocolException("取消对象 CancellationTokenSource 为空");
            if (channel == null)
                throw new ModbusProtocolException("通道对象 Channel 为空");
            canceltoken = _canceltoken;
            try
            {
                if (channel is ModbusSerialChannel serchannel)
                {
                    // The channel's own settings are clamped in place, so the raised DelayMS and
                    // RetryTime values stay on the channel object and are seen by anything else
                    // holding it; a RetryTime of 0 becomes 1.
                    if (serchannel.DelayMS < MINDELAYMS)
                    {
                        serchannel.DelayMS = MINDELAYMS;
                    }

                    if (serchannel.RetryTime < 1)
                    {
                        serchannel.RetryTime = 1;
                    }
                    RunSerial(serchannel, canceltoken);
                }
                else if (channel is ModbusEthernetChannel ethernetchannel)
                {
                    if (ethernetchannel.DelayMS < MINDELAYMS)
                    {
                        ethernetchannel.DelayMS = MINDELAYMS;
                    }

                    if (ethernetchannel.RetryTime < 1)
                    {
                        ethernetchannel.RetryTime = 1;
                    }
                    RunEthernet(ethernetchannel, canceltoken);
                }
                else
                    throw new ModbusProtocolException("不支持 " + channel.GetType().ToString() + " 类型的通道");
            }
            catch (ModbusProtocolException ex)
            {
                throw ex;
            }
            catch (ModbusProtocolConvertException cex)
            {
                throw cex;
            }
            catch (ModbusProtocolReadException mpe)
            {
                throw mpe;
            }
            catch (ModbusProtocolTypeException mpte)
            {
                throw mpte;
            }
            catch (Exception ex)
            {
                // Only exceptions outside the four protocol exception types are logged here; those
                // four are passed up unlogged by the catches above.
                LogHelper.Error(ex, ex.Message);
                throw ex;
            }
        }

        #endregion 接口实现

        #region 串口通讯(串口转以太网处理)Start====

        /// <summary>
        /// 运行串口通讯
        /// 1、创建并初始化ModbusRtu/ModbusAscii
        /// </summary>
        private void RunSerial(ModbusSerialChannel channel, CancellationTokenSource _cancelToken)
        {
            LogHelper.Debug("开始初始化串口对象");
            // Chooses the framing before any port is touched: Ascii selects ModbusAscii, and every
            // other serial TranMode falls back to RTU.
            if (channel.TranMode == TranMode.ASCII)
            {
                modbusRtu = new ModbusAscii();
            }
            else
            {
                modbusRtu = new ModbusRtu();
            }
            // The canceltoken field is passed on, which Run set from the same source that arrived
            // here as _cancelToken, so both refer to one token.
            RunSerialDevice(channel, channel.RetryTime, channel.DelayMS, channel.SetNullValueWhenError, canceltoken);
        }

        /// <summary>
        /// 开始循环操作设备，每个设备下需要的数据一次性全部获取完毕
        /// </summary>
        private void RunSerialDevice(ModbusSerialChannel channel, int retryTime, int delayMS, bool setNullValueWhenError, CancellationTokenSource canceltoken)
        {
            // This first loop opens the port and leaves when Open succeeds or the channel is
            // cancelled, so with a missing or busy port it retries every RECONNECTIONTIMESLOT
            // milliseconds until then, marking every device 通讯异常 on each failed attempt.
            while (!canceltoken.IsCancellationRequested)
            {
                try
                {
                    // SerialPortInni runs first on every attempt, then the baud rate, data bits,
                    // parity and stop bits are applied, and Open comes last so the port opens with
                    // the configured settings.
                    modbusRtu.SerialPortInni(channel.SCOMMNO, channel.NREADTIMEOUT, channel.DelayMS);
                    modbusRtu.BaudRate = channel.NBAUD;
                    modbusRtu.DataBits = channel.NDATABITS;
                    // Each ParityEnum member maps to the RJCP member of the same name; a value
                    // outside these five leaves Parity as the client already had it.
                    switch (channel.SPARITY)
                    {
                        case ParityEnum.Even:
                            modbusRtu.Parity = RJCP.IO.Ports.Parity.Even;
                            break;

                        case ParityEnum.Mark:
                            modbusRtu.Parity = RJCP.IO.Ports.Parity.Mark;
                            break;

                        case ParityEnum.None:
                            modbusRtu.Parity = RJCP.IO.Ports.Parity.None;
                            break;

                        case ParityEnum.Odd:
                            modbusRtu.Parity = RJCP.IO.Ports.Parity.Odd;
                            break;

                        case ParityEnum.Space:
                            modbusRtu.Parity = RJCP.IO.Ports.Parity.Space;
                            break;
                    }

                    switch (channel.NSTOPBITS)
                    {
                        // StopBitsEnum.None is opened as one stop bit, exactly as StopBitsEnum.One
                        // is.
                        case StopBitsEnum.None:
                            modbusRtu.StopBits = RJCP.IO.Ports.StopBits.One;
                            break;

                        case StopBitsEnum.One:
                            modbusRtu.StopBits = RJCP.IO.Ports.StopBits.One;
                            break;

                        case StopBitsEnum.OnePointFive:
                            modbusRtu.StopBits = RJCP.IO.Ports.StopBits.One5;
                            break;

                        case StopBitsEnum.Two:
                            modbusRtu.StopBits = RJCP.IO.Ports.StopBits.Two;
                            break;
                    }
                    modbusRtu.Open();
                    break;
                }
                catch (Exception ex)
                {
                    LogHelper.Error(ex.Message);
                    LogHelper.Error("MODBUS协议==============>串口" + channel.SCOMMNO + "打开异常!" + channel.RECONNECTIONTIMESLOT + "毫秒后重新打开...");
                    // Every device on the port is marked failed, since none of them can be reached
                    // until the port opens.
                    foreach (var device in channel.Devices)
                    {
                        var mdevice = (ModbusDevice)device;
                        mdevice?.ChangeState(false, DeviceStateCode.通讯异常);
                    }
                    Thread.Sleep(channel.RECONNECTIONTIMESLOT);
                    continue;
                }
            }


            // Polling loop: devices are served one after another on the shared port, and
            // cancellation is checked only between full passes over all of the channel's devices,
            // so a stop request waits for the current pass to finish.
            while (!canceltoken.IsCancellationRequested)
            {
                foreach (var device in channel.Devices)
                {
                    try
                    {
                        var mdevice = (ModbusDevice)device;
                        // The group map is built the first time a device's map is found empty; a
                        // map that is already filled is kept across passes and is not rebuilt.
                        if (mdevice.GroupMap != null && mdevice.GroupMap.Count() == 0)
                        {
                            mdevice.CreateGroupMap();
                        }
                        // The station must be set before the read, because modbusRtu is shared by
                        // every device on the port and the station decides which slave answers.
                        var slaveaddress = GetSlaveAddress(mdevice);
                        modbusRtu.Station = slaveaddress;
                        // ToArray hands over a snapshot array of the same PData objects, so
                        // updates still land on the device's points while the array being indexed
                        // cannot change size during the pass.
                        ReadSerialModbus(mdevice, slaveaddress, mdevice.Datas.ToArray(), false, delayMS, channel);
                    }
                    catch (Exception ex)
                    {
                        // Any exception for one device, such as a bad station string or a missing
                        // group map, is logged as a timeout and marks only that device 通讯异常; the
                        // loop then goes on to the next device.
                        LogHelper.Error(ex.Message);
                        LogHelper.Error("MODBUS协议==============>串口" + channel.SCOMMNO + "读写超时！");
                        var mdevice = (ModbusDevice)device;
                        mdevice?.ChangeState(false, DeviceStateCode.通讯异常);
                    }
                }
            }
        }

        /// <summary>
        /// 读取指定Modbus下的全部变量
        /// 1、依据群组的信息读取信息
        /// 2、可能会发起多次请求
        /// </summary>
        private void ReadSerialModbus(ModbusDevice mdevice, byte slaveaddress, PData[] datas, bool afterwrite, int delayms, ModbusSerialChannel channel)
        {
            // An empty point list skips the whole device, including any queued writes that belong
            // to it.
            if (datas == null || datas.Length == 0)
            {
                return;
            }
            // Works on a copy of the write queue because WriteModbus removes each entry from
            // WriteDic after trying it, and removing from the live dictionary would break this
            // enumeration.
            Dictionary<string, object> tempwritedic = new Dictionary<string, object>(WriteDic);
            foreach (var funccode in mdevice.GroupMap.Keys)
            {
                if (tempwritedic.Count > 0)
                {
                    foreach (var writeObj in tempwritedic)
                    {
                        // Only tags that belong to this device are written in its pass; other
                        // devices' tags stay queued for their own pass. SingleOrDefault throws if
                        // two points of the device share a FullName, and the serial loop then
                        // marks the device 通讯异常.
                        var tempData = mdevice.Datas.SingleOrDefault(row => row.FullName == writeObj.Key);
                        if (tempData != null)
                        {
                            WriteModbus(writeObj.Key, writeObj.Value);
                        }
                    }
                    // Sent once per pass, not again for the device's next function code.
                    tempwritedic.Clear();
                }
                // Bit tables (coils and discrete inputs) are decoded as one bool per address with
                // isTransfer false; register tables are decoded from raw bytes with isTransfer
                // true.
                switch (funccode)
                {
                    case ReadFunctionCodeEnum.读线圈状态01:
                        SetTypedValue(mdevice, datas, false, ReadFunctionCodeEnum.读线圈状态01, "serial");
                        break;

                    case ReadFunctionCodeEnum.读离散输入状态02:
                        SetTypedValue(mdevice, datas, false, ReadFunctionCodeEnum.读离散输入状态02, "serial");
                        break;

                    case ReadFunctionCodeEnum.读输入寄存器04:
                        SetTypedValue(mdevice, datas, true, ReadFunctionCodeEnum.读输入寄存器04, "serial");
                        break;

                    case ReadFunctionCodeEnum.读保持寄存器03:
                        SetTypedValue(mdevice, datas, true, ReadFunctionCodeEnum.读保持寄存器03, "serial");
                        break;
                }
            }
        }

        #endregion 串口通讯(串口转以太网处理)End====

        #region 网口通讯Start======

        /// <summary>
        /// 网口通讯时，新建客户端连接时事件
        /// </summary>
        /// <param name="network">实际执行对象</param>
        /// <param name="session">异形客户端的标识信息</param>
        private void NetworkAlien_OnClientConnected(DataService.NetworkAlienClient network, DataService.Net.AlienSession session)
        {
            // Only the session whose DTU matches the ConnectionId taken from channel.DTUID is
            // attached to modbusTcp; connections from any other DTU are left alone.
            if (session.DTU == modbusTcp.ConnectionId)
            {
                modbusTcp.ConnectServer(session);
            }
        }

        /// <summary>
        /// 网口通讯
        /// 1、网口通讯需要加上重连机制
        /// </summary>
        private void RunEthernet(ModbusEthernetChannel channel, CancellationTokenSource _cancelToken)
        {
            LogHelper.Debug("开始初始化网口对象");

            try
            {
                // TCP and RTU_TCP only configure a persistent connection with a timeout of
                // RECONNECTIONTIMESLOT here, while Ascii also calls ConnectServer. Anything that
                // throws during setup falls into the retry path below.
                if (channel.TranMode == TranMode.TCP)
                {
                    modbusTcp = new ModbusTcpNet(channel.SREMOTEIP, channel.SREMOTEPORT);
                    modbusTcp.ConnectTimeOut = channel.RECONNECTIONTIMESLOT;
                    modbusTcp.SetPersistentConnection();
                }

                else if (channel.TranMode == TranMode.TCPSERVER)
                {
                    // Alien mode inverts the roles: a listener is started on SREMOTEPORT and
                    // SREMOTEIP, and modbusTcp is bound to the incoming session by
                    // NetworkAlien_OnClientConnected once a device with the matching DTU id
                    // connects.
                    networkAlien = new NetworkAlienClient();
                    networkAlien.OnClientConnected += NetworkAlien_OnClientConnected;

                    modbusTcp = new ModbusTcpNet(channel.SREMOTEIP, channel.SREMOTEPORT);
                    modbusTcp.ConnectServer(null);
                    // ConnectionId is what NetworkAlien_OnClientConnected compares with each new
                    // session's DTU.
                    modbusTcp.ConnectionId = channel.DTUID;
                    networkAlien.ServerStart(channel.SREMOTEPORT, channel.SREMOTEIP);
                }

                else if (channel.TranMode == TranMode.RTU_TCP)
                {
                    modbusRtuTcp = new ModbusRtuTcp(channel.SREMOTEIP, channel.SREMOTEPORT);
                    modbusRtuTcp.ConnectTimeOut = channel.RECONNECTIONTIMESLOT;
                    modbusRtuTcp.SetPersistentConnection();
                }

                else if (channel.TranMode == TranMode.ASCII)
                {
                    modbusAsciiTcp = new ModbusAsciiTcp(channel.SREMOTEIP, channel.SREMOTEPORT);
                    modbusAsciiTcp.SetPersistentConnection();
                    modbusAsciiTcp.ConnectTimeOut = channel.RECONNECTIONTIMESLOT;
                    modbusAsciiTcp.ConnectServer();
                }


                Thread.Sleep(100);
            }
            catch (Exception)
            {
                // A setup failure marks every device and the channel as failed, then hands over to
                // ReConnection, which rebuilds the client on each attempt until one connects.
                foreach (var device in channel.Devices)
                {
                    var mdevice = (ModbusDevice)device;
                    mdevice?.ChangeState(false, DeviceStateCode.通讯异常);
                }
                channel?.ChangeState(false, ChannelStateCode.连接失败);
                long reconnectcount = 0;
                bool connectionsuccess = false;

                // ReConnection polls the devices itself through RunTcpDevice once it connects and
                // returns true only after that loop ends, so this loop spins only while connection
                // attempts fail, each pausing RECONNECTIONTIMESLOT milliseconds, until the channel
                // is cancelled; reconnectcount counts those failures for the log.
                while (!(connectionsuccess = ReConnection(channel)) && !_cancelToken.IsCancellationRequested)
                {
                    reconnectcount++;
                    foreach (var adevice in channel.Devices)
                    {
                        var modbusdevice = (ModbusDevice)adevice;
                        modbusdevice?.ChangeState(false, DeviceStateCode.通讯异常);
                    }
                    LogHelper.Error("MODBUS协议==========》网口IP: " + channel.SREMOTEIP + ":" + channel.SREMOTEPORT + " Modbus协议重连次数 =================》" + reconnectcount);
                }
                if (!connectionsuccess)
                    throw;
            }
            SetNullValueWhenError = channel.SetNullValueWhenError;
            channel?.ChangeState(true, ChannelStateCode.正常);
            // On the path through ReConnection, polling has already run until cancellation, so
            // this call finds the token cancelled, rebuilds the group maps and returns at once.
            RunTcpDevice(channel.RetryTime, channel.DelayMS, channel.SetNullValueWhenError, canceltoken, channel);
        }

        /// <summary>
        /// 异常后重连机制
        /// </summary>
        /// <param name="channel"></param>
        /// <returns></returns>
        private bool ReConnection(ModbusEthernetChannel channel)
        {
            // Each attempt builds a new client instead of reusing the old one. TCP, RTU_TCP and
            // Ascii attempts count as failed when ConnectServer reports no success, while the
            // alien mode starts a fresh listener and is treated as connected.
            try
            {
                if (channel.TranMode == TranMode.TCP)
                {
                    modbusTcp = new ModbusTcpNet(channel.SREMOTEIP, channel.SREMOTEPORT);
                    modbusTcp.ConnectTimeOut = channel.RECONNECTIONTIMESLOT;
                    modbusTcp.SetPersistentConnection();
                    var connectresult = modbusTcp.ConnectServer();
                    // An unsuccessful result is turned into an exception so that every kind of
                    // failure shares the catch below, which logs, marks devices 通讯异常 and sleeps.
                    if (!connectresult.IsSuccess)
                        throw new Exception();

                    channel?.ChangeState(true, ChannelStateCode.正常);
                }

                else if (channel.TranMode == TranMode.TCPSERVER)
                {
                    networkAlien = new NetworkAlienClient();
                    networkAlien.OnClientConnected += NetworkAlien_OnClientConnected;

                    modbusTcp = new ModbusTcpNet(channel.SREMOTEIP, channel.SREMOTEPORT);
                    modbusTcp.ConnectServer(null);
                    modbusTcp.ConnectionId = channel.DTUID;
                    networkAlien.ServerStart(channel.SREMOTEPORT, channel.SREMOTEIP);
                }

                else if (channel.TranMode == TranMode.RTU_TCP)
                {
                    modbusRtuTcp = new ModbusRtuTcp(channel.SREMOTEIP, channel.SREMOTEPORT);
                    modbusRtuTcp.ConnectTimeOut = channel.RECONNECTIONTIMESLOT;
                    modbusRtuTcp.SetPersistentConnection();
                    var connectresult = modbusRtuTcp.ConnectServer();
                    if (!connectresult.IsSuccess)
                        throw new Exception();

                    channel?.ChangeState(true, ChannelStateCode.正常);
                }

                else if (channel.TranMode == TranMode.ASCII)
                {
                    modbusAsciiTcp = new ModbusAsciiTcp(channel.SREMOTEIP, channel.SREMOTEPORT);
                    modbusAsciiTcp.ConnectTimeOut = channel.RECONNECTIONTIMESLOT;
                    modbusAsciiTcp.SetPersistentConnection();
                    var connectresult = modbusAsciiTcp.ConnectServer();
                    if (!connectresult.IsSuccess)
                        throw new Exception();
                    channel?.ChangeState(true, ChannelStateCode.正常);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("MODBUS协议==========》网口IP:" + channel.SREMOTEIP + ":" + channel.SREMOTEPORT + "通讯异常， " + channel.RECONNECTIONTIMESLOT + "毫秒后重连");
                LogHelper.Error(ex.Message);
                foreach (var device in channel.Devices)
                {
                    var mdevice = (ModbusDevice)device;
                    mdevice?.ChangeState(false, DeviceStateCode.通讯异常);
                }

                // The pause happens here, so callers looping on a false result wait
                // RECONNECTIONTIMESLOT milliseconds between attempts on top of the connect
                // timeout, which uses the same value; with 5000 a refused attempt can take up to
                // about 10 seconds.
                Thread.Sleep(channel.RECONNECTIONTIMESLOT);
                return false;
            }
            // Outside the try: once connected, this call polls until cancellation, and an
            // exception thrown while polling propagates to the caller instead of counting as a
            // failed attempt.
            RunTcpDevice(channel.RetryTime, channel.DelayMS, channel.SetNullValueWhenError, canceltoken, channel);
            return true;
        }
        /// <summary>
        /// 开始循环操作设备，每次读取所有需要的数据，并校验结果
        /// 开始循环操作设备，每个设备下需要的数据一次性全部获取完毕
        /// </summary>
        private void RunTcpDevice(int retryTime, int delayMS, bool setNullValueWhenError, CancellationTokenSource canceltoken, ModbusEthernetChannel channel)
        {
            // Group maps are rebuilt for every device each time polling starts, unlike the serial
            // path, which builds a map only when it finds it empty.
            foreach (var device in channel.Devices)
            {
                var mdevice = (ModbusDevice)device;
                mdevice.CreateGroupMap();
            }
            while (!canceltoken.IsCancellationRequested)
            {
                // Short connections open the client of the channel's TranMode before each pass and
                // close it afterwards, then wait RECONNECTIONTIMESLOT milliseconds; with long
                // connections passes run back to back, paced only by each device's DelayMS pause
                // after every group in SetTypedValue.
                if (channel.ConnectionType == ConnectionType.短链接)
                {
                    NetClient(channel).ConnectServer();
                }

                foreach (var device in channel.Devices)
                {
                    try
                    {
                        var mdevice = (ModbusDevice)device;
                        var slaveaddress = GetSlaveAddress(mdevice);

                        // The station is set on whichever client serves the TranMode; TCP and
                        // TCPSERVER share modbusTcp.
                        switch (channel.TranMode)
                        {
                            case TranMode.TCPSERVER:
                                modbusTcp.Station = slaveaddress;
                                break;

                            case TranMode.TCP:
                                modbusTcp.Station = slaveaddress;
                                break;

                            case TranMode.RTU_TCP:
                                modbusRtuTcp.Station = slaveaddress;
                                break;

                            case TranMode.ASCII:
                                modbusAsciiTcp.Station = slaveaddress;
                                break;
                        }

                        // Read and decode failures are absorbed inside SetTypedValue; any other
                        // exception for one device, such as a bad station string, marks only that
                        // device 通讯异常 below, as on the serial path.
                        ReadTcpModbus(mdevice, slaveaddress, mdevice.Datas.ToArray(), false, delayMS, channel);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error(ex.Message);
                        var mdevice = (ModbusDevice)device;
                        mdevice?.ChangeState(false, DeviceStateCode.通讯异常);
                    }
                }

                if (channel.ConnectionType == ConnectionType.短链接)
                {
                    NetClient(channel).ConnectClose();
                    Thread.Sleep(channel.RECONNECTIONTIMESLOT);
                }
            }
        }

        /// <summary>
        /// 读取指定Modbus下的全部变量
        /// 1、依据群组的信息读取信息
        /// 2、可能会发起多次请求
        /// </summary>
        private void ReadTcpModbus(ModbusDevice mdevice, byte slaveaddress, PData[] datas, bool afterwrite, int delayms, ModbusEthernetChannel channel)
        {
            if (datas == null || datas.Length == 0)
            {
                return;
            }

            // RunTcpDevice passes afterwrite as false, so every poll waits on writewaiter before
            // taking the lock.
            if (!afterwrite)
                writewaiter.WaitOne();
            // The lock covers all function-code groups of the device, so another holder of
            // modbuslock waits until this device's full read finishes, including the DelayMS
            // pauses between groups.
            lock (modbuslock)
            {
                // Queued writes of this device's points are sent before its reads, as on the
                // serial path.
                foreach (var writeObj in new Dictionary<string, object>(WriteDic))
                {
                    if (mdevice.Datas.SingleOrDefault(row => row.FullName == writeObj.Key) != null)
                    {
                        WriteModbus(writeObj.Key, writeObj.Value);
                    }
                }
                foreach (var funccode in mdevice.GroupMap.Keys)
                {
                    switch (funccode)
                    {
                        case ReadFunctionCodeEnum.读线圈状态01:
                            SetTypedValue(mdevice, datas, false, ReadFunctionCodeEnum.读线圈状态01, "tcp", channel);
                            break;

                        case ReadFunctionCodeEnum.读离散输入状态02:
                            SetTypedValue(mdevice, datas, false, ReadFunctionCodeEnum.读离散输入状态02, "tcp", channel);
                            break;

                        case ReadFunctionCodeEnum.读输入寄存器04:
                            SetTypedValue(mdevice, datas, true, ReadFunctionCodeEnum.读输入寄存器04, "tcp", channel);
                            break;

                        case ReadFunctionCodeEnum.读保持寄存器03:
                            SetTypedValue(mdevice, datas, true, ReadFunctionCodeEnum.读保持寄存器03, "tcp", channel);
                            break;
                    }
                }
            }
        }
        #endregion 网口通讯End=========

        #region 三方通讯Start=======


        /// <summary>
        /// 写入变量数据
        /// </summary>
        /// <param name="svarcode"></param>
        /// <param name="svarvalue"></param>
        private void WriteModbus(string svarcode, object svarvalue)
        {
            // Called once per queued tag. A null value writes nothing and returns before the
            // finally below, so WriteComplete is not raised for it.
            if (svarvalue == null)
                return;
            // Only the device whose Datas holds a point with this FullName is visited, so the
            // shared client's station is the owner's when its write goes out and stays so for the
            // reads of the device being polled, which is that owner.
            foreach (var device in channel.Devices.Where(row => row.Datas.Any(data => data.FullName == svarcode)))
            {
                var mdevice = (ModbusDevice)device;
                var slaveaddress = GetSlaveAddress(mdevice);

                if (channel is ModbusSerialChannel)
                {
                    modbusRtu.Station = slaveaddress;
                }

                if (channel is ModbusEthernetChannel)
                {
                    var ethernetchannel = (ModbusEthernetChannel)channel;

                    switch (ethernetchannel.TranMode)
                    {
                        case TranMode.TCPSERVER:
                        case TranMode.TCP:
                            modbusTcp.Station = slaveaddress;
                            break;

                        case TranMode.RTU_TCP:
                            modbusRtuTcp.Station = slaveaddress;
                            break;

                        case TranMode.ASCII:
                            modbusAsciiTcp.Station = slaveaddress;
                            break;
                    }
                }

                var dtdata = device.Datas.SingleOrDefault(row => row.FullName == svarcode);
                // A new ReverseWordTransform is made for each device; its DataFormat is set from
                // the device's own orders for the 16-, 32- and 64-bit and floating types and left as
                // created for Boolean, Byte and Sbyte.
                DataService.ByteTransform transform = new DataService.ReverseWordTransform();
                if (dtdata != null)
                {
                    try
                    {
                        // GetReadAddress yields the zero-based address and, for five-digit PLC
                        // addresses, also sets mdevice.ReadFunctionCode from the first digit; 40010
                        // and 40010.3 give 9. A bad address is logged by the catch below like any
                        // failed write.
                        var address = GetReadAddress(ref mdevice, dtdata);
                        // The first character of the configured address picks the table: 0 or 1
                        // sends a single coil write with the value converted to bool, 3 or 4
                        // writes registers according to the point's Type, and any other character
                        // sends nothing but still reaches the finally.
                        switch (dtdata.Address.Substring(0, 1))
                        {
                            case "0":
                            case "1":
                                {
                                    var writedata = Convert.ToBoolean(svarvalue);
                                    if (channel is ModbusSerialChannel)
                                    {
                                        modbusRtu.WriteCoil(address.ToString(), writedata);
                                    }
                                    if (channel is ModbusEthernetChannel)
                                    {
                                        var ethernetchannel = (ModbusEthernetChannel)channel;

                                        switch (ethernetchannel.TranMode)
                                        {
                                            case TranMode.TCPSERVER:
                                            case TranMode.TCP:
                                                modbusTcp.WriteCoil(address.ToString(), writedata);
                                                break;

                                            case TranMode.RTU_TCP:
                                                modbusRtuTcp.WriteCoil(address.ToString(), writedata);
                                                break;

                                            case TranMode.ASCII:
                                                modbusAsciiTcp.WriteCoil(address.ToString(), writedata);
                                                break;
                                        }
                                    }
                                }

                                break;

                            case "3":
                            case "4":
                                switch (dtdata.Type)
                                {
                                    case ValueTypeEnum.Boolean:
                                        {
                                            // A Boolean held in a register is sent as one register
                                            // with 0 in the first byte and the bool's converted
                                            // byte in the second; one with a bit (40010.3) reads the
                                            // register and sends it back with only that bit changed.
                                            byte[] buffer = new byte[2] {
                                            0,
                                            transform.TransByte(Convert.ToBoolean(svarvalue))[0] };
                                            if (dtdata.Address.Contains("."))
                                            {
                                                ModbusMasterBase client = channel is ModbusEthernetChannel ethernet ? NetClient(ethernet) : modbusRtu;
                                                var read = client.Read(address.ToString(), 1);
                                                if (!read.IsSuccess)
                                                    throw new ModbusProtocolReadException("读取寄存器失败：{0}", read.Message);
                                                int bit = 1 << ToInt16(dtdata.Address.Split(".")[1]);
                                                int word = read.Content[0] << 8 | read.Content[1];
                                                word = Convert.ToBoolean(svarvalue) ? word | bit : word & ~bit;
                                                buffer = new byte[2] { (byte)(word >> 8), (byte)word };
                                            }
                                            if (channel is ModbusSerialChannel)
                                            {
                                                modbusRtu.WriteOneRegister(address.ToString(), buffer[0], buffer[1]);
                                            }
                                            if (channel is ModbusEthernetChannel)
                                            {
                                                var ethernetchannel = (ModbusEthernetChannel)channel;

                                                switch (ethernetchannel.TranMode)
                                                {
                                                    case TranMode.TCPSERVER:
                                                    case TranMode.TCP:
                                                        modbusTcp.WriteOneRegister(address.ToString(), buffer[0], buffer[1]);
                                                        break;

                                                    case TranMode.RTU_TCP:
                                                        modbusRtuTcp.WriteOneRegister(address.ToString(), buffer[0], buffer[1]);
                                                        break;

                                                    case TranMode.ASCII:
                                                        modbusAsciiTcp.WriteOneRegister(address.ToString(), buffer[0], buffer[1]);
                                                        break;
                                                }
                                            }
                                        }
                                        break;

                                    case ValueTypeEnum.Byte:
                                        {
                                            // Byte and Sbyte are padded the same way; the serial
                                            // path turns the two bytes into a short through the
                                            // ReverseWordTransform, while the Ethernet clients
                                            // receive the two bytes directly.
                                            byte[] buffer = new byte[2] {
                                            0,
                                            transform.TransByte(Convert.ToByte(svarvalue))[0] };
                                            short writeData = transform.TransInt16(buffer, 0);
                                            if (channel is ModbusSerialChannel)
                                            {
                                                modbusRtu.WriteOneRegister(address.ToString(), writeData);
                                            }
                                            if (channel is ModbusEthernetChannel)
                                            {
                                                var ethernetchannel = (ModbusEthernetChannel)channel;

                                                switch (ethernetchannel.TranMode)
                                                {
                                                    case TranMode.TCPSERVER:
                                                    case TranMode.TCP:
                                                        modbusTcp.WriteOneRegister(address.ToString(), buffer[0], buffer[1]);
                                                        break;

                                                    case TranMode.RTU_TCP:
                                                        modbusRtuTcp.WriteOneRegister(address.ToString(), buffer[0], buffer[1]);
                                                        break;

                                                    case TranMode.ASCII:
                                                        modbusAsciiTcp.WriteOneRegister(address.ToString(), buffer[0], buffer[1]);
                                                        break;
                                                }
                                            }
                                        }
                                        break;

                                    case ValueTypeEnum.Sbyte:
                                        {
                                            byte[] buffer = new byte[2] {
                                            0,
                                            transform.TransByte(Convert.ToSByte(svarvalue))[0] };
                                            short writeData = transform.TransInt16(buffer, 0);
                                            if (channel is ModbusSerialChannel)
                                            {
                                                modbusRtu.WriteOneRegister(address.ToString(), writeData);
                                            }
                                            if (channel is ModbusEthernetChannel)
                                            {
                                                var ethernetchannel = (ModbusEthernetChannel)channel;

                                                switch (ethernetchannel.TranMode)
                                                {
                                                    case TranMode.TCPSERVER:
                                                    case TranMode.TCP:
                                                        modbusTcp.WriteOneRegister(address.ToString(), buffer[0], buffer[1]);
                                                        break;

                                                    case TranMode.RTU_TCP:
                                                        modbusRtuTcp.WriteOneRegister(address.ToString(), buffer[0], buffer[1]);
                                                        break;

                                                    case TranMode.ASCII:
                                                        modbusAsciiTcp.WriteOneRegister(address.ToString(), buffer[0], buffer[1]);
                                                        break;
                                                }
                                            }
                                        }
                                        break;

                                    case ValueTypeEnum.Ushort:
                                        // 16-bit values use the device's Integer16HL order and go
                                        // out as one register: serial sends the whole buffer
                                        // through the SerialDeviceBase Write, and Ethernet sends
                                        // its two bytes through WriteOneRegister.
                                        transform.DataFormat = mdevice.Integer16HL;
                                        // The value is parsed from its string form, so any object
                                        // whose ToString is a valid number works, such as the
                                        // string 65535 or a boxed int 300; text such as abc, or
                                        // 70000, throws, and the catch below logs it.
                                        byte[] ushortbuffer = transform.TransByte(ushort.Parse(svarvalue.ToString()));
                                        if (channel is ModbusSerialChannel)
                                        {
                                            modbusRtu.Write(address.ToString(), ushortbuffer);
                                        }
                                        if (channel is ModbusEthernetChannel)
                                        {
                                            var ethernetchannel = (ModbusEthernetChannel)channel;

                                            switch (ethernetchannel.TranMode)
                                            {
                                                case TranMode.TCPSERVER:
                                                case TranMode.TCP:
                                                    // Only the TCP mode logs the device's reply for this
                                                    // type.
                                                    var writeresult=modbusTcp.WriteOneRegister(address.ToString(), ushortbuffer[0], ushortbuffer[1]);
                                                    LogHelper.Info("写modbus成功：" + writeresult.IsSuccess);
                                                    LogHelper.Info("写modbus回复消息：" + writeresult.Message);
                                                    break;

                                                case TranMode.RTU_TCP:
                                                    modbusRtuTcp.WriteOneRegister(address.ToString(), ushortbuffer[0], ushortbuffer[1]);
                                                    break;

                                                case TranMode.ASCII:
                                                    modbusAsciiTcp.WriteOneRegister(address.ToString(), ushortbuffer[0], ushortbuffer[1]);
                                                    break;
                                            }
                                        }

                                        break;

                                    case ValueTypeEnum.Short:
                                        transform.DataFormat = mdevice.Integer16HL;
                                        byte[] shortbuffer = transform.TransByte(short.Parse(svarvalue.ToString()));
                                        if (channel is ModbusSerialChannel)
                                        {
                                            modbusRtu.Write(address.ToString(), shortbuffer);
                                        }
                                        if (channel is ModbusEthernetChannel)
                                        {
                                            var ethernetchannel = (ModbusEthernetChannel)channel;

                                            switch (ethernetchannel.TranMode)
                                            {
                                                case TranMode.TCPSERVER:
                                                case TranMode.TCP:
                                                    modbusTcp.WriteOneRegister(address.ToString(), shortbuffer[0], shortbuffer[1]);
                                                    break;

                                                case TranMode.RTU_TCP:
                                                    modbusRtuTcp.WriteOneRegister(address.ToString(), shortbuffer[0], shortbuffer[1]);
                                                    break;

                                                case TranMode.ASCII:
                                                    modbusAsciiTcp.WriteOneRegister(address.ToString(), shortbuffer[0], shortbuffer[1]);
                                                    break;
                                            }
                                        }

                                        break;

                                    case ValueTypeEnum.Uint:
                                        // 32-bit and wider types use the device's Integer32HL,
                                        // Integer64HL, Floating32HL or Floating64HL order, and the
                                        // whole converted buffer, 4 bytes for uint or 8 for
                                        // double, is passed to Write on every client.
                                        transform.DataFormat = mdevice.Integer32HL;
                                        byte[] uintbuffer = transform.TransByte(uint.Parse(svarvalue.ToString()));
                                        if (channel is ModbusSerialChannel)
                                        {
                                            modbusRtu.Write(address.ToString(), uintbuffer);
                                        }
                                        if (channel is ModbusEthernetChannel)
                                        {
                                            var ethernetchannel = (ModbusEthernetChannel)channel;

                                            switch (ethernetchannel.TranMode)
                                            {
                                                case TranMode.TCPSERVER:
                                                case TranMode.TCP:
                                                    modbusTcp.Write(address.ToString(), uintbuffer);
                                                    break;

                                                case TranMode.RTU_TCP:
                                                    modbusRtuTcp.Write(address.ToString(), uintbuffer);
                                                    break;

                                                case TranMode.ASCII:
                                                    modbusAsciiTcp.Write(address.ToString(), uintbuffer);
                                                    break;
                                            }
                                        }

                                        break;

                                    case ValueTypeEnum.Int:
                                        transform.DataFormat = mdevice.Integer32HL;
                                        byte[] intbuffer = transform.TransByte(int.Parse(svarvalue.ToString()));
                                        if (channel is ModbusSerialChannel)
                                        {
                                            modbusRtu.Write(address.ToString(), intbuffer);
                                        }
                                        if (channel is ModbusEthernetChannel)
                                        {
                                            var ethernetchannel = (ModbusEthernetChannel)channel;

                                            switch (ethernetchannel.TranMode)
                                            {
                                                case TranMode.TCPSERVER:
                                                case TranMode.TCP:
                                                    modbusTcp.Write(address.ToString(), intbuffer);
                                                    break;

                                                case TranMode.RTU_TCP:
                                                    modbusRtuTcp.Write(address.ToString(), intbuffer);
                                                    break;

                                                case TranMode.ASCII:
                                                    modbusAsciiTcp.Write(address.ToString(), intbuffer);
                                                    break;
                                            }
                                        }

                                        break;

                                    case ValueTypeEnum.Ulong:
                                        transform.DataFormat = mdevice.Integer64HL;
                                        byte[] ulongbuffer = transform.TransByte(ulong.Parse(svarvalue.ToString()));
                                        if (channel is ModbusSerialChannel)
                                        {
                                            modbusRtu.Write(address.ToString(), ulongbuffer);
                                        }
                                        if (channel is ModbusEthernetChannel)
                                        {
                                            var ethernetchannel = (ModbusEthernetChannel)channel;

                                            switch (ethernetchannel.TranMode)
                                            {
                                                case TranMode.TCPSERVER:
                                                case TranMode.TCP:
                                                    modbusTcp.Write(address.ToString(), ulongbuffer);
                                                    break;

                                                case TranMode.RTU_TCP:
                                                    modbusRtuTcp.Write(address.ToString(), ulongbuffer);
                                                    break;

                                                case TranMode.ASCII:
                                                    modbusAsciiTcp.Write(address.ToString(), ulongbuffer);
                                                    break;
                                            }
                                        }

                                        break;

                                    case ValueTypeEnum.Long:
                                        transform.DataFormat = mdevice.Integer64HL;
                                        byte[] longbuffer = transform.TransByte(long.Parse(svarvalue.ToString()));
                                        if (channel is ModbusSerialChannel)
                                        {
                                            modbusRtu.Write(address.ToString(), longbuffer);
                                        }
                                        if (channel is ModbusEthernetChannel)
                                        {
                                            var ethernetchannel = (ModbusEthernetChannel)channel;

                                            switch (ethernetchannel.TranMode)
                                            {
                                                case TranMode.TCPSERVER:
                                                case TranMode.TCP:
                                                    modbusTcp.Write(address.ToString(), longbuffer);
                                                    break;

                                                case TranMode.RTU_TCP:
                                                    modbusRtuTcp.Write(address.ToString(), longbuffer);
                                                    break;

                                                case TranMode.ASCII:
                                                    modbusAsciiTcp.Write(address.ToString(), longbuffer);
                                                    break;
                                            }
                                        }

                                        break;

                                    case ValueTypeEnum.Float:
                                        transform.DataFormat = mdevice.Floating32HL;
                                        // float.Parse and double.Parse follow the current culture,
                                        // so a value whose text is 12.5 is read with that
                                        // culture's decimal separator.
                                        byte[] singlebuffer = transform.TransByte(float.Parse(svarvalue.ToString()));
                                        if (channel is ModbusSerialChannel)
                                        {
                                            modbusRtu.Write(address.ToString(), singlebuffer);
                                        }
                                        if (channel is ModbusEthernetChannel)
                                        {
                                            var ethernetchannel = (ModbusEthernetChannel)channel;

                                            switch (ethernetchannel.TranMode)
                                            {
                                                case TranMode.TCPSERVER:
                                                case TranMode.TCP:
                                                    modbusTcp.Write(address.ToString(), singlebuffer);
                                                    break;

                                                case TranMode.RTU_TCP:
                                                    modbusRtuTcp.Write(address.ToString(), singlebuffer);
                                                    break;

                                                case TranMode.ASCII:
                                                    modbusAsciiTcp.Write(address.ToString(), singlebuffer);
                                                    break;
                                            }
                                        }

                                        break;

                                    case ValueTypeEnum.Double:
                                        transform.DataFormat = mdevice.Floating64HL;
                                        byte[] doublebuffer = transform.TransByte(double.Parse(svarvalue.ToString()));
                                        if (channel is ModbusSerialChannel)
                                        {
                                            modbusRtu.Write(address.ToString(), doublebuffer);
                                        }
                                        if (channel is ModbusEthernetChannel)
                                        {
                                            var ethernetchannel = (ModbusEthernetChannel)channel;

                                            switch (ethernetchannel.TranMode)
                                            {
                                                case TranMode.TCPSERVER:
                                                case TranMode.TCP:
                                                    modbusTcp.Write(address.ToString(), doublebuffer);
                                                    break;

                                                case TranMode.RTU_TCP:
                                                    modbusRtuTcp.Write(address.ToString(), doublebuffer);
                                                    break;

                                                case TranMode.ASCII:
                                                    modbusAsciiTcp.Write(address.ToString(), doublebuffer);
                                                    break;
                                            }
                                        }

                                        break;
                                }

                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error("Modbus写入错误" + ex.Message);
                    }
                    finally
                    {
                        // Runs whether the write succeeded or threw: the tag is reported complete
                        // and dropped from WriteDic, so a failed write is not tried again; a value
                        // queued for the tag meanwhile stays queued for the next pass.
                        WriteComplete?.Invoke(dtdata);
                        WriteDic.Remove(new KeyValuePair<string, object>(svarcode, svarvalue));
                    }
                }
            }
        }

        /// <summary>
        /// 填充变量值
        /// </summary>
        /// <param name="datas"></param>
        /// <param name="isTransfer"></param>
        /// <param name="readFunctionCode"></param>
        private void SetTypedValue(ModbusDevice mdevice, PData[] datas, bool isTransfer, ReadFunctionCodeEnum readFunctionCode, string channelType, ModbusEthernetChannel channel = null)
        {
            // Reads every address group of one function code for the device and decodes it into
            // the points. Each GroupMap key is a comma-separated string whose first field is the
            // 1-based start address, the second is the offset of the last point and the third its
            // byte length, which gives its register count. For key 3,10,4 the request starts at 2
            // and asks for 12 units.
            string beginaddress = "";
            ushort length = 0;
            ushort lastpointlength = 0;
            // GetValueOrDefault returns null when the device has no group for this code; both
            // callers pass only codes taken from GroupMap.Keys.
            var groups = mdevice.GroupMap.GetValueOrDefault(readFunctionCode);
            foreach (var groupkey in groups.Keys)
            {
                // These conversions run before the try, so a start above 32767, or count fields
                // that do not fit a ushort, throw out of SetTypedValue to the polling loop instead
                // of being treated as a read error.
                beginaddress = groupkey.Split(",")[0];
                int decimalbeginaddress = Convert.ToInt16(beginaddress);
                // decimalbeginaddress keeps the 1-based start for measuring each point's offset
                // later, while beginaddress becomes the zero-based text sent on the wire; a key
                // starting at 1 is requested from 0.
                beginaddress = (Convert.ToUInt16(beginaddress) - 1).ToString();
                lastpointlength = Convert.ToUInt16((Convert.ToUInt16(groupkey.Split(",")[2]) + 1) / 2);
                length = Convert.ToUInt16(groupkey.Split(",")[1]);
                length = Convert.ToUInt16(length + lastpointlength);
                // Coil and discrete reads fill Content1 with one bool per address, register reads
                // fill Content2 with two bytes per register, and the matching list below is built
                // from whichever was filled.
                OperateResult<bool[], byte[]> results = new OperateResult<bool[], byte[]>();
                List<bool> boolresults = new List<bool>();
                List<byte> byteresults = new List<byte>();
                int indexposition = 0;
                try
                {
                    switch (readFunctionCode)
                    {
                        case ReadFunctionCodeEnum.读线圈状态01:
                            // channelType is compared with the literals tcp and serial; the
                            // channel argument is needed only for tcp, where its TranMode picks
                            // the client.
                            if ("tcp".Equals(channelType))
                            {
                                switch (channel.TranMode)
                                {
                                    case TranMode.TCP:
                                        results.Content1 = modbusTcp.ReadCoil(beginaddress, length).Content;
                                        break;
                                    case TranMode.TCPSERVER:
                                        results.Content1 = modbusTcp.ReadCoil(beginaddress, length).Content;
                                        break;
                                    case TranMode.RTU_TCP:
                                        results.Content1 = modbusRtuTcp.ReadCoil(beginaddress, length).Content;
                                        break;
                                    case TranMode.ASCII:
                                        results.Content1 = modbusAsciiTcp.ReadCoil(beginaddress, length).Content;
                                        break;
                                }
                            }
                            if ("serial".Equals(channelType))
                            {
                                results.Content1 = modbusRtu.ReadCoil(beginaddress, length).Content;
                            }
                            boolresults = results.Content1.ToList<bool>();
                            break;
                        case ReadFunctionCodeEnum.读离散输入状态02:
                            if ("tcp".Equals(channelType))
                            {
                                switch (channel.TranMode)
                                {
                                    case TranMode.TCP:
                                        results.Content1 = modbusTcp.ReadDiscrete(beginaddress, length).Content;
                                        break;
                                    case TranMode.TCPSERVER:
                                        results.Content1 = modbusTcp.ReadDiscrete(beginaddress, length).Content;
                                        break;
                                    case TranMode.RTU_TCP:
                                        results.Content1 = modbusRtuTcp.ReadDiscrete(beginaddress, length).Content;
                                        break;
                                    case TranMode.ASCII:
                                        results.Content1 = modbusAsciiTcp.ReadDiscrete(beginaddress, length).Content;
                                        break;
                                }
                            }
                            if ("serial".Equals(channelType))
                            {
                                results.Content1 = modbusRtu.ReadDiscrete(beginaddress, length).Content;
                            }
                            boolresults = results.Content1.ToList<bool>();
                            break;
                        case ReadFunctionCodeEnum.读输入寄存器04:
                            if ("tcp".Equals(channelType))
                            {
                                switch (channel.TranMode)
                                {
                                    case TranMode.TCP:
                                        // Input registers on TCP and TCPSERVER go through
                                        // ReadReadInputRegister; RTU_TCP, Ascii and serial read them
                                        // with Read and the x=4; prefix, which selects FC04.
                                        results.Content2 = modbusTcp.ReadReadInputRegister("x=4;" + beginaddress, length).Content;
                                        break;
                                    case TranMode.TCPSERVER:
                                        results.Content2 = modbusTcp.ReadReadInputRegister("x=4;" + beginaddress, length).Content;
                                        break;
                                    case TranMode.RTU_TCP:
                                        results.Content2 = modbusRtuTcp.Read("x=4;" + beginaddress, length).Content;
                                        break;
                                    case TranMode.ASCII:
                                        results.Content2 = modbusAsciiTcp.Read("x=4;" + beginaddress, length).Content;
                                        break;
                                }
                            }
                            if ("serial".Equals(channelType))
                            {
                                results.Content2 = modbusRtu.Read("x=4;" + beginaddress, length).Content;
                            }
                            byteresults = results.Content2.ToList<byte>();
                            break;
                        case ReadFunctionCodeEnum.读保持寄存器03:
                            if ("tcp".Equals(channelType))
                            {
                                switch (channel.TranMode)
                                {
                                    case TranMode.TCP:
                                        results.Content2 = modbusTcp.Read(beginaddress, length).Content;
                                        break;
                                    case TranMode.TCPSERVER:
                                        results.Content2 = modbusTcp.Read(beginaddress, length).Content;
                                        break;
                                    case TranMode.RTU_TCP:
                                        results.Content2 = modbusRtuTcp.Read(beginaddress, length).Content;
                                        break;
                                    case TranMode.ASCII:
                                        results.Content2 = modbusAsciiTcp.Read(beginaddress, length).Content;
                                        break;
                                }
                            }
                            if ("serial".Equals(channelType))
                            {
                                results.Content2 = modbusRtu.Read(beginaddress, length).Content;
                            }
                            // A null holding-register reply (no answer) is logged and handled as a
                            // failed read below.
                            if (results.Content2 != null)
                            {
                                byteresults = results.Content2.ToList<byte>();
                            }
                            else
                            {
                                LogHelper.Debug("MODBUS协议 ==========》读取数据为NULL");
                                throw new ModbusProtocolReadException("读取数据为NULL");
                            }
                            break;
                    }
                    // The device is marked 正常 after each successful read, before the group is
                    // decoded.
                    mdevice?.ChangeState(true, DeviceStateCode.正常);
                }
                catch
                {
                    // A read that throws (no answer) marks the device 通讯异常 and returns from the
                    // whole method, so the remaining groups of this function code and the DelayMS
                    // pause are skipped in this pass.
                    mdevice?.ChangeState(false, DeviceStateCode.通讯异常);
                    if (channel == null)
                    {
                        LogHelper.Debug("MODBUS协议==========》串口读取数据超时");
                    }
                    else
                    {
                        LogHelper.Debug("MODBUS协议==========》网口IP:" + channel.SREMOTEIP + ":" + channel.SREMOTEPORT + " 站号：" + mdevice.StationString + "读取数据超时");
                    }
                    return;
                }
                try
                {
                    // Points are decoded in the order the group lists them, and each one's state
                    // is looked up in datas by Address, so a point missing from datas throws and
                    // stops the rest of the group.
                    foreach (var pdata in groups.GetValueOrDefault(groupkey))
                    {
                        // positionaddress drops the leading table digit and any bit suffix:
                        // 40007.3 gives 0007, which is parsed as 7.
                        var positionaddress = pdata.Address.Substring(1, pdata.Address.Length - 1).Split(".")[0];
                        if (isTransfer)
                        {
                            //20190620发送程序的组包方式有误，特此添加出来，只针对独立设备
                            indexposition = (Convert.ToInt16(positionaddress) - decimalbeginaddress) * 2;
                            // indexposition is a byte offset, twice the register distance from the
                            // group start: with start 3, address 40007 begins at byte 8, and an
                            // Int there takes bytes 8 to 11. The point's Type then picks how many
                            // bytes are copied and how they are decoded.
                            switch (datas.FirstOrDefault(d => d.Address == pdata.Address).Type)
                            {
                                case ValueTypeEnum.Boolean:
                                    byte[] buffer = new byte[2];
                                    buffer[0] = byteresults[indexposition];
                                    buffer[1] = byteresults[indexposition + 1];
                                    // Booleans in registers are decoded with a fixed CDAB
                                    // transform rather than the device's order; an address with a
                                    // dot such as 40005.3 takes bit 3 of the decoded bit array,
                                    // and one without a dot is true when the register is not 0.
                                    DataService.ByteTransformBase trans = new DataService.ByteTransformBase(DataService.DataFormat.CDAB);
                                    trans.DataFormat = DataFormat.CDAB;
                                    if (pdata.Address.Contains("."))
                                    {
                                        // 位转换
                                        if (datas.FirstOrDefault(d => d.Address == pdata.Address).Value == null || Convert.ToBoolean(datas.FirstOrDefault(d => d.Address == pdata.Address).Value) != trans.TransBool(buffer, 0, buffer.Length)[ToInt16(pdata.Address.Split(".")[1])])
                                        {

                                            datas.FirstOrDefault(d => d.Address == pdata.Address).Value = trans.TransBool(buffer, 0, buffer.Length)[ToInt16(pdata.Address.Split(".")[1])];

                                            datas.FirstOrDefault(d => d.Address == pdata.Address).RawValue = byteToHexStr(buffer);
                                            ValueChanged?.Invoke(datas.FirstOrDefault(d => d.Address == pdata.Address));
                                        }
                                    }
                                    else
                                    {
                                        if (datas.FirstOrDefault(d => d.Address == pdata.Address).Value == null || Convert.ToBoolean(datas.FirstOrDefault(d => d.Address == pdata.Address).Value) != (trans.TransUInt16(buffer, 0) != 0))
                                        {
                                            datas.FirstOrDefault(d => d.Address == pdata.Address).Value = trans.TransUInt16(buffer, 0) != 0;
                                            datas.FirstOrDefault(d => d.Address == pdata.Address).RawValue = byteToHexStr(buffer);
                                            ValueChanged?.Invoke(datas.FirstOrDefault(d => d.Address == pdata.Address));
                                        }
                                    }
                                    break;
                                case ValueTypeEnum.Sbyte:
                                    break;
                                case ValueTypeEnum.Byte:
                                    break;
                                case ValueTypeEnum.Ushort:
                                    // Ushort and Short copy two bytes and decode them with the
                                    // device's Integer16HL order; RawValue receives those bytes as
                                    // hex, so 01 2C becomes 012C.
                                    buffer = new byte[2];
                                    buffer[0] = byteresults[indexposition];
                                    buffer[1] = byteresults[indexposition + 1];
                                    transfer.DataFormat = mdevice.Integer16HL;
                                    // The stored Value is converted before the comparison, so a
                                    // null Value always counts as a change and the first reading
                                    // after start always raises ValueChanged.
                                    if (datas.FirstOrDefault(d => d.Address == pdata.Address).Value == null || Convert.ToUInt16(datas.FirstOrDefault(d => d.Address == pdata.Address).Value) != transfer.TransUInt16(buffer, 0))
                                    {
                                        datas.FirstOrDefault(d => d.Address == pdata.Address).Value = transfer.TransUInt16(buffer, 0);
                                        datas.FirstOrDefault(d => d.Address == pdata.Address).RawValue = byteToHexStr(buffer);
                                        ValueChanged?.Invoke(datas.FirstOrDefault(d => d.Address == pdata.Address));
                                    }
                                    break;
                                case ValueTypeEnum.Short:
                                    buffer = new byte[2];
                                    buffer[0] = byteresults[indexposition];
                                    buffer[1] = byteresults[indexposition + 1];
                                    transfer.DataFormat = mdevice.Integer16HL;
                                    if (datas.FirstOrDefault(d => d.Address == pdata.Address).Value == null || Convert.ToInt16(datas.FirstOrDefault(d => d.Address == pdata.Address).Value) != transfer.TransInt16(buffer, 0))
                                    {
                                        datas.FirstOrDefault(d => d.Address == pdata.Address).Value = transfer.TransInt16(buffer, 0);
                                        datas.FirstOrDefault(d => d.Address == pdata.Address).RawValue = byteToHexStr(buffer);
                                        ValueChanged?.Invoke(datas.FirstOrDefault(d => d.Address == pdata.Address));
                                    }
                                    break;
                                case ValueTypeEnum.Uint:
                                    // Uint and Int copy four bytes from the offset and decode them
                                    // with Integer32HL; a reply shorter than the offset plus 4
                                    // bytes throws, and the catch below ends the group.
                                    buffer = new byte[4];
                                    buffer[0] = byteresults[indexposition];
                                    buffer[1] = byteresults[indexposition + 1];
                                    buffer[2] = byteresults[indexposition + 2];
                                    buffer[3] = byteresults[indexposition + 3];
                                    transfer.DataFormat = mdevice.Integer32HL;
                                    if (datas.FirstOrDefault(d => d.Address == pdata.Address).Value == null || Convert.ToUInt32(datas.FirstOrDefault(d => d.Address == pdata.Address).Value) != transfer.TransUInt32(buffer, 0))
                                    {
                                        datas.FirstOrDefault(d => d.Address == pdata.Address).Value = transfer.TransUInt32(buffer, 0);
                                        datas.FirstOrDefault(d => d.Address == pdata.Address).RawValue = byteToHexStr(buffer);
                                        ValueChanged?.Invoke(datas.FirstOrDefault(d => d.Address == pdata.Address));
                                    }
                                    break;
                                case ValueTypeEnum.Int:
                                    buffer = new byte[4];
                                    buffer[0] = byteresults[indexposition];
                                    buffer[1] = byteresults[indexposition + 1];
                                    buffer[2] = byteresults[indexposition + 2];
                                    buffer[3] = byteresults[indexposition + 3];
                                    transfer.DataFormat = mdevice.Integer32HL;
                                    if (datas.FirstOrDefault(d => d.Address == pdata.Address).Value == null || Convert.ToInt32(datas.FirstOrDefault(d => d.Address == pdata.Address).Value) != transfer.TransInt32(buffer, 0))
                                    {
                                        datas.FirstOrDefault(d => d.Address == pdata.Address).Value = transfer.TransInt32(buffer, 0);
                                        datas.FirstOrDefault(d => d.Address == pdata.Address).RawValue = byteToHexStr(buffer);
                                        ValueChanged?.Invoke(datas.FirstOrDefault(d => d.Address == pdata.Address));
                                    }
                                    break;
                                case ValueTypeEnum.Ulong:
                                    // Ulong and Long take eight bytes, that is four registers, in
                                    // Integer64HL order.
                                    buffer = new byte[8];
                                    buffer[0] = byteresults[indexposition];
                                    buffer[1] = byteresults[indexposition + 1];
                                    buffer[2] = byteresults[indexposition + 2];
                                    buffer[3] = byteresults[indexposition + 3];
                                    buffer[4] = byteresults[indexposition + 4];
                                    buffer[5] = byteresults[indexposition + 5];
                                    buffer[6] = byteresults[indexposition + 6];
                                    buffer[7] = byteresults[indexposition + 7];
                                    transfer.DataFormat = mdevice.Integer64HL;
                                    if (datas.FirstOrDefault(d => d.Address == pdata.Address).Value == null || Convert.ToUInt64(datas.FirstOrDefault(d => d.Address == pdata.Address).Value) != transfer.TransUInt64(buffer, 0))
                                    {
                                        datas.FirstOrDefault(d => d.Address == pdata.Address).Value = transfer.TransUInt64(buffer, 0);
                                        datas.FirstOrDefault(d => d.Address == pdata.Address).RawValue = byteToHexStr(buffer);
                                        ValueChanged?.Invoke(datas.FirstOrDefault(d => d.Address == pdata.Address));
                                    }
                                    break;
                                case ValueTypeEnum.Long:
                                    buffer = new byte[8];
                                    buffer[0] = byteresults[indexposition];
                                    buffer[1] = byteresults[indexposition + 1];
                                    buffer[2] = byteresults[indexposition + 2];
                                    buffer[3] = byteresults[indexposition + 3];
                                    buffer[4] = byteresults[indexposition + 4];
                                    buffer[5] = byteresults[indexposition + 5];
                                    buffer[6] = byteresults[indexposition + 6];
                                    buffer[7] = byteresults[indexposition + 7];
                                    transfer.DataFormat = mdevice.Integer64HL;
                                    if (datas.FirstOrDefault(d => d.Address == pdata.Address).Value == null || Convert.ToInt64(datas.FirstOrDefault(d => d.Address == pdata.Address).Value) != transfer.TransInt64(buffer, 0))
                                    {
                                        datas.FirstOrDefault(d => d.Address == pdata.Address).Value = transfer.TransInt64(buffer, 0);
                                        datas.FirstOrDefault(d => d.Address == pdata.Address).RawValue = byteToHexStr(buffer);
                                        ValueChanged?.Invoke(datas.FirstOrDefault(d => d.Address == pdata.Address));
                                    }
                                    break;
                                // Float and Double use Floating32HL and Floating64HL. The change
                                // test is an exact comparison, so a NaN reading never equals the
                                // stored NaN and ValueChanged fires on every pass while it lasts.
                                case ValueTypeEnum.Float:
                                    buffer = new byte[4];
                                    buffer[0] = byteresults[indexposition];
                                    buffer[1] = byteresults[indexposition + 1];
                                    buffer[2] = byteresults[indexposition + 2];
                                    buffer[3] = byteresults[indexposition + 3];
                                    transfer.DataFormat = mdevice.Floating32HL;
                                    if (datas.FirstOrDefault(d => d.Address == pdata.Address).Value == null || Convert.ToSingle(datas.FirstOrDefault(d => d.Address == pdata.Address).Value) != transfer.TransSingle(buffer, 0))
                                    {
                                        datas.FirstOrDefault(d => d.Address == pdata.Address).Value = transfer.TransSingle(buffer, 0);
                                        datas.FirstOrDefault(d => d.Address == pdata.Address).RawValue = byteToHexStr(buffer);
                                        ValueChanged?.Invoke(datas.FirstOrDefault(d => d.Address == pdata.Address));
                                    }
                                    break;
                                case ValueTypeEnum.Double:
                                    buffer = new byte[8];
                                    buffer[0] = byteresults[indexposition];
                                    buffer[1] = byteresults[indexposition + 1];
                                    buffer[2] = byteresults[indexposition + 2];
                                    buffer[3] = byteresults[indexposition + 3];
                                    buffer[4] = byteresults[indexposition + 4];
                                    buffer[5] = byteresults[indexposition + 5];
                                    buffer[6] = byteresults[indexposition + 6];
                                    buffer[7] = byteresults[indexposition + 7];
                                    transfer.DataFormat = mdevice.Floating64HL;
                                    if (datas.FirstOrDefault(d => d.Address == pdata.Address).Value == null || Convert.ToDouble(datas.FirstOrDefault(d => d.Address == pdata.Address).Value) != transfer.TransDouble(buffer, 0))
                                    {
                                        datas.FirstOrDefault(d => d.Address == pdata.Address).Value = transfer.TransDouble(buffer, 0);
                                        datas.FirstOrDefault(d => d.Address == pdata.Address).RawValue = byteToHexStr(buffer);
                                        ValueChanged?.Invoke(datas.FirstOrDefault(d => d.Address == pdata.Address));
                                    }
                                    break;
                            }
                        }
                        else
                        {
                            // Bit tables are indexed directly by distance from the start: with
                            // group start 1, address 00004 is element 3 of boolresults.
                            indexposition = ToInt16(positionaddress) - decimalbeginaddress;
                            if (datas.FirstOrDefault(d => d.Address == pdata.Address).Value == null || Convert.ToBoolean(datas.FirstOrDefault(d => d.Address == pdata.Address).Value) != boolresults[indexposition])
                            {
                                datas.FirstOrDefault(d => d.Address == pdata.Address).Value = boolresults[indexposition];
                                datas.FirstOrDefault(d => d.Address == pdata.Address).RawValue = boolresults[indexposition];
                                ValueChanged?.Invoke(datas.FirstOrDefault(d => d.Address == pdata.Address));
                            }
                        }

                        // Every decoded point is stamped GOOD with the local time and reported
                        // through Alived, whether or not its value changed.
                        datas.FirstOrDefault(d => d.Address == pdata.Address).Quality = ReturnQualityEnum.GOOD;
                        datas.FirstOrDefault(d => d.Address == pdata.Address).Timestamp = DateTime.Now;
                        Alived?.Invoke(datas.FirstOrDefault(d => d.Address == pdata.Address));
                    }
                }
                catch (Exception)
                {
                    // A decode failure marks the device 数据异常 and abandons the rest of this group's
                    // points, but the loop continues with the next group.
                    mdevice?.ChangeState(false, DeviceStateCode.数据异常);
                    LogHelper.Debug("MODBUS协议==========》数据解析有误");
                }
                // The device's own DelayMS, not the channel's, pauses after every group request,
                // so a device with four groups and a DelayMS of 200 adds 800 ms to each pass.
                Thread.Sleep(mdevice.DelayMS);
            }
        }



        #endregion 三方通讯=======

        #region 独立函数
        /// <summary>
        /// Parses StationString as decimal or hexadecimal according to StationStringType; 17 in
        /// decimal and 11 in hex both give station 17, while anything above 255 or not a number
        /// throws. Every failure, including an unknown type, leaves as a
        /// ModbusProtocolConvertException wrapping the cause.
        /// </summary>
        private byte GetSlaveAddress(ModbusDevice mdevice)
        {
            try
            {
                switch (mdevice.StationStringType)
                {
                    case StationStringTypeEnum.十进制:
                        return Convert.ToByte(mdevice.StationString, 10);

                    case StationStringTypeEnum.十六进制:
                        return Convert.ToByte(mdevice.StationString, 16);

                    default:
                        throw new ModbusProtocolConvertException("站号类型错误，只允许十进制或十六进制");
                }
            }
            catch (Exception ex)
            {
                throw new ModbusProtocolConvertException(ex, "站号 {0} 转换错误，类型：{1}，错误信息：{2}", mdevice.StationString, mdevice.StationStringType, ex.Message);
            }
        }

        /// <summary>
        /// The client that serves the Ethernet channel's TranMode; TCP and TCPSERVER share modbusTcp.
        /// </summary>
        private ModbusNetBase NetClient(ModbusEthernetChannel channel)
        {
            switch (channel.TranMode)
            {
                case TranMode.RTU_TCP:
                    return modbusRtuTcp;

                case TranMode.ASCII:
                    return modbusAsciiTcp;

                default:
                    return modbusTcp;
            }
        }

        /// <summary>
        /// Turns a point's configured address into the zero-based address used for writes.
        /// PLC-style addresses, less any bit suffix (.3), must be exactly five characters after trimming: the first selects
        /// the function code and is stored on the device, and the remaining four are reduced by
        /// one, so 40001 gives 0 and 00017 gives 16, while 40000 reduces to -1 and fails the ushort
        /// conversion.
        /// </summary>
        private ushort GetReadAddress(ref ModbusDevice mdevice, PData data)
        {
            try
            {
                ushort address = 0;
                switch (mdevice.AddressType)
                {
                    case AddressTypeEnum.寄存器PLC地址:
                        {
                            var addressstr = data.Address.Trim().Split('.')[0];
                            if (addressstr.Length != 5)
                            {
                                throw new ModbusProtocolConvertException("变量 {0} 的地址错误，由于设备 {1} 设置的地址类型为“寄存器PLC地址”，其变量地址应为5位数字，且第一位应与功能码对应，例如40001，实际变量配置的地址为：{2}", data.Name, mdevice.AddressType, data.Address);

                            }
                            var funccode = addressstr.Substring(0, 1);
                            switch (funccode)
                            {
                                case "0":
                                    mdevice.ReadFunctionCode = ReadFunctionCodeEnum.读线圈状态01;
                                    break;

                                case "1":
                                    mdevice.ReadFunctionCode = ReadFunctionCodeEnum.读离散输入状态02;
                                    break;

                                case "3":
                                    mdevice.ReadFunctionCode = ReadFunctionCodeEnum.读输入寄存器04;
                                    break;

                                case "4":
                                    mdevice.ReadFunctionCode = ReadFunctionCodeEnum.读保持寄存器03;
                                    break;

                                default:
                                    throw new ModbusProtocolConvertException("变量 {0} 的地址错误，由于设备 {1} 设置的地址类型为“寄存器PLC地址”，第一位应为 0、1、3、4，实际变量配置的地址为：{2}", data.Name, mdevice.AddressType, data.Address);
                            }

                            var offaddress = addressstr.Substring(1, addressstr.Length - 1);
                            if (!int.TryParse(offaddress, out int offset))
                            {
                                throw new ModbusProtocolConvertException("变量 {0} 的地址错误，由于设备 {1} 设置的地址类型为“寄存器PLC地址”，变量地址后四位转换为ushort时出错，实际变量配置的地址为：{2}", data.Name, mdevice.AddressType, data.Address);
                            }
                            offset -= 1;
                            address = Convert.ToUInt16(offset);
                        }
                        break;

                    // 寄存器协议地址 reads the whole address as hexadecimal, with no table digit and
                    // no minus one, so 00FF gives 255; any other AddressType returns 0.
                    case AddressTypeEnum.寄存器协议地址:
                        address = Convert.ToUInt16(data.Address, 16);
                        break;
                }

                return address;
            }
            catch (Exception ex)
            {
                // Every failure, including the descriptive ones thrown above, is wrapped again
                // with the point's name and address.
                throw new ModbusProtocolConvertException(ex, "变量 {0} 的地址 {1} 转换错误", data.Name, data.Address);
            }
        }

        /// <summary>
        /// Packs byte pairs into ushort values by a raw memory copy, so the result follows the host
        /// byte order; on a little-endian machine 01 02 becomes 0x0201. An odd trailing byte is
        /// dropped and a null buffer throws.
        /// </summary>
        public static ushort[] ToUshortArr(byte[] buffer)
        {
            var ushortarr = new ushort[buffer.Length / 2];
            Buffer.BlockCopy(buffer, 0, ushortarr, 0, ushortarr.Length * 2);
            return ushortarr;
        }
        /// <summary>
        /// Renders bytes as uppercase two-digit hex with no separators, so 0A FF gives 0AFF, and a
        /// null array gives an empty string; SetTypedValue stores this text as RawValue.
        /// </summary>
        public static string byteToHexStr(byte[] bytes)
        {

            string returnStr = "";
            if (bytes != null)
            {
                for (int i = 0; i < bytes.Length; i++)
                {
                    returnStr += bytes[i].ToString("X2");
                }
            }
            return returnStr;
        }
        #endregion 独立函数
    }
}
