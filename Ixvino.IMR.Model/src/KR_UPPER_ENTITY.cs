/*
 * Records one purchased gateway unit: which catalogue model it is, who owns it, when it was
 * bought, activated and paid for, and its activation code, version and score. Both the foreign-key
 * Guids and the Upper, Company and Project objects are serialised, so a message may carry just the
 * keys or the related records as well. Owner, activation and payment fields are nullable, so each
 * can be absent.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Ixvino.IMR.Model
{
    /// <summary>
    /// 上端机实例
    /// </summary>
    [ProtoBuf.ProtoContract]
    public class KR_UPPER_ENTITY : ModelBase
    {
        /// <summary>
        /// 上端机编码
        /// </summary>
        [ProtoBuf.ProtoMember(1)]
        [ForeignKey("Upper")]
        public Guid PK_UPPER
        {
            // The ForeignKey attribute ties this key to the Upper navigation property by name;
            // renaming either side breaks that link.
            get; set;
        }
        /// <summary>
        /// 公司
        /// </summary>
        [ProtoBuf.ProtoMember(2)]
        [ForeignKey("Company")]
        public Guid? PK_COMPANY
        {
            // Nullable, unlike PK_UPPER: a unit always names a catalogue model but may have no
            // company.
            get; set;
        }
        /// <summary>
        /// 项目
        /// </summary>
        [ProtoBuf.ProtoMember(3)]
        [ForeignKey("Project")]
        public Guid? PK_PROJECT
        {
            get; set;
        }
        /// <summary>
        /// 目录
        /// </summary>
        [ProtoBuf.ProtoMember(4)]
        public Guid? PK_FOLDER
        {
            get; set;
        }
        /// <summary>
        /// 网关载体编码
        /// </summary>
        [ProtoBuf.ProtoMember(5)]
        public string SUPPERCODE
        {
            get; set;
        }
        /// <summary>
        /// 网关载体机具型号
        /// </summary>
        [ProtoBuf.ProtoMember(6)]
        public string SUPPERMODEL
        {
            get; set;
        }
        /// <summary>
        /// 网关载体机具名称
        /// </summary>
        [ProtoBuf.ProtoMember(7)]
        public string SUPPERNAME
        {
            get; set;
        }
        /// <summary>
        /// 上端机价格
        /// </summary>
        [ProtoBuf.ProtoMember(8)]
        public float NPRICE
        {
            get; set;
        }
        /// <summary>
        /// 购买时间
        /// </summary>
        [ProtoBuf.ProtoMember(9)]
        public DateTime DBUYTIME
        {
            get; set;
        }
        /// <summary>
        /// 激活时间
        /// </summary>
        [ProtoBuf.ProtoMember(10)]
        public DateTime? DACTIVETIME
        {
            get; set;
        }
        /// <summary>
        /// 支付时间
        /// </summary>
        [ProtoBuf.ProtoMember(11)]
        public DateTime? DPAYTIME
        {
            get; set;
        }

        /// <summary>
        /// 上端机软件版本
        /// </summary>
        [ProtoBuf.ProtoMember(15)]
        public string SVERSION
        {
            // Declared here but numbered 15; protobuf-net matches members by number, not by
            // position in the file, so a new member should take the next free number, 19.
            get; set;
        }

        /// <summary>
        /// 项目编码
        /// </summary>
        [ProtoBuf.ProtoMember(12)]
        public KR_PROJECT Project
        {
            get; set;
        }
        /// <summary>
        /// 上端机
        /// </summary>
        [ProtoBuf.ProtoMember(13)]
        public KR_UPPER Upper
        {
            get; set;
        }
        /// <summary>
        /// 公司名称
        /// </summary>
        [ProtoBuf.ProtoMember(14)]
        public KR_COMPANY Company
        {
            get; set;
        }

        /// <summary>
        /// 上端机启用状态
        /// </summary>
        [ProtoBuf.ProtoMember(16)]
        public KR_UPPER_ENTITY_STATUS SUPPERSTATUS
        {
            // The status enum goes on the wire as its integer value, so reordering or renumbering
            // its members changes how stored units read back.
            get; set;
        }

        /// <summary>
        /// 上端机激活码
        /// </summary>
        [ProtoBuf.ProtoMember(17)]
        public string SACTIVATIONCODE
        {
            get; set;
        }

        /// <summary>
        /// 上端机评分
        /// </summary>
        [ProtoBuf.ProtoMember(18)]
        public string SCOREINFO
        {
            get; set;
        }

    }
}
