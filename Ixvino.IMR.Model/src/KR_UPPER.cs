/*
 * Describes a gateway product as a catalogue entry with pricing, validity and sales figures, all
 * carried over protobuf through ModelBase. Individual installed units are separate KR_UPPER_ENTITY
 * records that refer back here through PK_UPPER and can carry this object in their Upper property.
 */
using System;

namespace Ixvino.IMR.Model
{
    /// <summary>
    /// 上端机
    /// </summary>
    [ProtoBuf.ProtoContract]
    public class KR_UPPER : ModelBase
    {
        /// <summary>
        /// 上端机编码
        /// </summary>
        [ProtoBuf.ProtoMember(1)]
        public string SUPPERCODE
        {
            get; set;
        }
        /// <summary>
        /// 上端机型号
        /// </summary>
        [ProtoBuf.ProtoMember(2)]
        public string SUPPERMODEL
        {
            get; set;
        }
        /// <summary>
        /// 单位
        /// </summary>
        [ProtoBuf.ProtoMember(3)]
        public string SSORT
        {
            get; set;
        }
        /// <summary>
        /// 上端机价格（参考）
        /// </summary>
        [ProtoBuf.ProtoMember(4)]
        public float NPRICE
        {
            // Stored as a single-precision float, so a price keeps only about seven significant
            // digits; a value such as 1234567.89 may come back as 1234568.
            get; set;
        }
        /// <summary>
        /// 有效期
        /// </summary>
        [ProtoBuf.ProtoMember(5)]
        public DateTime SVALIDTIME
        {
            // A fresh instance holds DateTime.MinValue here until assigned.
            get; set;
        }
        /// <summary>
        /// 是否激活
        /// </summary>
        [ProtoBuf.ProtoMember(6)]
        public bool  BISVALID
        {
            get; set;
        }
        /// <summary>
        /// 描述
        /// </summary>
        [ProtoBuf.ProtoMember(7)]
        public string SDESC
        {
            get; set;
        }
        /// <summary>
        /// 已经出售量
        /// </summary>
        [ProtoBuf.ProtoMember(8)]
        public int NSELLCOUNT
        {
            get; set;
        }
        /// <summary>
        /// 系统配置
        /// </summary>
        [ProtoBuf.ProtoMember(9)]
        public string SSYSCONFIG
        {
            get; set;
        }
    }
}
