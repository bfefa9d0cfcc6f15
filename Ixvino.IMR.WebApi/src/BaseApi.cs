/*
 * Serves as the base for the API classes. The constructor runs the model initialisation once, if
 * it has not finished, and gives each instance its own database context for subclasses to use. The
 * caller must supply the login user, either directly or as a protobuf buffer, before calling any
 * subclass method that reads LoginUser. SendCommand turns a message into JSON, compresses it and
 * sends it as a single UDP datagram in the background.
 */
using System;
using System.Text;
using System.IO;
using System.Linq;
using Ixvino.IMR.Model;
using Ixvino.IMR.Socket;

namespace Ixvino.IMR.WebApi
{
    public class BaseApi
    {
        public BaseApi()
        {
            // Every new instance checks this flag, so Init runs only while ModelBase still reports
            // it is not finished.
            if (!ModelBase.IsFinished)
            {
                ModelBase.Init();
            }
            db = new IMRDbContext();
        }
        /// <summary>
        /// 设置程序运行目录
        /// </summary>
        /// <param name="assemblypath"></param>
        public void SetAssemblyPath(string assemblypath)
        {
            this.AssemblyPath = assemblypath;
        }
        /// <summary>
        /// 在非normal模式下运行中需明确操作用户信息
        /// </summary>
        /// <param name="lguser"></param>
        public void TransmitLoginUser(LoginUser lguser)
        {
            loginuser = lguser;
        }
        /// <summary>
        /// 在SiteRuntime.API中建立实例后需立刻传入LoginUser的值
        /// </summary>
        /// <param name="loginuserbuffer"></param>
        /// <remarks>
        /// 此方法建议在提交到API前在客户端SiteRuntim.API构造体里运行
        /// </remarks>
        public byte[] SetLoginUser(byte[] loginuserbuffer)
        {
            MemoryStream input = new MemoryStream(loginuserbuffer);
            // The buffer is deserialized, LastActiveTime is set and the object is serialized
            // again, so the caller gets back a buffer with the refreshed activity time.
            this.loginuser = ProtoBuf.Serializer.Deserialize<LoginUser>(input);
            loginuser.LastActiveTime = DateTime.Now;
            input.Dispose();
            MemoryStream output = new MemoryStream();
            ProtoBuf.Serializer.Serialize(output, loginuser);
            byte[] buffer = output.ToArray();
            output.Dispose();
            return buffer;
        }
        /// <summary>
        /// 用户登录信息
        /// </summary>
        public LoginUser LoginUser
        {
            get
            {
                return loginuser;
            }
        }
        LoginUser loginuser;
        protected IMRDbContext db;
        protected string AssemblyPath;

        /// <summary>
        /// 复制模型基类属性
        /// </summary>
        /// <param name="modelupdate"></param>
        /// <param name="modeledited"></param>
        public void CopyModel(ref ModelBase modelupdate, ref ModelBase modeledited)
        {
            Type mtype = modelupdate.GetType();
            // Only the runtime types are compared, and a mismatch throws.
            if (mtype != modeledited.GetType())
                throw new Exception("CopyModel的参数类型不一致");
        }
        public void SendCommand(System.Net.IPEndPoint ip,MessageTypeEnum messagetype,string websocketsessionid,Guid sessionid,byte[] args)
        {
            System.Net.Sockets.UdpClient tempudp = new System.Net.Sockets.UdpClient();
            UpperMessage message = new UpperMessage { MessageType = messagetype, WebSocketSessionID = websocketsessionid, SessionID = sessionid, MessageBody = args };
            // The datagram is one 0 byte followed by the compressed JSON of the message.
            byte[] tempbuffer = new byte[] { 0 }.Concat(ZipHelper.Compress(new JsonSerializeProvider().Serialize(message))).ToArray();

            // The send runs on a thread-pool task that is not awaited, so this method returns
            // before the datagram goes out and the caller never sees a send failure.
            System.Threading.Tasks.Task.Run(async () =>
            {
                await tempudp.SendAsync(tempbuffer, tempbuffer.Length, ip);
            });
        }
    }
}
