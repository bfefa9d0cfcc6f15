/*
 * Reports core and per-database status as protobuf-net messages. Each message carries an error
 * text, a Guid, a timestamp and a list of DataBaseStatus entries.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;

namespace Ixvino.IMR.Model.Message
{
    public enum SystemtatusEnum
    {
        正常 = 0,
        无法连接 = 1,
        服务未启动 = 2,
        其它异常 = 3


    }
    [ProtoContract]
    public class SystemStatusMessage
    {
        [ProtoMember(1)]
        public string Ex { get; set; }

        [ProtoMember(2)]
        public Guid Guid { get; set; }

        [ProtoMember(3)]
        public DateTime Timescale { get; set; }

        [ProtoMember(4)]
        public List<DataBaseStatus> DBStatus { get; set; }

        /// <summary>
        /// The initialiser matches the enum default, since 正常 is 0, so an unset status also reads
        /// as 正常.
        /// </summary>
        [ProtoMember(5)]
        public SystemtatusEnum IMRCOREStatus { set; get; } = SystemtatusEnum.正常;

    }

    [ProtoContract]
    public class DataBaseStatus
    {
        [ProtoMember(1)]
        public Guid PK { get; set; }

        [ProtoMember(2)]
        public string Name { get; set; }

        [ProtoMember(3)]
        public SystemtatusEnum Status { set; get; } = SystemtatusEnum.正常;


    }
}
