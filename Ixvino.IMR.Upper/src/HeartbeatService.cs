/*
 * Runs this controller's link to a heartbeat server over a DotNetty client. The constructor
 * validates the addresses and local GUID, fills the shared UpperStatusMessage singleton and builds
 * the endpoints. Start then registers and blocks in the client's send loop. Incoming messages are
 * dispatched by type: heartbeat requests are answered with the current status, device and
 * monitoring traffic is copied to a named pipe and an event, and deploy and restart requests are
 * handed to subscribers or to SocketCommand. The static fields are shared by every instance, and
 * each constructor call overwrites them.
 */
using Ixvino.IMR.Model;
using Ixvino.IMR.Socket.DotNettyNew;
using Ixvino.IMR.UpperLibrary;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Net;
using System.Text;
using System.Threading;

namespace Ixvino.IMR.Upper
{
    /// <summary>
    /// Call the constructor, then Start; the send helpers only use the client that Start creates.
    /// </summary>
    public class HeartbeatService
    {
        /// <summary>
        /// 心跳包服务器地址
        /// </summary>
        private IPEndPoint serverhost;

        /// <summary>
        /// 本机GUID
        /// </summary>
        public static Guid pkupperentity;

        /// <summary>
        /// 心跳包服务器IP地址
        /// </summary>
        public static IPAddress serverip;

        /// <summary>
        /// 云服务地址
        /// </summary>
        public static string cloudurl;

        /// <summary>
        /// 命令服务器地址
        /// </summary>
        public static IPAddress commandip;

        /// <summary>
        /// 命令服务器端口
        /// </summary>
        public static int commandport;

        /// <summary>
        /// 数据库文件目录
        /// </summary>
        public static string dbfilepath;

        /// <summary>
        /// 服务路径
        /// </summary>
        public static string servicefilepath;

        /// <summary>
        /// 数据表映射配置
        /// </summary>
        public static Dictionary<string, string[]> dataTables;


        /// <summary>
        /// When this event has subscribers, a Deploy request is passed to them and Deploy below is
        /// not called.
        /// </summary>
        public event BeginDeployEventHandler BeginDeploy;

        public event EndDeployExceptionEventHandler EndDeploy;

        public event ReStartEventHandler ReStartEvent;

        public event DeployExceptionEventHandler ThrowException;

        public event RedirectMessageEventHandler RedirectMessage;

        /// <summary>
        /// 命令服务器地址
        /// </summary>
        private IPEndPoint commandhost;
        /// <summary>
        /// 上层控制器UDP客户端
        /// </summary>
        private DotNettyClient UDPClient;

        /// <summary>
        /// Incoming device traffic is only written to the pipe while this is non-null; the setter
        /// is internal, so the pipe is attached from inside the assembly.
        /// </summary>
        public NamedPipeServerStream PipeStream { get; internal set; }

