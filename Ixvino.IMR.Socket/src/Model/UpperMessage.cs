/*
 * Declares two protobuf-net contracts exchanged with the upper computer. UpperMessage carries a
 * typed message with its body as raw bytes plus identifying keys, and UpperStatusMessage carries
 * port, version and serial data. Each class encodes itself with ToBinary through protobuf-net,
 * whose wire format keys fields by the ProtoMember numbers, so changing a number breaks
 * compatibility with peers that already use it. UpperStatusMessage also exposes a shared Instance
 * that points at whichever object this constructor built most recently.
 */
using ProtoBuf;
using System;
using System.IO;


namespace Ixvino.IMR.Model
{
    /// <summary>
    /// 上位机发送的消息
    /// </summary>
    [ProtoContract]
    public class UpperMessage
    {

        public UpperMessage()
        {
        }

        /// <summary>
        /// 消息类型
        /// </summary>
        [ProtoMember(1)]
        public MessageTypeEnum MessageType { get; set; }


        /// <summary>
        /// 上位机键
        /// </summary>
        [ProtoMember(2)]
        public Guid UpperPK { get; set; }


        /// <summary>
        /// 消息内容
        /// </summary>
        [ProtoMember(3)]
        public byte[] MessageBody { get; set; }


        /// <summary>
        /// 连接到WEB网关的标志
        /// </summary>
        [ProtoMember(4)]
        public string WebSocketSessionID { get; set; }


        /// <summary>
        /// 用于发送方与响应方识别消息一致性
        /// </summary>
        [ProtoMember(5)]
        public Guid SessionID { get; set; }


        /// <summary>
        /// 标识
        /// </summary>
        [ProtoMember(6)]
        public string Tag { get; set; }

        /// <summary>
        /// CPU序列号
        /// </summary>
        [ProtoMember(7)]
        public string CPUSerialNumber { get; set; }

        /// <summary>
        /// BIOS序列号
        /// </summary>
        [ProtoMember(8)]
        public string BIOSSerialNumber { get; set; }

        /// <summary>
        /// 将消息转化为二进制
        /// </summary>
        public byte[] ToBinary()
        {
            // Serializes into an in-memory stream and returns a copy of its contents; the stream
            // is disposed only after ToArray has taken the bytes.
            using (MemoryStream ms = new MemoryStream())
            {
                Serializer.Serialize(ms, this);
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// IMR状态消息类
    /// </summary>
    [ProtoContract]
    public class UpperStatusMessage
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public UpperStatusMessage()
        {
            // Every call of this constructor, including the one inside Instance, replaces the
            // shared instance, so Instance returns the newest object rather than the first one.
            instance = this;
        }

        /// <summary>
        /// Marked volatile so the unlocked null check in Instance sees a reference written by
        /// another thread.
        /// </summary>
        private static volatile UpperStatusMessage instance;

        /// <summary>
        /// Lock object used only by Instance to guard creation of the first instance.
        /// </summary>
        private static object syncRoot = new Object();


        /// <summary>
        /// Web端口号
        /// </summary>
        [ProtoMember(1)]
        public int WebPort { get; set; }

        /// <summary>
        /// OpcUa端口号
        /// </summary>
        [ProtoMember(2)]
        public int OpcUaPort { get; set; }

        /// <summary>
        /// 固件版本号
        /// </summary>
        [ProtoMember(3)]
        public int FirmwareVersion { get; set; }

        /// <summary>
        /// 主版本号
        /// </summary>
        [ProtoMember(4)]
        public int MainVersion { get; set; }

        /// <summary>
        /// 次版本号
        /// </summary>
        [ProtoMember(5)]
        public int SubVersion { get; set; }

        /// <summary>
        /// 消息
        /// </summary>
        [ProtoMember(6)]
        public string Message { get; set; }

        /// <summary>
        /// Debug消息
        /// </summary>
        [ProtoMember(7)]
        public string DebugMessage { get; set; }

        /// <summary>
        /// 端口
        /// </summary>
        [ProtoMember(8)]
        public int SelfPort { get; set; }

        /// <summary>
        /// CPU序列号
        /// </summary>
        [ProtoMember(9)]
        public string CPUSerialNumber { get; set; }

        /// <summary>
        /// BIOS序列号
        /// </summary>
        [ProtoMember(10)]
        public string BIOSSerialNumber { get; set; }

        public static UpperStatusMessage Instance
        {
            get
            {
                // Double-checked locking: the outer check skips the lock once an instance exists,
                // and the inner check stops two threads that both saw null from creating two
                // objects.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        // The constructor already stores the new object in instance, so this
                        // assignment writes the same reference again.
                        if (instance == null)
                            instance = new UpperStatusMessage();
                    }
                }

                return instance;
            }
        }


        /// <summary>
        /// 将消息转化为二进制
        /// </summary>
        public byte[] ToBinary()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                Serializer.Serialize(ms, this);
                return ms.ToArray();
            }
        }
    }


}
