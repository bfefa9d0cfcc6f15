/*
 * Gathers a whole company's resources for one response as flat lists, one per kind, rather than as
 * a nested tree. Items are related through their own key fields, such as a variable's
 * PK_UPPER_ENTITY and PK_FOLDER, so a consumer rebuilds the hierarchy by matching keys. It is not
 * a protobuf contract.
 */
using System.Collections.Generic;

namespace Ixvino.IMR.Model
{
    /// <summary>
    /// 封装整个公司所有资源树的model
    /// </summary>
    public class TreeModel
    {
        /// <summary>
        /// 公司
        /// </summary>
        public KR_COMPANY Company
        {
            get; set;
        }

        /// <summary>
        /// 文件夹
        /// </summary>
        public List<KR_FOLDER> Folders
        {
            // Every list starts null, not empty, because no constructor initialises them.
            get; set;
        }

        /// <summary>
        /// 项目
        /// </summary>
        public List<KR_PROJECT> Projects
        {
            get; set;
        }

        /// <summary>
        /// 链路
        /// </summary>
        public List<KR_CHANNEL> Channels
        {
            get; set;
        }

        /// <summary>
        /// 设备
        /// </summary>
        public List<KR_DEVICE> Devices
        {
            get; set;
        }

        /// <summary>
        /// 路由器
        /// </summary>
        public List<KR_UPPER_ENTITY> Uppers
        {
            get; set;
        }

        /// <summary>
        /// 账户类型，如果是第三方账户登录的，不允许做权限设置
        /// </summary>
        public KR_USER_STYPE UserType
        {
            // The only non-list member besides Company; an enum that holds its zero value until
            // set.
            get; set;
        }

        /// <summary>
        /// 用户
        /// </summary>
        public List<KR_USER> Users
        {
            get; set;
        }

        /// <summary>
        /// 角色
        /// </summary>
        public List<KR_ROLE> Roles
        {
            get; set;
        }

        /// <summary>
        /// 画面
        /// </summary>
        public List<KR_PAGE> Pages
        {
            get; set;
        }

        /// <summary>
        /// 变量
        /// </summary>
        public List<KR_VARIABLE> Variables
        {
            get; set;
        }

        /// <summary>
        /// 数据库
        /// </summary>
        public List<KR_DB> Databases
        {
            get; set;
        }

        /// <summary>
        /// 程序列表
        /// </summary>
        public List<KR_PROG> Programs
        {
            get; set;
        }
    }
}
