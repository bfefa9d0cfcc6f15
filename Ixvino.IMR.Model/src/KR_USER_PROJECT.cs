/*
 * Links a user to a project, one row per pair, with an optional admin flag for that project.
 */
using System;

namespace Ixvino.IMR.Model
{
    /// <summary>
    /// 用户项目关系表
    /// </summary>
    [ProtoBuf.ProtoContract]
    public class KR_USER_PROJECT : ModelBase
    {

        /// <summary>
        /// 用户
        /// </summary>
        [ProtoBuf.ProtoMember(1)]
        public Guid PK_USER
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
        /// 是否管理员
        /// </summary>
        [ProtoBuf.ProtoMember(3)]
        public Nullable<bool> BISADMIN
        {
            // Nullable, so there are three states: true, false, or null when the flag was never
            // set.
            get; set;
        }
    }
}
