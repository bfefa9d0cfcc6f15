/*
 * Starts the core worker as a child process, watches it through two local UDP-style receivers, and
 * links it to a remote operations platform through a HeartbeatService. Start reads the JSON config
 * and wires the heartbeat events before it opens the log and liveness receivers, launches the core
 * and starts the heartbeat. All handlers share static state: the process map keyed by launch key,
 * the systemstates map holding the last core liveness time, and coreserverip, which is the
 * endpoint of the last accepted core signal. Alarm requests are answered locally when the core has
 * gone quiet; every other request is forwarded to the core. Deploy and restart events stop,
 * relaunch and report on the core through CloseAll and StartService.
 */
using Ixvino.IMR.Model;
using Ixvino.IMR.Model.Message;
using Ixvino.IMR.Socket;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Ixvino.IMR.Upper
{
    /// <summary>
    /// 上位机本体
    /// </summary>
    internal static class IMRServer
    {
        /// <summary>
        /// Port the log receiver listens on; each message received there is timestamped, printed
        /// and relayed as debug text.
        /// </summary>
        private const int IMRLOGPORT = 15150;

        private const int IMRPROGPORT = 15151;

        /// <summary>
        /// Port the core liveness receiver listens on; every protobuf bool received there refreshes
        /// the core's last-seen time.
        /// </summary>
        private const int IMRCOREPORT = 15152;

        private static Receiver<string> recvlog;



        private static Receiver<bool> recvcore;



        /// <summary>
        /// Set only by Recvcore_Received from a loopback sender; messages forwarded to the core go
        /// to this endpoint.
        /// </summary>
        private static IPEndPoint coreserverip;



        private static string sdbfilepath;

        private static string websocketport;



        private static string sservicefilepath;



        private static string scorepath;



        private static HeartbeatService heartbeat;



        private static bool bshowsubwindow;



        /// <summary>
        /// Launch key to child process. A key mapped to null marks a launch in progress or one
        /// whose Process.Start did not complete.
        /// </summary>
        private static Dictionary<string, Process> processes;



        private static Guid pkupperentity;



        private static int IMRID;



        /// <summary>
        /// Holds the time of the last accepted core liveness signal under the key "imrcore". It is
        /// concurrent because receiver callbacks and heartbeat events may run on different threads.
        /// </summary>
        private static ConcurrentDictionary<string, DateTime> systemstates;



        [DllImport("kernel32.dll", EntryPoint = "SetConsoleCtrlHandler")]

        private static extern bool SetConsoleCtrlHandler(ControlCtrlDelegate HandlerRoutine, bool Add);
        private static ControlCtrlDelegate cancelHandler = new ControlCtrlDelegate(IMRServer.HandlerRoutine);

        public delegate bool ControlCtrlDelegate(int CtrlType);

        /// <summary>
        /// Logs the close code, tells the platform, and kills the children. It returns false, so
        /// under the Windows console control rules the next handler, normally the default
        /// termination, still runs.
        /// </summary>
        public static bool HandlerRoutine(int CtrlType)
        {
            LogHelper.Info($"上位机程序已被关闭，代码：{CtrlType}");

            heartbeat.SendDebug($"上位机程序已被关闭，代码：{CtrlType}", "");

            CloseAll();

            return false;
        }



        /// <summary>
        /// 启动
        /// </summary>
        public static void Start()

        {

            // The host's own process id is passed as the last argument to every child process.
            IMRID = Process.GetCurrentProcess().Id;



            sdbfilepath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.sqlite");

            // Combining with an empty string yields the base directory itself, which is used both
            // as the working folder and as the place where service dlls are looked up.
            scorepath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "");



            dynamic config = JsonHelper.ReadJsonToModel<dynamic>(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json"));

            string srguid = config.RuntimeGUID;

            // Guid.Parse throws on a malformed RuntimeGUID, so startup stops before any receiver
            // or child process exists.
            pkupperentity = Guid.Parse(srguid);

            string heartbeatserverip = config.heartbeatserverip;

            string heartbeatserverport = config.heartbeatserverport;

            string cloudserver = config.cloudserver;

            string commandserverip = config.commandserverip;

            string commandserverport = config.commandserverport;

            bshowsubwindow = config.showsubwindow;

            websocketport = config.websocketport;

            // Each comma-separated config string becomes a string array under its own name. For
            // example, "a,b" becomes ["a","b"]. The whole map is handed to HeartbeatService.
            Dictionary<string, string[]> argdir = new Dictionary<string, string[]>();

            string sdataproject = config.dataproject;

            argdir.Add("dataproject", sdataproject.Split(","));

            string sdatapage = config.datapage;

            argdir.Add("datapage", sdatapage.Split(","));

            string sdatapower = config.datapower;

            argdir.Add("datapower", sdatapower.Split(","));

            string sdataprotocol = config.dataprotocol;

            argdir.Add("dataprotocol", sdataprotocol.Split(","));

            string sdatabaseinfo = config.databaseinfo;

            argdir.Add("databaseinfo", sdatabaseinfo.Split(","));

            string sdataprogram = config.dataprogram;

            argdir.Add("dataprogram", sdataprogram.Split(","));

            string stoUpdateTable = config.toUpdateTable;

            argdir.Add("toUpdateTable", stoUpdateTable.Split(","));


            systemstates = new ConcurrentDictionary<string, DateTime>();

            heartbeat = new HeartbeatService(heartbeatserverip, heartbeatserverport, commandserverip, commandserverport, srguid, cloudserver, sdbfilepath, argdir);

            // Handlers are attached before heartbeat.Start so that no deploy, restart or redirect
            // event is raised without a subscriber.
            heartbeat.BeginDeploy += new BeginDeployEventHandler(Heartbeat_BeginDeploy);

            heartbeat.EndDeploy += new EndDeployExceptionEventHandler(Heartbeat_EndDeploy);

            heartbeat.ThrowException += new DeployExceptionEventHandler(Heartbeat_ThrowException);

            heartbeat.RedirectMessage += new RedirectMessageEventHandler(Heartbeat_RedirectMessage);

            heartbeat.ReStartEvent += new ReStartEventHandler(Heartbeat_ReStartEvent);



            recvlog = new Receiver<string>(IMRLOGPORT, new StringSerializeProvider());



            recvcore = new Receiver<bool>(IMRCOREPORT, new ProtobufSerializeProvider());

            recvlog.Received += new ReceivedEventHandler<string>(ReceiveLog);

            recvcore.Received += new ReceivedEventHandler<bool>(Recvcore_Received);



            // The receivers start before the core is launched, so they are already listening when
            // its first logs and liveness signals arrive.
            recvlog.Start();



            recvcore.Start();



            // The map must exist before StartService, which reads and writes it.
            processes = new Dictionary<string, Process>();

            StartService(scorepath);

            LogHelper.Info($"imr服务已启动");

            heartbeat.Start();

            LogHelper.Info($"心跳包服务已启动");

        }



        private static void Heartbeat_RedirectMessage(UpperMessage message)

        {

            // Only alarm requests get the staleness check. Any other type, or an alarm with no
            // recorded core time, goes straight to the core.
            if (message.MessageType == MessageTypeEnum.Alarm)
            {

                if (systemstates.ContainsKey("imrcore"))
                {

                    DateTime imrcoretime;



                    if (systemstates.TryGetValue("imrcore", out imrcoretime))
                    {

                        // Stale means the last signal is older than five minutes. For example,
                        // last seen 10:00 and now 10:06 gives 10:00 < 10:01, so a 服务未启动 status
                        // is sent back to the requesting session and the message is not forwarded.
                        if (DateTime.Compare(imrcoretime, DateTime.Now.AddMinutes(-5)) < 0)
                        {

                            JObject body = new JObject();

                            body.Add("IMRCOREStatus", SystemtatusEnum.服务未启动.ToString());

                            heartbeat.SendOnce(MessageTypeEnum.Alarm, body, message.WebSocketSessionID);

                            return;
                        }
                    }

                }
            }

            // A new Sender is created for each forward and used once.
            Sender sender = new Sender(coreserverip, new ProtobufSerializeProvider());

            sender.SendOnce(message);
        }



        private static void Heartbeat_ReStartEvent(UpperMessage message)

        {

            //1 关闭所有服务

            CloseAll();

            // After the kill, the code waits three seconds before relaunching.
            Thread.Sleep(3000);

            //2 启动所有服务

            JObject body = new JObject();

            //2.1 启动服务

            try
            {

                StartService(scorepath);

                // The result is "success" whenever StartService returns without throwing,
                // including the cases where it returns early.
                body.Add("Result", "success");

                body.Add("Exception", null);

            }
            catch (Exception ex)
            {

                body.Add("Result", "fail");

                body.Add("Exception", ex.Message);

            }

            //2.2 服务启动完成，回报给中心简易运维平台

            string strbody = "现在开始重启。。。。。。。。。。。";

            //2.2.2 软件DEBUG展示

            heartbeat.SendDebug(strbody, message.WebSocketSessionID);



            heartbeat.SendOnce(MessageTypeEnum.Restart, body, message.WebSocketSessionID);

        }



        private static void ReceiveLog(object sender, string message, IPEndPoint host)

        {

            string timeNow = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // Console.Write adds no newline, so line breaks come only from the message text. The
            // timestamp is joined to the message with no separator.
            Console.Write(timeNow + message);

            heartbeat.SendDebug(timeNow + message, "");

        }



        /// <summary>

        /// recvcore数据接收事件

        /// </summary>

        /// <param name="message"></param>

        private static void Recvcore_Received(object sender, bool message, IPEndPoint host)

        {

            // Only loopback senders count as the core. Any other source is logged and leaves both
            // coreserverip and the last-seen time unchanged.
            if (!IsLocalEndPoint(host))
            {

                LogHelper.Info("忽略非本机core信号：" + host);

                return;

            }

            coreserverip = host;

            DateTime oldTime;

            // TryUpdate replaces the time only if it still equals oldTime. If another update
            // changes it in between, this signal is dropped and the value already stored stays.
            if (systemstates.ContainsKey("imrcore") && systemstates.TryGetValue("imrcore", out oldTime))

            {

                // key exists and oldTime is now the value for key

                systemstates.TryUpdate("imrcore", DateTime.Now, oldTime);

            }

            else
            {

                systemstates.TryAdd("imrcore", DateTime.Now);

            }
        }



        private static bool IsLocalEndPoint(IPEndPoint host)
        {
            if (host == null || host.Address == null)
                return false;

            IPAddress address = host.Address.IsIPv4MappedToIPv6 ? host.Address.MapToIPv4() : host.Address;

            return IPAddress.IsLoopback(address);
        }



        /// <summary>

        /// 开启服务，默认开启com服务

        /// </summary>

        /// <param name="dir"></param>

        private static void StartService(string dir)

        {

            // When hardware verification fails, an error is logged and no core is launched.
            // Callers are not told this happened.
            if (Version.Verification() == false)
            {

                LogHelper.Error("上位机硬件验证未通过...请联系厂商");

                return;

            }

            string servicecmd = "imrcore.dll";

            string servicearg = "";

            StartService(servicecmd, servicearg);

        }



        /// <summary>

        /// 开启服务，底层servicearg如果不为null，则servicecmd就是服务的Main类型主名称

        /// </summary>

        /// <param name="servicecmd"></param>

        /// <param name="servicearg"></param>

        private static void StartService(string servicecmd, string servicearg)

        {

            LogHelper.Info("启动服务servicecmd：" + servicecmd);

            LogHelper.Info("启动服务servicearg：" + servicearg);

            // The key is the command, followed by a space and the argument when there is one, all
            // upper-cased. For example, "imrcore.dll" with no argument becomes "IMRCORE.DLL".
            string processKey = servicecmd;

            if (!string.IsNullOrEmpty(servicearg))

                processKey += " " + servicearg;

            processKey = processKey.ToUpper();



            // A named service is launched only if <servicearg>.dll exists in the base directory;
            // otherwise the call returns silently.
            if (!string.IsNullOrEmpty(servicearg))

            {

                string dllpath = Path.Combine(scorepath, servicearg + ".dll");

                if (!File.Exists(dllpath))

                    return;

            }



            // A key that already holds a Process is never launched again until CloseAll clears the
            // map.
            if (processes.ContainsKey(processKey) && processes[processKey] != null)

                return;



            if (!processes.ContainsKey(processKey))

                processes.Add(processKey, null);



            ProcessStartInfo pinfo = new ProcessStartInfo();



            LogHelper.Info("启动服务pinfo：" + pinfo);

            if (Env.IsRunningOnMono())

            {

                pinfo.FileName = "mono";



                // Arguments are ordered as optional servicearg, database path, websocket port,
                // then host process id.
                if (string.IsNullOrEmpty(servicearg))


                    pinfo.Arguments = "\"" + Path.Combine(scorepath, servicecmd) + "\" \"" + sdbfilepath + "\" " + websocketport + " " + IMRID;

                else
                    pinfo.Arguments = "\"" + Path.Combine(scorepath, servicecmd) + "\" " + servicearg + " \"" + sdbfilepath + "\" " + websocketport + " " + IMRID;

            }
            else
            {

                pinfo.FileName = "dotnet";



                if (string.IsNullOrEmpty(servicearg))

                    pinfo.Arguments = servicecmd + " \"" + sdbfilepath + "\" " + websocketport + " " + IMRID;


                else
                    pinfo.Arguments = servicecmd + " " + servicearg + " \"" + sdbfilepath + "\" " + websocketport + " " + IMRID;

            }



            LogHelper.Info("启动服务pinfo.Arguments：" + pinfo.Arguments);

            pinfo.WorkingDirectory = scorepath;

            pinfo.UseShellExecute = true;


            if (bshowsubwindow == false)

                pinfo.WindowStyle = ProcessWindowStyle.Hidden;

            // Launches pinfo as built above: mono or dotnet with the dll, in the working directory
            // and window style set here. The returned Process replaces the null placeholder under its
            // key.
            var process = Process.Start(pinfo);


            processes[processKey] = process;

        }



        /// <summary>

        /// 关闭所有服务

        /// </summary>

        private static void CloseAll()

        {

            foreach (var item in processes)

            {

                if (item.Value != null)

                {

                    // Only children still running are killed and disposed; exited ones are simply
                    // dropped by the Clear below.
                    if (item.Value.HasExited == false)

                    {

                        item.Value.Kill();

                        item.Value.Dispose();

                    }
                }
            }

            // Clearing the map empties the launch keys, so the next StartService call launches
            // again. EndDeploy also checks for an empty map to decide whether to relaunch.
            processes.Clear();
        }


        /// <summary>

        /// 部署信息开始事件

        /// </summary>

        /// <param name="deploytype"></param>

        /// <param name="sessionid"></param>

        private static void Heartbeat_BeginDeploy(string[] deploytype, Guid sessionid, string websocketsessionid)

        {

            string strbody = "开始更新。。。。。。。。。。。";

            //1 日志记录

            LogHelper.Info(strbody);

            //2 软件DEBUG展示

            heartbeat.SendDebug(strbody, websocketsessionid);

            // PROTOCOL and FIRMWARE deployments stop every child before heartbeat.Deploy runs;
            // other deploy types leave the core running.
            if (deploytype.Contains("PROTOCOL") || deploytype.Contains("FIRMWARE"))
            {

                CloseAll();

            }

            heartbeat.Deploy(deploytype, sessionid, websocketsessionid);

        }



        /// <summary>

        /// dep_complete服务端发送ACK数据给客户端

        /// socket写给websocket

        /// </summary>

        /// <param name="deploytype"></param>

        private static void Heartbeat_EndDeploy(string[] deploytype, string websocketsessionid)

        {

            string strbody = "更新完成。。。。。。。。。。。";

            //1 日志记录

            LogHelper.Info(strbody);

            //2 软件DEBUG展示

            heartbeat.SendDebug(strbody, websocketsessionid);

            //发送给简易运维平台

            JObject body = new JObject();

            body.Add("Result", "success");

            body.Add("Exception", null);

            // Success is reported to the platform before the core is relaunched.
            heartbeat.SendOnce(MessageTypeEnum.End, body, websocketsessionid);

            // The core is relaunched if nothing is running, for example after a PROTOCOL or
            // FIRMWARE deploy closed it or a previous launch was blocked. Otherwise it is
            // relaunched only for those two deploy types.
            if ((processes.Count == 0 || deploytype.Contains("PROTOCOL")) || deploytype.Contains("FIRMWARE"))
            {

                StartService(scorepath);

                LogHelper.Info($"imr服务已启动");
            }

            // The core receives an End message carrying "init" and this host's RuntimeGUID, sent
            // to the last endpoint that sent a liveness signal.
            byte[] initbody = Encoding.Default.GetBytes("init");

            UpperMessage initmessage = new UpperMessage();

            initmessage.MessageBody = initbody;

            initmessage.MessageType = MessageTypeEnum.End;

            initmessage.UpperPK = pkupperentity;

            Sender send = new Sender(coreserverip, new ProtobufSerializeProvider());

            send.SendOnce(initmessage);
        }



        /// <summary>

        /// dep_error服务端发送ACK数据给客户端,异常处理

        /// socket写给websocket

        /// </summary>

        /// <param name="ex"></param>

        /// <param name="websocketsessionid"></param>

        private static void Heartbeat_ThrowException(Exception ex, string websocketsessionid)

        {

            LogHelper.Error(ex);

            heartbeat.SendDebug(ex.Message, websocketsessionid);

            //发送给简易运维平台

            JObject body = new JObject();

            // Failures use the same End message type as success; the platform tells the two apart
            // by Result and Exception.
            body.Add("Result", "fail");

            body.Add("Exception", ex.Message);

            heartbeat.SendOnce(MessageTypeEnum.End, body, websocketsessionid);

        }
    }
}
