/*
 * Links one role to one permission as a pair of keys, so a role with several permissions needs one
 * row per permission.
 */
using System;

namespace Ixvino.IMR.Model
{
    /// <summary>
    /// 角色权限关系表
    /// </summary>
    [ProtoBuf.ProtoContract]
    public class KR_ROLE_POWER : ModelBase
    {
        /// <summary>
        /// 权限
        /// </summary>
        [ProtoBuf.ProtoMember(1)]
        public Guid PK_POWER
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
