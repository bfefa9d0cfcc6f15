/*
 * Bundles what a session needs about the signed-in person: the user record and tenant, the
 * projects, roles, permissions and departments available, and the gateway unit logged into. Unlike
 * the entities it does not derive from ModelBase, so it has no audit fields and its own PK is the
 * session id. PowerModel and DepartmentModel are slim projections used in its arrays.
 */
using System;

namespace Ixvino.IMR.Model
{
    /// <summary>
    /// 表示登录的用户信息
    /// </summary>
    [ProtoBuf.ProtoContract]
    public class LoginUser
    {
        /// <summary>
        /// 当前用户SessionID
        /// </summary>
        [ProtoBuf.ProtoMember(5001)]
        public Guid PK
        {
            get; set;
        }
        /// <summary>
        /// 用户的UserAgent
        /// </summary>
        [ProtoBuf.ProtoMember(5002)]
        public string UserAgent
        {
            get; set;
        }
        /// <summary>
        /// 用户账户
        /// </summary>
        [ProtoBuf.ProtoMember(5003)]
        public KR_USER User
        {
            get; set;
        }
        /// <summary>
        /// 租户
        /// </summary>
        [ProtoBuf.ProtoMember(5004)]
        public KR_COMPANY Company
        {
            get; set;
        }
        /// <summary>
        /// 最后活动时间
        /// </summary>
        [ProtoBuf.ProtoMember(5005)]
        public DateTime LastActiveTime
        {
            // Not nullable; a new instance holds DateTime.MinValue until a caller sets it.
            get; set;
        }
        /// <summary>
        /// 项目
        /// </summary>
        [ProtoBuf.ProtoMember(5006)]
        public KR_PROJECT[] Projects
        {
            // protobuf-net writes no entry for an empty array, so a reader may receive null
            // instead of an empty array here and in the other array members.
            get; set;
        }
        /// <summary>
        /// 角色
        /// </summary>
        [ProtoBuf.ProtoMember(5007)]
        public KR_ROLE[] Roles
        {
            get; set;
        }
        /// <summary>
        /// 登录上端机
        /// </summary>
        [ProtoBuf.ProtoMember(5008)]
        public KR_UPPER_ENTITY Upper_Entity
        {
            get; set;
        }
        /// <summary>
        /// 所有权限
        /// </summary>
        [ProtoBuf.ProtoMember(5009)]
        public PowerModel[] Powers
        {
            get; set;
        }

        /// <summary>
        /// 当前用户所具备的部门
        /// </summary>
        [ProtoBuf.ProtoMember(5010)]
        public DepartmentModel[] Departments
        {
            get; set;
        }
    }

    /// <summary>
    /// Keeps only a permission's name and code, without a key.
    /// </summary>
    [ProtoBuf.ProtoContract]
    public class PowerModel
    {
        /// <summary>
        /// 名称
        /// </summary>
        [ProtoBuf.ProtoMember(1)]
        public string PowerName
        {
            get; set;
        }

        /// <summary>
        /// 编码
        /// </summary>
        [ProtoBuf.ProtoMember(2)]
        public string PowerCode
        {
            get; set;
        }
    }

    /// <summary>
    /// Keeps a department's key, code, name and creation time; numbered from 1 because it is a
    /// standalone contract, not a ModelBase subtype.
    /// </summary>
    [ProtoBuf.ProtoContract]
    public class DepartmentModel
    {
        /// <summary>
        /// 主键
        /// </summary>
        [ProtoBuf.ProtoMember(1)]
        public Guid PK
        {
            get; set;
        }
        /// <summary>
        /// 部门编码
        /// </summary>
        [ProtoBuf.ProtoMember(2)]
        public string SDEPARTMENTCODE
        {
            get; set;
        }
        /// <summary>
        /// 部门名称
        /// </summary>
        [ProtoBuf.ProtoMember(3)]
        public string SDEPARTMENTNAME
        {
            get; set;
        }
        /// <summary>
        /// 添加时间
        /// </summary>
        [ProtoBuf.ProtoMember(4)]
        public DateTime SINPUTTIME
        {
            get; set;
        }
    }
}
