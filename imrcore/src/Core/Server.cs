/*
 * Runs the core process: Main starts it and waits for SIGTERM or SIGINT. Start reads the
 * non-deleted configuration from the SQLite file, builds one PData per variable in alldata, and
 * runs the protocol of each channel on its own background thread. Protocol events write updated
 * PData back into alldata and record alarms. Commands come from the upper computer as protobuf or
 * from websocket clients as JSON, and both pass through Dispatch with a function that decodes the
 * argument as the type each command needs. Results, subscription pushes and write confirmations go
 * back over the websocket session.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ixvino.IMR.Helper;
using Ixvino.IMR.Model;
using Ixvino.IMR.Model.Message;
using Ixvino.IMR.Protocol;
using Ixvino.IMR.Socket;
using Ixvino.IMR.Socket.DotNettyNew;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace Ixvino.IMR.Core
{
    /// <summary>
    /// imrcore 主服务：读取配置，运行协议通道，保存实时数据，并启动归档、计划任务、数据库、WebHost、websocket 及与上位机的通信
    /// </summary>
    public class Server
    {
        /// <summary>
        /// 实时数据，键为变量编码
        /// </summary>
        public static ConcurrentDictionary<string, PData> alldata = new ConcurrentDictionary<string, PData>();

        /// <summary>
        /// 上位机接收 core 心跳的端口
        /// </summary>
        public static int UpperPort = 15152;

        /// <summary>
        /// 上位机接收 core 日志的端口
        /// </summary>
        public static int LogPort = 15150;

        /// <summary>
        /// Assembly names, without .dll, of the built-in protocols that run variables belonging to
        /// no device.
        /// </summary>
        const string InnerVariableDll = "Ixvino.IMR.Protocol.InnerVariable";
        const string AlarmVariableDll = "Ixvino.IMR.Protocol.AlarmVariable";

        /// <summary>
        /// Path of the data.sqlite file from args[0]; it is also passed to the scheduler, database,
        /// web server and archive queries.
        /// </summary>
        string sdbfile;
        KR_UPPER_ENTITY upper;
        List<KR_DB> dbs;
        List<KR_CHANNEL> channels;
        List<KR_DEVICE> devices;
        /// <summary>
        /// Configuration rows; LoadConfig replaces these lists, and later steps read them.
        /// </summary>
        List<KR_VARIABLE> variables;
        List<KR_PROTOCOL_CONFIG> configs;

        /// <summary>
        /// Running protocols and their channels, keyed by channel PK and rebuilt on every start or
        /// reload.
        /// </summary>
        Dictionary<Guid, IProtocol> protocols = new Dictionary<Guid, IProtocol>();
        Dictionary<Guid, Channel> protocolchannels = new Dictionary<Guid, Channel>();
        /// <summary>
        /// Maps a variable code to the PK of the channel that runs it, so Write can route each
        /// value to the right protocol.
        /// </summary>
        Dictionary<string, Guid> variablechannel = new Dictionary<string, Guid>();
        /// <summary>
        /// One token per protocol thread, all cancelled together by StopProtocols.
        /// </summary>
        List<CancellationTokenSource> canceltokens = new List<CancellationTokenSource>();

        global::IMR.Service.VariableService variableService;
        global::IMR.Archive.ArchiveServer archiveServer;
        ArchiveRunner archiveRunner;
        Scheduler.Server scheduler;
        Database.Server database;
        Sender upsender;
        Receiver<UpperMessage> upreceiver;
        DotNettyWebsocketServer websocket;

        /// <summary>
        /// Active push loops keyed "session|kind", at most one per session and kind.
        /// </summary>
        ConcurrentDictionary<string, CancellationTokenSource> subscriptions = new ConcurrentDictionary<string, CancellationTokenSource>();
        /// <summary>
        /// Maps a variable code to (command name, session, message guid) of the write awaiting
        /// confirmation. A second write to the same code before completion replaces the first, so
        /// only the latest requester is answered.
        /// </summary>
        ConcurrentDictionary<string, Tuple<string, string, Guid>> pendingwrites = new ConcurrentDictionary<string, Tuple<string, string, Guid>>();

        public static void Main(string[] args)
        {
            var server = new Server();
            server.Start(args);
            //WebHost 截获 SIGTERM/SIGINT，只停止自身，这里随之退出进程
            using (var exit = new ManualResetEventSlim())
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => exit.Set()))
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, c => exit.Set()))
            {
                exit.Wait();
            }
            server.Stop();
        }

        /// <summary>
        /// 启动：args[0] data.sqlite，args[1] websocket 端口，args[2] 上位机进程号
        /// </summary>
        public void Start(string[] args)
        {
            // args[0] is required; the websocket port and the parent process id are optional.
            sdbfile = args[0];
            LogHelper.processname = "imrcore";
            LogHelper.loghost = new IPEndPoint(IPAddress.Loopback, LogPort);
            LogHelper.Info("imrcore 启动：" + string.Join(" ", args));

            // Model initialisation runs only once per process.
            if (!ModelBase.IsFinished)
                ModelBase.Init();
            UpperDbContext.InitMapper();
            // Order matters: StartProtocols looks up alldata by variable code, so BuildData must
            // fill it first, and both need the lists that LoadConfig reads.
            LoadConfig();
            BuildData();
            StartProtocols();

            variableService = new global::IMR.Service.VariableService(variables, devices, channels);
            // Archiving uses the first MongoDB database entry, or null when there is none.
            archiveServer = new global::IMR.Archive.ArchiveServer(dbs.Find(row => row.STYPE == KR_DB_STYPE.MONGODB), variableService, alldata);
            archiveRunner = new ArchiveRunner(this, upper, dbs, variables);
            // Alarms raised by the archive handler are recorded through the same runner and table
            // as alarms from protocols.
            global::IMR.Archive.AlarmVariableAchiveHandler.AlarmTriggered += data => archiveRunner.AlarmAction(data, DateTime.Now, "alarmTable");
            scheduler = new Scheduler.Server();
            // A scheduler failure is only logged, so the rest of the service still starts.
            try
            {
                scheduler.Start(sdbfile);
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex, "计划任务启动失败");
            }

            // Each optional key in config.json enables one service (databaseport, webport,
            // selfport); a missing key leaves that service off.
            var config = JsonHelper.ReadJsonToModel<dynamic>(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json"));
            if (config?.databaseport != null)
            {
                database = new Database.Server();
                database.InitDBConnection(sdbfile);
                database.Start((int)config.databaseport);
            }
            if (config?.webport != null)
            {
                int webport = (int)config.webport;
                // The management web server runs on a background thread, so it does not block
                // startup or keep the process alive.
                new Thread(() => new Manage.Server().Start(webport, sdbfile)) { IsBackground = true }.Start();
            }
            if (config?.selfport != null)
            {
                new Self.SelfServer(this).Start((int)config.selfport);
            }

            // Talks to the upper computer on loopback UpperPort; the receiver created from this
            // sender passes its commands to Upper_Received.
            upsender = new Sender(new IPEndPoint(IPAddress.Loopback, UpperPort), new ProtobufSerializeProvider());
            upsender.SendForever(true);
            upreceiver = upsender.CreateReceiver<UpperMessage>();
            upreceiver.Received += Upper_Received;
            upreceiver.Start();

            if (args.Length > 1)
            {
                websocket = new DotNettyWebsocketServer(int.Parse(args[1]), false, null, null);
                websocket.OnMessagePass += WebSocket_OnMessage;
                // When a websocket session closes, its push loops are cancelled so they stop
                // sending to it.
                websocket.OnClosePass += (s, e) => CloseSubscriptions(e.WebSocketSessionID);
                new Thread(() => websocket.Start().Wait()) { IsBackground = true }.Start();
            }

            if (args.Length > 2)
            {
                int pid = int.Parse(args[2]);
                new Thread(() =>
                {
                    try
                    {
                        // GetProcessById throws ArgumentException when no such process is running.
                        // It is swallowed, so a parent that has already exited also leads straight
                        // to shutdown.
                        Process.GetProcessById(pid).WaitForExit();
                    }
                    catch (ArgumentException)
                    {
                    }
                    LogHelper.Info("上位机进程已退出，imrcore 退出");
                    Stop();
                    // The exit is explicit because Main is still blocked waiting for a signal.
                    Environment.Exit(0);
                }) { IsBackground = true }.Start();
            }
        }

        public void Stop()
        {
            // Only the protocol threads are stopped; the other services started in Start are left
            // running.
            StopProtocols();
        }

        #region 配置与实时数据
        private void LoadConfig()
        {
            using (var db = new UpperDbContext(sdbfile))
            {
                // Rows flagged DR are left out throughout; upper is null if no row remains.
                upper = db.KR_UPPER_ENTITY.FirstOrDefault(row => !row.DR);
                dbs = db.KR_DB.Where(row => !row.DR).ToList();
                // Include loads each channel's Protocol row, which StartProtocols needs for the
                // assembly and type names.
                channels = db.KR_CHANNEL.Where(row => !row.DR).Include(row => row.Protocol).ToList();
                devices = db.KR_DEVICE.Where(row => !row.DR).ToList();
                variables = db.KR_VARIABLE.Where(row => !row.DR).ToList();
                configs = db.KR_PROTOCOL_CONFIG.Where(row => !row.DR).ToList();
            }
        }

        private void BuildData()
        {
            // Clearing first drops codes removed since the last load. If two variables share a
            // code, the later row wins.
            alldata.Clear();
            foreach (var v in variables)
            {
                // Each entry is a new object; devices built afterwards hold references to these
                // same objects.
                alldata[v.SVARCODE] = new PData
                {
                    PK = v.PK,
                    Name = v.SVARNAME,
                    FullName = v.SVARCODE,
                    Address = v.SVARADDRESS,
                    Type = (ValueTypeEnum)v.SVARTYPE,
                    Category = (VARCATEGORY)v.SVARCATEGORY,
                    Formular = v.SFORMULA,
                    SARCHIVEMODE = (ArchiveModeEnum)v.SARCHIVEMODE,
                    IUPDATEPERIOD = v.IUPDATEPERIOD,
                    AlarmMessage = v.SALARM,
                    RelieveMessage = v.SRELIEVE
                };
            }
        }
        #endregion

        #region 协议通道
        private void StartProtocols()
        {
            string protocolpath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "protocol");
            foreach (var chn in channels)
            {
                try
                {
                    // Loads protocol/<SDLLFILE>.dll and creates STYPENAME. A type that is not an
                    // IProtocol leaves protocol null, and the resulting error in RunProtocol is
                    // caught and logged below for this channel only.
                    var protocol = AssemblyFactory.GetAssembly(chn.Protocol.SDLLFILE + ".dll", protocolpath).CreateInstance(chn.Protocol.STYPENAME) as IProtocol;
                    Channel channel = null;
                    Type devicetype = null;
                    string configfile = chn.Protocol.SDLLFILE + ".Config.dll";
                    // An optional <SDLLFILE>.Config.dll supplies the concrete channel and device
                    // classes.
                    if (File.Exists(Path.Combine(protocolpath, configfile)))
                    {
                        var types = AssemblyFactory.GetAssembly(configfile, protocolpath).GetTypes().Where(t => !t.IsAbstract).ToList();
                        var channeltypes = types.FindAll(t => t.IsSubclassOf(typeof(Channel)));
                        // Prefers the Channel subclass that has a property whose ConfigAttribute
                        // group text equals the channel type. Otherwise it takes the first Channel
                        // subclass found, if any.
                        var channeltype = channeltypes.Find(t => t.GetProperties().Any(p => p.GetCustomAttribute<ConfigAttribute>()?.Group.ToString() == chn.SCHANNELTYPE)) ?? channeltypes.FirstOrDefault();
                        channel = channeltype == null ? null : (Channel)Activator.CreateInstance(channeltype);
                        // The first non-abstract Device subclass is used for every device of this
                        // channel.
                        devicetype = types.Find(t => t.IsSubclassOf(typeof(Device)));
                    }
                    // Without a config assembly or a matching class, the plain VariableChannel and
                    // VariableDevice are used.
                    channel = channel ?? new VariableChannel();
                    channel.PK = chn.PK;
                    channel.Name = chn.SCHANNELNAME;
                    channel.Code = chn.SCHANNELCODE;
                    // Settings are looked up by the channel's own PK, and below by each device's
                    // PK.
                    FillConfig(channel, chn.PK);
                    foreach (var kd in devices.FindAll(row => row.PK_CHANNEL == chn.PK))
                    {
                        var device = devicetype == null ? new VariableDevice() : (Device)Activator.CreateInstance(devicetype);
                        device.PK_Device = kd.PK;
                        device.Name = kd.SDEVICENAME;
                        device.Code = kd.SDEVICECODE;
                        FillConfig(device, kd.PK);
                        // Datas holds the same PData objects that alldata holds for these codes.
                        device.Datas = variables.FindAll(row => row.PK_DEVICE == kd.PK).Select(row => alldata[row.SVARCODE]).ToList();
                        channel.Devices.Add(device);
                    }
                    RunProtocol(protocol, channel);
                }
                catch (Exception ex)
                {
                    // A failing channel is logged and skipped; the remaining channels still start.
                    LogHelper.Error(ex, "通道启动失败：" + chn.SCHANNELNAME);
                }
            }

            //内部变量、报警变量没有设备，按文件夹分设备，分别由内置协议运行
            StartVariableProtocol(KR_VARIABLE_SVARCATEGORY.内部变量, InnerVariableDll, "Ixvino.IMR.Protocol.InnerVariableProtocol", protocolpath);
            StartVariableProtocol(KR_VARIABLE_SVARCATEGORY.报警变量, AlarmVariableDll, "Ixvino.IMR.Protocol.AlarmVariableProtocol", protocolpath);
        }

        private void StartVariableProtocol(KR_VARIABLE_SVARCATEGORY category, string dll, string typename, string protocolpath)
        {
            // Only variables without a device are taken. If none of this category exist, no thread
            // is started.
            var vars = variables.FindAll(row => row.PK_DEVICE == null && row.SVARCATEGORY == category);
            if (vars.Count == 0)
                return;
            try
            {
                var protocol = AssemblyFactory.GetAssembly(dll + ".dll", protocolpath).CreateInstance(typename) as IProtocol;
                // A fresh channel PK is generated on each start, so after a reload these channels
                // get new keys in protocols and variablechannel.
                var channel = new VariableChannel { PK = Guid.NewGuid(), Name = category.ToString(), Code = category.ToString() };
                foreach (var folder in vars.GroupBy(row => row.PK_FOLDER))
                {
                    // Variables without a folder share one device whose PK is Guid.Empty.
                    var device = new VariableDevice { PK_Device = folder.Key ?? Guid.Empty };
                    device.Datas = folder.Select(row => alldata[row.SVARCODE]).ToList();
                    channel.Devices.Add(device);
                }
                RunProtocol(protocol, channel);
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex, "内置协议启动失败：" + dll);
            }
        }

        private void FillConfig(object target, Guid pk)
        {
            // Settings are found by matching the row PK to the target's PK; with no row or an
            // empty SCONFIG, the defaults stay.
            var config = configs.Find(row => row.PK == pk);
            if (config == null || string.IsNullOrEmpty(config.SCONFIG))
                return;
            // SCONFIG is a JSON list of property name and value pairs.
            foreach (var cm in JsonConvert.DeserializeObject<List<ConfigModel>>(config.SCONFIG))
            {
                var pi = target.GetType().GetProperty(cm.PropertyName ?? "");
                // Entries that are unknown, read-only or have a null value are skipped silently.
                if (pi == null || !pi.CanWrite || cm.Value == null)
                    continue;
                try
                {
                    // Enums are parsed from their name or number text; other types go through
                    // Convert.ChangeType, so "9600" for an int property becomes 9600. A bad value
                    // is logged, and the remaining entries are still applied.
                    pi.SetValue(target, pi.PropertyType.IsEnum ? Enum.Parse(pi.PropertyType, cm.Value) : Convert.ChangeType(cm.Value, pi.PropertyType));
                }
                catch (Exception ex)
                {
                    LogHelper.Error(ex, "配置项错误：" + cm.PropertyName);
                }
            }
        }

        private void RunProtocol(IProtocol protocol, Channel channel)
        {
            protocol.ChannelPK = channel.PK;
            // Periodic reads and alive signals both go through Protocol_Updated; only ValueChanged
            // also records alarms.
            protocol.ValueChanged += Protocol_ValueChanged;
            protocol.Alived += Protocol_Updated;
            protocol.ReadComplete += Protocol_Updated;
            protocol.WriteComplete += Protocol_WriteComplete;
            protocols[channel.PK] = protocol;
            protocolchannels[channel.PK] = channel;
            // Every variable of the channel is mapped to it, for routing writes.
            foreach (var data in channel.Devices.SelectMany(d => d.Datas))
                variablechannel[data.FullName] = channel.PK;
            var cts = new CancellationTokenSource();
            canceltokens.Add(cts);
            // Each protocol's Run gets its own background thread; an exception ends only that
            // channel's thread and is logged.
            new Thread(() =>
            {
                try
                {
                    protocol.Run(channel, cts);
                }
                catch (Exception ex)
                {
                    LogHelper.Error(ex, "通道运行错误：" + channel.Name);
                }
            }) { IsBackground = true }.Start();
        }

        private void StopProtocols()
        {
            // Cancellation is signalled to every channel before any protocol is disposed.
            foreach (var cts in canceltokens)
                cts.Cancel();
            foreach (var protocol in protocols.Values)
                protocol.Dispose();
            // The maps are emptied so that a reload registers the new protocols from scratch.
            canceltokens.Clear();
            protocols.Clear();
            protocolchannels.Clear();
            variablechannel.Clear();
        }

        private void Protocol_Updated(PData data)
        {
            // Events without a data object or a code are ignored.
            if (data == null || data.FullName == null)
                return;
            // CalcValue starts as the raw value. It stays so when there is no formula, no value,
            // or a formula error.
            data.CalcValue = data.Value;
            //报警变量的公式是报警条件，由归档服务计算
            if (!string.IsNullOrEmpty(data.Formular) && data.Category != VARCATEGORY.报警变量 && data.Value != null)
            {
                try
                {
                    // The formula receives one parameter, named by the variable's own code and set
                    // to the text of its current value.
                    data.CalcValue = CalculateHelper.Calculate(data.Formular, new List<CalParameter> { new CalParameter(data.FullName, data.Value.ToString()) });
                }
                catch (Exception ex)
                {
                    LogHelper.Error(ex, "公式计算错误：" + data.Formular);
                }
            }
            // The entry is replaced by the object the protocol passed, which may differ from the
            // one BuildData created.
            alldata[data.FullName] = data;
        }

        private void Protocol_ValueChanged(PData data)
        {
            Protocol_Updated(data);
            // Alarm variables also get an alarm record on each value change, stamped with the
            // current time.
            if (data?.Category == VARCATEGORY.报警变量)
                archiveRunner?.AlarmAction(data, DateTime.Now, "alarmTable");
        }

        private void Protocol_WriteComplete(PData data)
        {
            // TryRemove ensures one reply per pending write; a completion for a code nobody asked
            // to write sends nothing.
            if (pendingwrites.TryRemove(data.FullName, out var write))
                Reply(write.Item1, write.Item2, new WriteMessage { Result = data.Value, Quality = data.Quality.ToString(), Guid = write.Item3 });
        }

        private void Reload()
        {
            LogHelper.Info("重新加载配置");
            // Repeats the startup steps after stopping the protocols, so their maps are empty when
            // the new ones register; scheduler script jobs restart last.
            StopProtocols();
            LoadConfig();
            BuildData();
            StartProtocols();
            scheduler?.ReStartScriptJob();
        }
        #endregion

        #region 命令
        private void Upper_Received(object sender, UpperMessage message, IPEndPoint host)
        {
            // Only an End message whose body decodes to the text "init" in the default encoding
            // triggers a reload; anything else is treated as a command.
            if (message.MessageType == MessageTypeEnum.End && message.MessageBody != null && Encoding.Default.GetString(message.MessageBody) == "init")
            {
                Reload();
                return;
            }
            Dispatch(message.MessageType, message.MessageType.ToString(), message.WebSocketSessionID, type =>
            {
                if (message.MessageBody == null)
                    return null;
                // The body is decoded with protobuf as whatever argument type the command's case
                // asks for; an empty body gives a null argument.
                using (var ms = new MemoryStream(message.MessageBody))
                    return ProtoBuf.Meta.RuntimeTypeModel.Default.Deserialize(ms, null, type);
            });
        }

        private void WebSocket_OnMessage(object sender, WebSocketMessageEventArgs e)
        {
            var command = e.Command;
            // The command name must match a MessageTypeEnum member; otherwise the message is
            // logged and dropped.
            if (command == null || !Enum.TryParse<MessageTypeEnum>(command.Name, out var messagetype))
            {
                LogHelper.Info("未知命令：" + e.Message);
                return;
            }
            Dispatch(messagetype, command.Name, e.WebSocketSessionID, type =>
            {
                var raw = command.Arguments?.FirstOrDefault();
                // Only the first argument is used, and it is passed as is when it already has the
                // requested type.
                if (raw == null || type.IsInstanceOfType(raw))
                    return raw;
                // A string is parsed as JSON; any other object is serialised and parsed back,
                // which converts it into the requested type.
                return JsonConvert.DeserializeObject(raw as string ?? JsonConvert.SerializeObject(raw), type);
            });
        }

        /// <summary>
        /// 按消息类型分发命令，结果通过 websocket 会话返回
        /// </summary>
        private void Dispatch(MessageTypeEnum type, string name, string session, Func<Type, object> argument)
        {
            // argument is called only inside the chosen case, with the type that case expects, so
            // one Dispatch serves both protobuf and JSON callers. Any exception, including a
            // decoding error, is logged under the command name and ends the command without a
            // reply. Message types without a case are ignored.
            try
            {
                switch (type)
                {
                    case MessageTypeEnum.SIMDATA:
                    case MessageTypeEnum.SIMDATAINPIPE:
                        {
                            var arg = (SimDataArgument)argument(typeof(SimDataArgument));
                            // Codes come from the Variables list if given, else from
                            // VariableCodes, else none.
                            var codes = arg.Variables?.Select(v => v.SVARCODE).ToArray() ?? arg.VariableCodes ?? new string[0];
                            // The snapshot is rebuilt from the current alldata on every tick, so
                            // each push carries the latest values; codes missing from alldata are
                            // left out.
                            Subscribe(name, session, "SIMDATA", arg.IntervalTime, () => new PDataWebSocketList
                            {
                                SessionID = arg.SessionID,
                                MessageGuid = arg.MessageGuid,
                                TimeStamp = DateTime.Now,
                                pDataWebSockets = codes.Where(alldata.ContainsKey).Select(c => alldata[c]).Select(p => new PDataWebSocket
                                {
                                    PK = p.PK,
                                    FullName = p.FullName,
                                    Type = p.Type,
                                    Value = p.Value?.ToString(),
                                    CalcValue = p.CalcValue?.ToString(),
                                    Qulity = p.Quality,
                                    TimeStamp = p.Timestamp ?? DateTime.Now
                                }).ToList()
                            });
                            break;
                        }
                    // SIMDATA and SIMDATAINPIPE share the kind "SIMDATA": one close ends either,
                    // and starting one replaces the other.
                    case MessageTypeEnum.SIMDATACLOSE:
                        Unsubscribe(session, "SIMDATA");
                        break;
                    case MessageTypeEnum.SIMDEVICE:
                    case MessageTypeEnum.STATUS:
                        {
                            var arg = (SimDeviceArgument)argument(typeof(SimDeviceArgument));
                            // Without devices in the argument, pks is null and every device with a
                            // PK is reported, once a second.
                            var pks = arg?.Devices?.Select(d => d.PK).ToList();
                            Subscribe(name, session, "STATUS", 1, () => protocolchannels.Values.SelectMany(c => c.Devices)
                                .Where(d => d.PK_Device.HasValue && (pks == null || pks.Contains(d.PK_Device.Value)))
                                .Select(d => new PDeviceMessage(d)).ToList());
                            break;
                        }
                    case MessageTypeEnum.STATUSCLOSE:
                        Unsubscribe(session, "STATUS");
                        break;
                    case MessageTypeEnum.WRITE:
                        {
                            var arg = (WriteArgument)argument(typeof(WriteArgument));
                            Write(name, session, arg.MessageGuid, new[] { arg.VariableCode }, new[] { arg.VariableValue });
                            break;
                        }
                    case MessageTypeEnum.BATCHWRITE:
                        {
                            var arg = (BatchWriteArgument)argument(typeof(BatchWriteArgument));
                            Write(name, session, arg.MessageGuid, arg.VariableCodes, arg.VariableValues);
                            break;
                        }
                    case MessageTypeEnum.SYSTEMSTATUS:
                        // Each database connection is tested synchronously before this single
                        // reply is sent.
                        Reply(name, session, new SystemStatusMessage
                        {
                            Timescale = DateTime.Now,
                            DBStatus = dbs.Select(db => new DataBaseStatus
                            {
                                PK = db.PK,
                                Name = db.SDBNAME,
                                Status = Database.Server.ValidateConnection(db) ? SystemtatusEnum.正常 : SystemtatusEnum.无法连接
                            }).ToList()
                        });
                        break;
                    case MessageTypeEnum.SQL:
                        {
                            var select = new Database.DatabaseSelect(sdbfile, (SQLArgument)argument(typeof(SQLArgument)));
                            // Each result block produced by the read is sent as its own reply.
                            select.OnRead += (s, m) => Reply(name, session, m);
                            select.Read(out int allcount);
                            break;
                        }
                    case MessageTypeEnum.ARCHIVEDATA:
                        {
                            //有独立数据库的变量从其数据库查询，其余从归档服务查询（在线程池上等待，不占用 websocket 的事件循环）
                            var arg = (ArchiveDataArgument)argument(typeof(ArchiveDataArgument));
                            // Example: for Variables [A, B] where only A has its own database, A
                            // is answered in a first reply and B in a second, both with the same
                            // message guid.
                            var owndb = variables.FindAll(v => v.PK_DB.HasValue && arg.Variables.Contains(v.SVARCODE));
                            if (owndb.Count > 0)
                                Reply(name, session, new ArchiveDataMessage<ArchiveStruct> { Guid = arg.MessageGuid, Result = owndb.Select(v => new ResponseArchive<ArchiveStruct> { PK = v.PK, SVARCODE = v.SVARCODE, Value = OperationArchiveData.GetOperationArchive(v, sdbfile)?.GetArchive<ArchiveStruct>(v, arg) }).ToList() });
                            var codes = arg.Variables.Except(owndb.Select(v => v.SVARCODE)).ToList();
                            if (codes.Count > 0)
                                Reply(name, session, new ArchiveDataMessageSmall<ArchiveStructSmall> { Guid = arg.MessageGuid, Result = Task.Run(() => archiveServer.ProtocolVariableArchiveHandler.GetProtocol(codes, arg.StartTime, arg.EndTime, alldata)).Result });
                            break;
                        }
                    case MessageTypeEnum.ALARMDATA:
                        {
                            var arg = (ArchiveDataArgument)argument(typeof(ArchiveDataArgument));
                            var asked = variables.FindAll(v => arg.Variables.Contains(v.SVARCODE));
                            // Unlike ARCHIVEDATA, both sources are merged into one reply;
                            // requested codes that are not configured variables are dropped.
                            var result = Task.Run(() => archiveServer.AlarmVariableAchiveHandler.GetAlarm(asked.FindAll(v => !v.PK_DB.HasValue), arg, alldata)).Result;
                            result.AddRange(asked.FindAll(v => v.PK_DB.HasValue).Select(v => new ResponseArchive<AlarmStruct> { PK = v.PK, SVARCODE = v.SVARCODE, Value = OperationArchiveData.GetOperationArchive(v, sdbfile)?.GetArchive<AlarmStruct>(v, arg) }));
                            Reply(name, session, new ArchiveDataMessage<AlarmStruct> { Guid = arg.MessageGuid, Result = result });
                            break;
                        }
                    case MessageTypeEnum.BUILD:
                    case MessageTypeEnum.BUILDALL:
                        // Both build commands only restart the scheduler's script jobs.
                        scheduler?.ReStartScriptJob();
                        break;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex, "命令处理错误：" + name);
            }
        }

        private void Write(string name, string session, Guid messageguid, string[] codes, string[] values)
        {
            // Values are grouped by channel so that each protocol receives one write call.
            var groups = new Dictionary<Guid, VariableWriteGroup>();
            var groupvalues = new Dictionary<Guid, List<object>>();
            for (int i = 0; i < codes.Length; i++)
            {
                var variable = variables.Find(row => row.SVARCODE == codes[i]);
                // Unknown codes, and variables not run by any channel, are skipped without a
                // reply.
                if (variable == null || !variablechannel.TryGetValue(codes[i], out var channelpk))
                    continue;
                if (!groups.ContainsKey(channelpk))
                {
                    // The group's DevicePK comes from the first variable seen for that channel.
                    groups[channelpk] = new VariableWriteGroup { ChannelPK = channelpk, DevicePK = variable.PK_DEVICE, Variables = new List<KR_VARIABLE>() };
                    groupvalues[channelpk] = new List<object>();
                }
                groups[channelpk].Variables.Add(variable);
                // values[i] pairs with codes[i], so values must be at least as long as codes.
                groupvalues[channelpk].Add(values[i]);
                // Each code waits for its own completion event, which answers the write with the
                // variable's resulting value and quality.
                pendingwrites[codes[i]] = Tuple.Create(name, session, messageguid);
            }
            // Example: codes [A, B, C] with A and C on channel 1 and B on channel 2 give two
            // calls, one with [A, C] and one with [B].
            foreach (var group in groups.Values)
                protocols[group.ChannelPK.Value].AsyncWriteValue(group.Variables.Select(v => v.SVARCODE).ToArray(), groupvalues[group.ChannelPK.Value].ToArray(), group);
        }

        private void Subscribe(string name, string session, string kind, int intervalsecond, Func<object> result)
        {
            var cts = new CancellationTokenSource();
            var key = session + "|" + kind;
            // An existing loop for the same session and kind is cancelled and replaced.
            if (subscriptions.TryRemove(key, out var old))
                old.Cancel();
            subscriptions[key] = cts;
            new Thread(() =>
            {
                // The first result is sent at once. The loop then waits the interval, at least one
                // second (0 becomes 1), and the cancellation handle wakes it immediately on
                // cancel.
                while (!cts.IsCancellationRequested)
                {
                    Reply(name, session, result());
                    cts.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(Math.Max(1, intervalsecond)));
                }
            }) { IsBackground = true }.Start();
        }

        private void Unsubscribe(string session, string kind)
        {
            // Does nothing if no loop of that kind is running.
            if (subscriptions.TryRemove(session + "|" + kind, out var cts))
                cts.Cancel();
        }

        private void CloseSubscriptions(string session)
        {
            Unsubscribe(session, "SIMDATA");
            Unsubscribe(session, "STATUS");
        }

        private void Reply(string name, string session, object result)
        {
            // Without a websocket port on the command line, replies are dropped.
            websocket?.SendResult(name, session, result);
        }
        #endregion

        /// <summary>
        /// 内部变量、报警变量及无配置程序集的协议所用通道
        /// </summary>
        class VariableChannel : Channel
        {
        }

        /// <summary>
        /// 内部变量、报警变量按文件夹所分设备，及无配置程序集的协议所用设备
        /// </summary>
        class VariableDevice : Device
        {
        }
    }
}
