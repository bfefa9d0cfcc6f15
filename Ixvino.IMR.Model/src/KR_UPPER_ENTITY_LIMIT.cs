/*
 * Holds the quotas for one gateway unit, keyed by PK_UPPER_ENTITY: how many variables, pages and
 * front-end programs it may have.
 */
using System;

namespace Ixvino.IMR.Model
{
    /// <summary>
    /// 上端机限制
    /// </summary>
    [ProtoBuf.ProtoContract]
    public class KR_UPPER_ENTITY_LIMIT : ModelBase
    {
        /// <summary>
        /// 上端机载体
        /// </summary>
        [ProtoBuf.ProtoMember(1)]
        public Guid PK_UPPER_ENTITY
        {
            get; set;
        }
        /// <summary>
        /// 变量个数限制
        /// </summary>
        [ProtoBuf.ProtoMember(2)]
        public int VAR_LIMIT
        {
            // All three quotas start at zero in a new instance, since ModelBase assigns none of
            // them.
            get; set;
        }
        /// <summary>
        /// 页面个数限制
        /// </summary>
        [ProtoBuf.ProtoMember(3)]
        public int PAGE_LIMIT
        {
            get; set;
        }
        /// <summary>
        /// 前台程序个数限制
        /// </summary>
        [ProtoBuf.ProtoMember(4)]
        public int PRO_LIMIT
        {
            get; set;
        }
    }
}