        public HeartbeatService(string heartbeatserverip, string heartbeatserverport, string commandserverip, string commandserverport, string sguid, string scloudurl,string sdbfilepath, Dictionary<string, string[]> sdataTables)
        {
            LogHelper.Info($"心跳包服务初始化...");
            //解析一下心跳包IP地址
            bool serveripvalid = IPAddress.TryParse(heartbeatserverip, out serverip);
            // int.TryParse accepts any Int32, so a port such as 70000 passes this check, but the
            // IPEndPoint constructor at the end then throws ArgumentOutOfRangeException.
            bool portvalid = int.TryParse(heartbeatserverport, out int port);
            bool guidvalid = Guid.TryParse(sguid, out pkupperentity);
            bool commandipvalid = IPAddress.TryParse(commandserverip, out commandip);
            bool commandportvalid = int.TryParse(commandserverport, out commandport);

            // These three fields are assigned before any validation, so they keep the new values
            // even when a check below throws.
            cloudurl = scloudurl;
            dbfilepath = sdbfilepath;
            dataTables = sdataTables;

            // The checks run in this order, and only the first invalid value is logged and thrown.
            if (!serveripvalid)
            {
                //如果心跳包IP地址不合法抛出异常
                var ex = new Exception($"心跳包接收IP地址 {heartbeatserverip} 不合法");
                LogHelper.Error(ex);
                throw ex;
            }

            if (!portvalid)
            {
                //如果心跳包端口不合法抛出异常
                var ex = new Exception($"心跳包接收端口 {heartbeatserverport} 不合法");
                LogHelper.Error(ex);
                throw ex;
            }
            if (!guidvalid)
            {
                //如果本机唯一码不合法抛出异常
                var ex = new Exception($"本机唯一码 {sguid} 不合法");
                LogHelper.Error(ex);
                throw ex;
            }
            if (!commandipvalid)
            {
                //如果命令服务端IP地址不合法抛出异常
                var ex = new Exception($"命令服务器IP地址 {commandserverip} 不合法");
                LogHelper.Error(ex);
                throw ex;
            }

            if (!commandportvalid)
            {
                //如果命令服务端端口不合法抛出异常
                var ex = new Exception($"命令服务器端口 {commandserverport} 不合法");
                LogHelper.Error(ex);
                throw ex;
            }

            // Ports start at 0 and the version at 1.1 with firmware 1; these status fields go out
            // with every heartbeat reply.
            UpperStatusMessage.Instance.WebPort = 0;
            UpperStatusMessage.Instance.OpcUaPort = 0;
            UpperStatusMessage.Instance.Message = "启动";
            UpperStatusMessage.Instance.FirmwareVersion = 1;
            UpperStatusMessage.Instance.MainVersion = 1;
            UpperStatusMessage.Instance.SubVersion = 0;

            if (!Env.IsRunningOnMono())
            {
                //读取机器信息
                var machineinfo = new MachineInfo();
                //这台电脑的CPU序列号
                UpperStatusMessage.Instance.CPUSerialNumber = machineinfo.GetCPUSerialNumber();
                //这台电脑的BIOS序列号
                UpperStatusMessage.Instance.BIOSSerialNumber = machineinfo.GetBIOSSerialNumber();
            }
            else
            {
                // Under Mono the hardware query is skipped and fixed placeholder serials are used,
                // so all Mono hosts report the same pair.
                UpperStatusMessage.Instance.CPUSerialNumber = "MONOCPU";
                UpperStatusMessage.Instance.BIOSSerialNumber = "MONOBIOS";
            }



            Ixvino.IMR.Upper.Version.Read();
            //定义一下UDP客服端连接到的服务端的地址
            serverhost = new IPEndPoint(serverip, port);
            // commandhost is built from the validated command address but is not read anywhere in
            // this class.
            commandhost = new IPEndPoint(commandip, commandport);
        }

