/*
 * Enumerates six configuration categories a caller can request, numbered one through six.
 */
using Ixvino.IMR.Model;
namespace Ixvino.IMR.WebApi
{
    /// <summary>
    /// 获取加载startup.js的类型
    /// </summary>
    public enum GetConfigType
    {
        全部 = 1,
        权限 = 2,
        变量 = 3,
        页面 = 4,
        程序 = 5,
        数据库 = 6,
    }
}
