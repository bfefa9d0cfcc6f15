/*
 * Protobuf-net contracts that turn point readings and device states into bytes and back.
 * PDataWebSocketList groups PDataWebSocket entries under a session and message id, while
 * PDataMessage and PDeviceMessage are built from a PData or Device. Each class pairs ToBinary with
 * a static FromBinary for the same type, so both ends must share the class and its member numbers.
 */
using Ixvino.IMR.Protocol;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Ixvino.IMR.Protocol
{
    [ProtoContract]
    public class PDataWebSocketList
    {
        /// <summary>
        /// protobuf-net runs this constructor by default when deserializing, so the list is
        /// non-null even when no entries were sent.
        /// </summary>
        public PDataWebSocketList()
        {
            this.pDataWebSockets = new List<PDataWebSocket>();
        }
        /// <summary>
        /// Member numbers identify fields on the wire; changing one breaks reading bytes made with
        /// the old number.
        /// </summary>
        [ProtoMember(1)]
        public Guid SessionID;
        [ProtoMember(2)]
        public Guid MessageGuid;
        [ProtoMember(3)]
        public DateTime TimeStamp;
        [ProtoMember(4)]
        public List<PDataWebSocket> pDataWebSockets;

        /// <summary>
        /// ToArray copies only the written bytes, not the stream's spare capacity.
        /// </summary>
        public byte[] ToBinary()
        {
            using (var ms = new MemoryStream())
            {
                ProtoBuf.Serializer.Serialize<PDataWebSocketList>(ms, this);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Reads one object from the whole buffer; a null buffer throws in the MemoryStream
        /// constructor.
        /// </summary>
        public static PDataWebSocketList FromBinary(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
            {
                return ProtoBuf.Serializer.Deserialize<PDataWebSocketList>(ms);
            }
        }


    }

    [ProtoContract]
    public class PDataWebSocket
    {

        [ProtoMember(1)]
        public ValueTypeEnum Type;
        [ProtoMember(2)]
        public string Value;
        [ProtoMember(3)]
        public string CalcValue;
        [ProtoMember(4)]
        public ReturnQualityEnum Qulity;
        [ProtoMember(5)]
        public DateTime TimeStamp;
        [ProtoMember(6)]
        public Guid PK;
        [ProtoMember(7)]
        public string FullName;

        public byte[] ToBinary()
        {
            using (var ms = new MemoryStream())
            {
                ProtoBuf.Serializer.Serialize<PDataWebSocket>(ms, this);
                return ms.ToArray();
            }
        }

        public static PDataWebSocket FromBinary(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
            {
                return ProtoBuf.Serializer.Deserialize<PDataWebSocket>(ms);
            }
        }

    }

    [ProtoContract]
    public class PDataMessage
    {
        public PDataMessage()
        {

        }

        /// <summary>
        /// data must not be null. Value and CalcValue become strings with the current culture, so
        /// 12.5 may arrive as "12,5", and they stay null when the source is null; a missing
        /// Timestamp becomes the current local time.
        /// </summary>
        public PDataMessage(PData data)
        {
            this.PK = data.PK;
            this.FullName = data.FullName;
            this.Type = data.Type;
            this.Value = data.Value?.ToString();
            this.CalcValue = data.CalcValue?.ToString();
            this.Quality = data.Quality;
            this.TimeStamp = data.Timestamp ?? DateTime.Now;
        }

        [ProtoMember(1)]
        public Guid PK { get; set; }
        [ProtoMember(2)]
        public string FullName { get; set; }
        [ProtoMember(3)]
        public ValueTypeEnum Type { get; set; }
        [ProtoMember(4)]
        public string Value { get; set; }
        [ProtoMember(5)]
        public string CalcValue { get; set; }
        [ProtoMember(6)]
        public ReturnQualityEnum Quality { get; set; }
        [ProtoMember(7)]
        public DateTime TimeStamp { get; set; }

        public byte[] ToBinary()
        {
            using (var ms = new MemoryStream())
            {
                ProtoBuf.Serializer.Serialize<PDataMessage>(ms, this);
                return ms.ToArray();
            }
        }

        public static PDataMessage FromBinary(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
            {
                return ProtoBuf.Serializer.Deserialize<PDataMessage>(ms);
            }
        }
    }


    [ProtoContract]
    public class PDeviceMessage
    {
        /// <summary>
        /// PK_Device.Value throws when the device has no key; StateMessage is the StateCode name,
        /// such as 正常 for 0, and Timestamp stays nullable.
        /// </summary>
        public PDeviceMessage(Device dev)
        {
            this.PK = dev.PK_Device.Value;
            this.State = dev.State;
            this.StateCode = dev.StateCode;
            this.Timestamp = dev.Timestamp;
            StateMessage = dev.StateCode.ToString();
        }

        public PDeviceMessage()
        {

        }

        [ProtoMember(1)]
        public Guid PK { get; set; }

        [ProtoMember(2)]
        public bool State { get; set; }

        /// <summary>
        /// Tag 3 is unused; numbers need only be unique within the class.
        /// </summary>
        [ProtoMember(4)]
        public DeviceStateCode StateCode { get; set; }

        [ProtoMember(5)]
        public DateTime? Timestamp { get; set; }

        [ProtoMember(6)]
        public string StateMessage { get; set; }

        public byte[] ToBinary()
        {
            using (var ms = new MemoryStream())
            {
                ProtoBuf.Serializer.Serialize<PDeviceMessage>(ms, this);
                return ms.ToArray();
            }
        }

        public static PDeviceMessage FromBinary(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
            {
                return ProtoBuf.Serializer.Deserialize<PDeviceMessage>(ms);
            }
        }
    }
}
