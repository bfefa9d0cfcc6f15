/*
 * Supplies the shared key, memo, audit and deleted-flag members for every entity and registers the
 * entity family with protobuf-net. Init must run before entities are serialised as ModelBase,
 * because protobuf-net only writes and rebuilds the concrete subtype once told about it.
 * IsFinished lets callers see that it has run. DateTimeOffsetSurrogate gives protobuf-net a string
 * form for DateTimeOffset values.
 */
using ProtoBuf;
using System;
using System.ComponentModel.DataAnnotations;

namespace Ixvino.IMR.Model
{
    /// <summary>
    /// 所有实体的基类
    /// </summary>
    [ProtoContract]
    public abstract class ModelBase
    {
        /// <summary>
        /// Set only at the end of Init; Init does not read it, so any once-only check belongs to
        /// the caller.
        /// </summary>
        public static bool IsFinished = false;
        public static void Init()
        {
            // Each subtype number is the wire marker telling a reader which class to build, e.g.
            // 13 means KR_UPPER_ENTITY. These numbers must never change or be reused, a new entity
            // takes 29, and none may clash with the base members 101 to 107.
            ProtoBuf.Meta.RuntimeTypeModel.Default[typeof(ModelBase)].AddSubType(1, typeof(KR_COMPANY));
            ProtoBuf.Meta.RuntimeTypeModel.Default[typeof(ModelBase)].AddSubType(2, typeof(KR_USER));
            ProtoBuf.Meta.RuntimeTypeModel.Default[typeof(ModelBase)].AddSubType(3, typeof(KR_PROJECT));
            ProtoBuf.Meta.RuntimeTypeModel.Default[typeof(ModelBase)].AddSubType(4, typeof(KR_ROLE));
            ProtoBuf.Meta.RuntimeTypeModel.Default[typeof(ModelBase)].AddSubType(5, typeof(KR_CHANNEL));
            ProtoBuf.Meta.RuntimeTypeModel.Default[typeof(ModelBase)].AddSubType(6, typeof(KR_DB));
            ProtoBuf.Meta.RuntimeTypeModel.Default[typeof(ModelBase)].AddSubType(7, typeof(KR_DEVICE));
            ProtoBuf.Meta.RuntimeTypeModel.Default[typeof(ModelBase)].AddSubType(8, typeof(KR_FOLDER));
            ProtoBuf.Meta.RuntimeTypeModel.Default[typeof(ModelBase)].AddSubType(9, typeof(KR_PAGE));
            ProtoBuf.Meta.RuntimeTypeModel.Default[typeof(ModelBase)].AddSubType(10, typeof(KR_PROTOCOL));
            ProtoBuf.Meta.RuntimeTypeModel.Default[typeof(ModelBase)].AddSubType(11, typeof(KR_PROTOCOL_CONFIG));
            ProtoBuf.Meta.RuntimeTypeModel.Default[typeof(ModelBase)].AddSubType(12, typeof(KR_UPPER));
            ProtoBuf.Meta.RuntimeTypeModel.Default[typeof(ModelBase)].AddSubType(13, typeof(KR_UPPER_ENTITY));
            ProtoBuf.Meta.RuntimeTypeModel.Default[typeof(ModelBase)].AddSubType(14, typeof(KR_USER_PROJECT));
            ProtoBuf.Meta.RuntimeTypeModel.Default[typeof(ModelBase)].AddSubType(15, typeof(KR_USER_ROLE));
            ProtoBuf.Meta.RuntimeTypeModel.Default[typeof(ModelBase)].AddSubType(16, typeof(KR_VARIABLE));
            ProtoBuf.Meta.RuntimeTypeModel.Default[typeof(ModelBase)].AddSubType(17, typeof(KR_PAGE_EVENT));
            ProtoBuf.Meta.RuntimeTypeModel.Default[typeof(ModelBase)].AddSubType(18, typeof(KR_PAGE_CONTENT));
            ProtoBuf.Meta.RuntimeTypeModel.Default[typeof(ModelBase)].AddSubType(19, typeof(KR_PROG));
            ProtoBuf.Meta.RuntimeTypeModel.Default[typeof(ModelBase)].AddSubType(20, typeof(KR_PROG_CODE));
            ProtoBuf.Meta.RuntimeTypeModel.Default[typeof(ModelBase)].AddSubType(21, typeof(KR_POWER));
            ProtoBuf.Meta.RuntimeTypeModel.Default[typeof(ModelBase)].AddSubType(22, typeof(KR_ROLE_POWER));
            ProtoBuf.Meta.RuntimeTypeModel.Default[typeof(ModelBase)].AddSubType(23, typeof(KR_DEPARTMENT));
            ProtoBuf.Meta.RuntimeTypeModel.Default[typeof(ModelBase)].AddSubType(24, typeof(KR_UPPER_ENTITY_LIMIT));
            ProtoBuf.Meta.RuntimeTypeModel.Default[typeof(ModelBase)].AddSubType(25, typeof(KR_DEVICE_TEMP));
            ProtoBuf.Meta.RuntimeTypeModel.Default[typeof(ModelBase)].AddSubType(26, typeof(KR_DEVICE_TEMP_VARIABLE));
            ProtoBuf.Meta.RuntimeTypeModel.Default[typeof(ModelBase)].AddSubType(27, typeof(KR_WIDGET));
            ProtoBuf.Meta.RuntimeTypeModel.Default[typeof(ModelBase)].AddSubType(28, typeof(KR_PROTOCOL_TEMPLATE));

            // protobuf-net has no built-in encoding for DateTimeOffset, so the default model swaps
            // each value for a DateTimeOffsetSurrogate when writing and back when reading.
            ProtoBuf.Meta.RuntimeTypeModel.Default.Add(typeof(DateTimeOffset), false).SetSurrogate(typeof(DateTimeOffsetSurrogate));

            IsFinished = true;
        }
        
