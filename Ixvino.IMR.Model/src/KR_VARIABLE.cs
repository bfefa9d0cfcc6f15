/*
 * Defines a process variable on a gateway unit: where it is read from, how it is classified and
 * computed, whether and how it is archived, when it raises and clears an alarm, how often it
 * refreshes and where it appears in OPC UA. Only the gateway unit key is required; device, folder
 * and archive database are nullable keys. TreeModel and UpperTreeModel carry lists of these.
 */
using System;

namespace Ixvino.IMR.Model
{
    /// <summary>
    /// 物理设备下的变量
    /// </summary>
    [ProtoBuf.ProtoContract]
    public class KR_VARIABLE : ModelBase
    {
        /// <summary>
        /// 上端机
        /// </summary>
        [ProtoBuf.ProtoMember(1)]
        public Guid PK_UPPER_ENTITY
        {
            get; set;
        }
        /// <summary>
        /// 物理设备
        /// </summary>
        [ProtoBuf.ProtoMember(2)]
        public Guid? PK_DEVICE
        {
            get; set;
        }
        /// <summary>
        /// 文件夹
        /// </summary>
        [ProtoBuf.ProtoMember(3)]
        public Guid? PK_FOLDER
        {
            get; set;
        }
        /// <summary>
        /// 类型
        /// </summary>
        [ProtoBuf.ProtoMember(4)]
        public KR_VARIABLE_SVARTYPE SVARTYPE
        {
            // Type, category, archive period type and archive mode are enums that go on the wire
            // as their integer values.
            get; set;
        }
        /// <summary>
        /// 变量性质
        /// </summary>
        [ProtoBuf.ProtoMember(5)]
        public KR_VARIABLE_SVARCATEGORY SVARCATEGORY
        {
            get; set;
        }
        /// <summary>
        /// 变量编码
        /// </summary>
        [ProtoBuf.ProtoMember(6)]
        public string SVARCODE
        {
            get; set;
        }
        /// <summary>
        /// 变量名称
        /// </summary>
        [ProtoBuf.ProtoMember(7)]
        public string SVARNAME
        {
            get; set;
        }
        /// <summary>
        /// 地址
        /// </summary>
        [ProtoBuf.ProtoMember(8)]
        public string SVARADDRESS
        {
            get; set;
        }
        /// <summary>
        /// 公式
        /// </summary>
        [ProtoBuf.ProtoMember(9)]
        public string SFORMULA
        {
            get; set;
        }
        /// <summary>
        /// 是否需要归档
        /// </summary>
        [ProtoBuf.ProtoMember(10)]
        public bool BISARCHIVE
        {
            // BISARCHIVE, PK_DB, the period value and type, and the archive mode are independent
            // properties; this class does not make them agree, so whoever fills them in must.
            get; set;
        }
        /// <summary>
        /// 归档数据库连接
        /// </summary>
        [ProtoBuf.ProtoMember(11)]
        public Guid? PK_DB
        {
            get; set;
        }
        /// <summary>
        /// 归档周期值，按照归档周期类型，需要输入一个时间长度
        /// </summary>
        [ProtoBuf.ProtoMember(12)]
        public int? IARCHIVEPERIOD_VALUE
        {
            get; set;
        }
        /// <summary>
        /// 归档周期类型
        /// </summary>
        [ProtoBuf.ProtoMember(13)]
        public KR_VARIABLE_SARCHIVEPERIOD_TYPE SARCHIVEPERIOD_TYPE
        {
            get; set;
        }
        /// <summary>
        /// 归档数据方式：归档周期固定时间归档、变化归档（变化值）
        /// </summary>
        [ProtoBuf.ProtoMember(14)]
        public KR_VARIABLE_SARCHIVEMODE SARCHIVEMODE
        {
            get; set;
        }

        /// <summary>
        /// 报警条件：变化报警、报警条件满足报警
        /// </summary>
        [ProtoBuf.ProtoMember(15)]
        public string SALARM
        {
            // Both the alarm and the release condition are stored as free strings; this class does
            // not parse or check them.
            get; set;
        }

        /// <summary>
        /// 报警解除条件
        /// </summary>
        [ProtoBuf.ProtoMember(16)]
        public string SRELIEVE
        {
            get; set;
        }

        /// <summary>
        /// 数据更新周期：0-只更新一次 -1-不刷新 其他-实时刷新时间间隔,单位ms
        /// </summary>
        [ProtoBuf.ProtoMember(17)]
        public Nullable<int> IUPDATEPERIOD
        {
            // Null is distinct from 0 and -1 here: it means no period was given at all, which is
            // none of the three cases listed above.
            get; set;
        }

        /// <summary>
        /// OPCUA映射路径
        /// </summary>
        [ProtoBuf.ProtoMember(18)]
        public string SOPCUAPATH
        {
            get; set;
        }
    }
}
