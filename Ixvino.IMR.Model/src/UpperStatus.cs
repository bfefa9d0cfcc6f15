/*
 * Snapshot of one gateway unit's runtime state as reported over protobuf: activity time, address
 * and service ports, online flag, version numbers, messages, hardware serial numbers and a list of
 * variable values. Members are numbered 1 to 17 and matched by number.
 */
using Ixvino.IMR.Protocol;
using System;
using System.Collections.Generic;
using ProtoBuf;

namespace Ixvino.IMR.Model
{
    /// <summary>
    /// 表示某个路由器的状态
    /// </summary>
    [ProtoContract]
    public class UpperStatus
    {
        [ProtoMember(1)]
        public Guid PK { get; set; }
        [ProtoMember(2)]
        public DateTime? ActiveTime { get; set; }
        [ProtoMember(3)]
        public string IP { get; set; }
        [ProtoMember(4)]
        public int HeartbeatPort { get; set; }
        [ProtoMember(5)]
        public bool IsOnline { get; set; }
        /// <summary>
        /// The version is split over three ints here, while UpperStatusResult exposes a single
        /// Version string.
        /// </summary>
        [ProtoMember(6)]
        public int FirmwareVersion { get; set; }
        [ProtoMember(7)]
        public int WebServerPort { get; set; }
        [ProtoMember(8)]
        public int SelfServerPort { get; set; }
        [ProtoMember(9)]
        public int OpcUaServerPort { get; set; }
        [ProtoMember(10)]
        public string Message { get; set; }
        [ProtoMember(11)]
        public string DebugMessage { get; set; }
        /// <summary>
        /// May arrive as null rather than empty when no values were sent.
        /// </summary>
        [ProtoMember(12)]
        public List<PDataMessage> Variables { get; set; }
        [ProtoMember(13)]
        public int MainVersion { get; set; }
        [ProtoMember(14)]
        public int SubVersion { get; set; }
        [ProtoMember(15)]
        public string CPUSerialNumber { get; set; }
        [ProtoMember(16)]
        public string BIOSSerialNumber { get; set; }
        [ProtoMember(17)]
        public string Guid { get; set; }
    }
}