        public ModelBase()
        {
            // Every new instance, including one protobuf-net creates while reading, starts with a
            // fresh PK and the current local time; values present in the stream then overwrite
            // them.
            SINPUTTIME = DateTime.Now;
            SLASTTIME = null;
            PK = Guid.NewGuid();
            // A new entity therefore counts as not deleted.
            DR = false;
        }

        /// <summary>
        /// 主键
        /// </summary>
        [Key]
        [ProtoMember(101)]
        public Guid PK
        {
            get; set;
        }

        /// <summary>
        /// 备注
        /// </summary>
        [ProtoMember(102)]
        public string SMEMO
        {
            get; set;
        }

        /// <summary>
        /// 输入时间
        /// </summary>
        [ProtoMember(103)]
        public DateTime SINPUTTIME
        {
            get; set;
        }

        /// <summary>
        /// 输入用户
        /// </summary>
        [ProtoMember(104)]
        public string SINPUTUSER
        {
            get; set;
        }

        /// <summary>
        /// 最后修改时间
        /// </summary>
        [ProtoMember(105)]
        public DateTime? SLASTTIME
        {
            get; set;
        }

        /// <summary>
        /// 最后修改人
        /// </summary>
        [ProtoMember(106)]
        public string SLASTUSER
        {
            get; set;
        }

        /// <summary>
        /// 是否已经删除
        /// </summary>
        [ProtoMember(107)]
        public bool DR
        {
            get; set;
        }
    }

    /// <summary>
    /// Carries a DateTimeOffset as text under member 201, converted by the two implicit operators
    /// below.
    /// </summary>
    [ProtoContract]
    public class DateTimeOffsetSurrogate
    {
        [ProtoMember(201)]
        public string DateTimeString
        {
            get; set;
        }

        public static implicit operator DateTimeOffsetSurrogate(DateTimeOffset value)
        {
            // The "u" format converts to UTC and keeps whole seconds, so 08:30:15.750 at +08:00 is
            // written as 00:30:15Z: the instant survives to the second, but the milliseconds and
            // the original offset are lost.
            return new DateTimeOffsetSurrogate { DateTimeString = value.ToString("u") };
        }

        public static implicit operator DateTimeOffset(DateTimeOffsetSurrogate value)
        {
            // Parsing the text gives back an offset of zero; a null surrogate or a null string
            // makes this throw.
            return DateTimeOffset.Parse(value.DateTimeString);
        }

    }
}
