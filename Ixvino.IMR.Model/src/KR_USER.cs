/*
 * Describes a user account with login, contact, type, active flag, owning company and last login
 * time. It travels as a protobuf contract and is embedded whole in LoginUser.User for a session.
 */
using System;

namespace Ixvino.IMR.Model
{
    /// <summary>
    /// 用户信息表
    /// </summary>
    [ProtoBuf.ProtoContract]
    public class KR_USER : ModelBase
    {

        /// <summary>
        /// 用户登陆名
        /// </summary>
        [ProtoBuf.ProtoMember(1)]
        public string SLOGINNAME
        {
            get; set;
        }
        /// <summary>
        /// 用户密码
        /// </summary>
        [ProtoBuf.ProtoMember(2)]
        public string SPASSWORD
        {
            get; set;
        }
        /// <summary>
        /// 用户名
        /// </summary>
        [ProtoBuf.ProtoMember(3)]
        public string SUSERNAME
        {
            get; set;
        }
        /// <summary>
        /// 用户邮箱
        /// </summary>
        [ProtoBuf.ProtoMember(4)]
        public string SEMAIL
        {
            get; set;
        }
        /// <summary>
        /// 用户电话
        /// </summary>
        [ProtoBuf.ProtoMember(5)]
        public string STEL
        {
            get; set;
        }
        /// <summary>
        /// 用户类别 0-开发 1-管理 2-应用
        /// </summary>
        [ProtoBuf.ProtoMember(6)]
        public KR_USER_STYPE STYPE
        {
            // KR_USER_STYPE is serialised by its integer value, so the numbers listed above must
            // match that enum's members.
            get; set;
        }

        /// <summary>
        /// 用户是否可用
        /// </summary>
        [ProtoBuf.ProtoMember(7)]
        public bool BISACTIVE
        {
            // Defaults to false, so a new user is inactive until this is set.
            get; set;
        }

        /// <summary>
        /// 用户单位
        /// </summary>
        [ProtoBuf.ProtoMember(8)]
        public Guid PK_COMPANY
        {
            get; set;
        }
        /// <summary>
        /// 上次登录时间
        /// </summary>
        [ProtoBuf.ProtoMember(9)]
        public DateTime? SLASTLOGINTIME
        {
            // Null when no login time has been recorded.
            get; set;
        }
    }
}
