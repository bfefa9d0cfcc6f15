/*
 * Links a user to a role; a user holding several roles appears in one row per role.
 */
using System;

namespace Ixvino.IMR.Model
{
    /// <summary>
    /// 用户角色关系表
    /// </summary>
    [ProtoBuf.ProtoContract]
    public class KR_USER_ROLE : ModelBase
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
        /// 角色
        /// </summary>
        [ProtoBuf.ProtoMember(2)]
        public Guid PK_ROLE
        {
            get; set;
        }
    }
}
