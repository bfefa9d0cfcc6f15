/*
 * Describes a role as a protobuf contract, inheriting key and audit fields from ModelBase and
 * adding its scope, code and name. The ProtoMember numbers are the wire identity and must not
 * change.
 */
using System;

namespace Ixvino.IMR.Model
{
    /// <summary>
    /// 角色表
    /// </summary>
    [ProtoBuf.ProtoContract]
    public class KR_ROLE : ModelBase
    {
        /// <summary>
        /// 公司
        /// </summary>
        [ProtoBuf.ProtoMember(1)]
        public Guid PK_COMPANY
        {
            get; set;
        }
        /// <summary>
        /// 项目
        /// </summary>
        [ProtoBuf.ProtoMember(2)]
        public Guid PK_PROJECT
        {
            get; set;
        }
        /// <summary>
        /// 部门
        /// </summary>
        [ProtoBuf.ProtoMember(3)]
        public Guid? PK_DEPARTMENT
        {
            // Only the department scope may be null; company and project always carry a Guid
            // value.
            get; set;
        }

        /// <summary>
        /// 角色编码
        /// </summary>
        [ProtoBuf.ProtoMember(4)]
        public string SROLECODE
        {
            get; set;
        }

        /// <summary>
        /// 角色名称
        /// </summary>
        [ProtoBuf.ProtoMember(5)]
        public string SROLENAME
        {
            get; set;
        }
    }
}
