/*
 * Records a department inside a company and a project, with a code, a name and an optional parent
 * id, so departments can form a tree.
 */
using Ixvino.IMR.Model;
using ProtoBuf;
using System;

namespace Ixvino.IMR.Model
{
    /// <summary>
    /// The project id is a plain Guid, so a department always carries one; only the parent link may
    /// be null, which lets a department sit at the top of the tree.
    /// </summary>
    [ProtoContract]
    public class KR_DEPARTMENT : ModelBase
    {
        /// <summary>
        /// 企业ID
        /// </summary>
        [ProtoMember(1)]
        public Guid PK_COMPANY { get; set; }
        /// <summary>
        /// 项目ID
        /// </summary>
        [ProtoMember(2)]
        public Guid PK_PROJECT { get; set; }
        /// <summary>
        /// 部门编码
        /// </summary>
        [ProtoMember(3)]
        public string SDEPARTMENTCODE { get; set; }
        /// <summary>
        /// 部门名称
        /// </summary>
        [ProtoMember(4)]
        public string SDEPARTMENTNAME { get; set; }
        /// <summary>
        /// 父节点
        /// </summary>
        [ProtoMember(5)]
        public Guid? PK_PARENT { get; set; }
    }
}