        /// <summary>
        /// 开始跑起来
        /// </summary>
        public void Start()
        {
            // The register message identifies this machine by its GUID and hardware serials and is
            // reused on every retry.
            var message = new UpperMessage();
            message.MessageType = MessageTypeEnum.Register;
            message.UpperPK = pkupperentity;
            message.BIOSSerialNumber = UpperStatusMessage.Instance.BIOSSerialNumber;
            message.CPUSerialNumber = UpperStatusMessage.Instance.CPUSerialNumber;
            while (true)
            {
                try
                {
                    // Each attempt creates a fresh client and subscribes the handler on it. A
                    // failed attempt leaves the old client's subscription behind and is not
                    // disposed.
                    UDPClient = new DotNettyClient(serverhost);
                    UDPClient.Start().Wait();
                    UDPClient.ClientReceivedHandler.ClientCommandReceived += Receiver_Received;
                    // Blocks while SendForever runs. If it completes normally the loop breaks and
                    // Start returns.
                    UDPClient.SendForever(message).Wait();
                }
                catch (Exception)
                {
                    // Any exception from connecting or sending is logged without its details, and
                    // the whole attempt is retried after 5 s, indefinitely.
                    LogHelper.Info("心跳包>>>>>发送异常,5000ms后重试");
                    System.Threading.Thread.Sleep(5000);
                    continue;
                }
                break;

            }

        }
        /// <summary>
        /// debug消息
        /// </summary>
        /// <param name="sdebugmessage"></param>
        /// <param name="websocketsessionid"></param>
        internal void SendDebug(string sdebugmessage, string websocketsessionid)
        {

            // Before Start has assigned a client, debug messages are silently dropped.
            if (UDPClient != null)
            {
                // TrimEnd removes any trailing mix of CR and LF characters, e.g. "ok\n\r\n"
                // becomes "ok". The text stays in the shared status object, so later heartbeat
                // replies carry it too.
                UpperStatusMessage.Instance.DebugMessage = sdebugmessage.TrimEnd("\r\n".ToCharArray());
                var message = new UpperMessage();
                message.MessageType = MessageTypeEnum.UpperHeartbeat;
                message.MessageBody = UpperStatusMessage.Instance.ToBinary();
                message.UpperPK = HeartbeatService.pkupperentity;
                message.WebSocketSessionID = websocketsessionid;
                UDPClient.SendOnce(message).Wait();
            }

        }
        internal void SendOnce(MessageTypeEnum messageType, JObject message, string websocketsessionid)
        {
            // A null message sends nothing. The body is the JSON text encoded as UTF-8.
            if (message != null)
            {
                var sendmessage = new UpperMessage();
                sendmessage.MessageType = messageType;
                sendmessage.MessageBody = System.Text.Encoding.UTF8.GetBytes(message.ToString());
                sendmessage.WebSocketSessionID = websocketsessionid;
                sendmessage.UpperPK = HeartbeatService.pkupperentity;
                UDPClient.SendOnce(sendmessage).Wait();
            }
        }
        private void Receiver_Received(object sender, UpperMessage message, IPEndPoint host)
        {
            switch (message.MessageType)
            {
                case MessageTypeEnum.UpperHeartbeat:
                    {
                        // The incoming heartbeat is sent back as it is, keeping its type and
                        // session IDs, with only the body replaced by the current status.
                        message.MessageBody = UpperStatusMessage.Instance.ToBinary();
                        UDPClient.SendOnce(message).Wait();
                        break;
                    }
                case MessageTypeEnum.QRScanner:
                case MessageTypeEnum.PLC:
                case MessageTypeEnum.PLCWriteMask:
                case MessageTypeEnum.PLCTagClick:
                case MessageTypeEnum.IOButton:
                case MessageTypeEnum.IOLight:
                case MessageTypeEnum.LightWatcher:
                case MessageTypeEnum.MonitoringButton:
                case MessageTypeEnum.MonitoringStorage:
                case MessageTypeEnum.MonitoringT:
                case MessageTypeEnum.MonitoringTH:
                case MessageTypeEnum.MonitoringIR:
                case MessageTypeEnum.MonitoringMachine:
                case MessageTypeEnum.Alarm:
                    {
                        // Forwarded first to the pipe, if one is attached, then to RedirectMessage
                        // subscribers.
                        SendMessageWithPipe(message);
                        RedirectMessage?.Invoke(message);
                        break;
                    }
                case MessageTypeEnum.Deploy:
                    {
                        {
                            // The body must be a UTF-8 JSON string array naming what to deploy,
                            // e.g. ["a","b"].
                            string[] deploytype = JsonConvert.DeserializeObject<string[]>(System.Text.Encoding.UTF8.GetString(message.MessageBody));

                            if (BeginDeploy != null)
                                BeginDeploy.Invoke(deploytype, message.SessionID, message.WebSocketSessionID);
                            else
                                Deploy(deploytype, message.SessionID, message.WebSocketSessionID);
                        }
                        break;
                    }
                case MessageTypeEnum.ReStart:
                    {
                        // Restart is only signalled; without subscribers nothing happens. Message
                        // types not listed here are ignored.
                        ReStartEvent?.Invoke(message);
                    }
                    break;
            }
        }
        public void SendMessageWithPipe(UpperMessage message)
        {
            if (PipeStream != null)
            {
                // The serialized message bytes are written to the pipe as they are, with no extra
                // length prefix added here.
                var buffer = message.ToBinary();
                PipeStream.Write(buffer, 0, buffer.Length);
            }

        }

        public void Deploy(string[] deploytype, Guid sessionid, string websocketsessionid)
        {
            // Hands the deploy to SocketCommand with two callbacks. The first sends a status
            // heartbeat tagged with both session IDs and then raises EndDeploy. The second passes
            // the error to ThrowException.
            SocketCommand.Deploy(deploytype, sessionid, websocketsessionid, (servicesender, servicee) =>
                {
                    var message = new UpperMessage();
                    message.MessageBody = UpperStatusMessage.Instance.ToBinary();
                    message.SessionID = sessionid;
                    message.WebSocketSessionID = websocketsessionid;
                    message.MessageType = MessageTypeEnum.UpperHeartbeat;
                    message.UpperPK = HeartbeatService.pkupperentity;
                    // Uses UDPClient directly, so this expects Start to have created the client.
                    UDPClient.SendOnce(message).Wait();
                    EndDeploy?.Invoke(deploytype, websocketsessionid);
                },
                (sender, deployex) =>
                {
                    ThrowException?.Invoke(deployex, websocketsessionid);

                });

        }
    }
}
