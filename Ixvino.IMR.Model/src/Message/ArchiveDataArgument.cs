/*
 * Defines the request for archived history and the generic shapes the answer comes back in.
 * ArchiveDataArgument travels over protobuf and names the unit, variables, time range, grouping
 * and method. The result classes have no protobuf attributes and pair each variable's key and code
 * with a list of values of type T, such as ArchiveStruct aggregates or AlarmStruct entries.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;

namespace Ixvino.IMR.Model.Message
{
    /// <summary>
    /// Members are matched by number, not order, so Method's 8 sitting between 3 and 4 has no
    /// effect on the wire; the next new member takes 11. A receiver starts with Method set to
    /// 归档数据查询 and keeps it unless the message carries member 8.
    /// </summary>
    [ProtoContract]
    public class ArchiveDataArgument
    {
        /// <summary>
        /// 要查询的变量
        /// </summary>
        [ProtoMember(1)]
        public string[] Variables { get; set; }

        /// <summary>
        /// 要查询数据的上端机
        /// </summary>
        [ProtoMember(2)]
        public Guid PK_UPPER_ENTITY { get; set; }

        /// <summary>
        /// 当前用户的SessionID
        /// </summary>
        [ProtoMember(3)]
        public Guid SessionID { get; set; }

        /// <summary>
        /// 归档方法
        /// </summary>
        [ProtoMember(8)]
        public ArchiveMethod Method { get; set; } = ArchiveMethod.归档数据查询;

        /// <summary>
        /// 查询的方法
        /// </summary>
        [ProtoMember(4)]
        public TimeType Type { get; set; }
        /// <summary>
        /// 查询的起始时间
        /// </summary>
        [ProtoMember(5)]
        public DateTime StartTime { get; set; }
        /// <summary>
        /// 所要查询结束时间
        /// </summary>
        [ProtoMember(6)]
        public DateTime EndTime { get; set; }
        /// <summary>
        /// 查询的间隔
        /// </summary>
        [ProtoMember(7)]
        public int? IntervalValue { get; set; }
        /// <summary>
        /// 归档表名称
        /// </summary>
        [ProtoMember(9)]
        public string AlarmTable { get; set; }

        /// <summary>
        /// 消息Guid
        /// </summary>
        [ProtoMember(10)]
        public Guid MessageGuid { get; set; }
    }

    /// <summary>
    /// 归档数据返回的结果
    /// </summary>
    public class ArchiveDataMessage<T>
    {
        /// <summary>
        /// 数据的时间间隔
        /// </summary>
        public List<string> Interval { get; set; }
        /// <summary>
        /// 归档数据
        /// </summary>
        public List<ResponseArchive<T>> Result { get; set; }

        /// <summary>
        /// 异常信息
        /// </summary>
        public Exception Ex { get; set; }
        public Guid Guid { get; set; }
    }

    /// <summary>
    /// One variable's series: its key, its code and its values in whatever form T gives them.
    /// </summary>
    public class ResponseArchive<T>
    {
        public Guid PK
        {
            get;set;
        }
        public string SVARCODE
        {
            get; set;
        }
        public List<T> Value
        {
            get; set;
        }
    }

    /// <summary>
    /// Aggregates are typed object so one shape serves any variable type; a reader must cast them
    /// back to the variable's own type.
    /// </summary>
    public class ArchiveStruct
    {
        public object MinValue
        {
            get; set;
        }
        public object MaxValue
        {
            get; set;
        }
        public object SumValue
        {
            get; set;
        }
        public object AverageValue
        {
            get; set;
        }
        public object Value { get; set; }

        public DateTimeOffset StartTime
        {
            get; set;
        }

        public DateTimeOffset EndTime
        {
            get; set;
        }
    }




    /// <summary>
    /// 报警信息结构
    /// </summary>
    public class AlarmStruct
    {
        /// <summary>
        /// 变量名字
        /// </summary>
        public string VariableName
        {
            get; set;
        }
        /// <summary>
        /// 报警触发成功还是失败
        /// </summary>
        public bool Status
        {
            get; set;
        }
        /// <summary>
        /// 报警触发时间
        /// </summary>
        public DateTimeOffset TriggerTime
        {
            get; set;
        }
        /// <summary>
        /// 报警消息
        /// </summary>
        public string Message
        {
            get; set;
        }
    }
}
