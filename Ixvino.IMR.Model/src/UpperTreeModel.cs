/*
 * Gathers the resources used to configure a gateway as flat lists, like TreeModel but with
 * permissions added and without the company, gateway units, users and roles. Lists are linked by
 * the key fields inside their items and are null until assigned.
 */
using System.Collections.Generic;

namespace Ixvino.IMR.Model
{
    /// <summary>
    /// 上端机配置使用的资源树模型
    /// </summary>
    public class UpperTreeModel
    {
        /// <summary>
        /// 权限，参考Permissions类
        /// </summary>
        public List<KR_POWER> Powers
        {
            // Only this tree carries permissions; TreeModel has none.
            get; set;
        }

        /// <summary>
        /// 文件夹
        /// </summary>
        public List<KR_FOLDER> Folders
        {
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
        /// 账户类型，如果是第三方账户登录的，不允许做权限设置
        /// </summary>
        public KR_USER_STYPE UserType
        {
            // Holds the enum's zero value when not set, since it is not nullable.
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
