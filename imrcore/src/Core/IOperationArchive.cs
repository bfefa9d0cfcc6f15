/*
 * Declares a generic lookup of one variable's archived records, selected by a query argument.
 */
using System.Collections.Generic;
using Ixvino.IMR.Model;
using Ixvino.IMR.Model.Message;

namespace Ixvino.IMR.Core
{
    /// <summary>
    /// 操作归档服务接口
    /// </summary>
    public interface IOperationArchive
    {
        List<T> GetArchive<T>(KR_VARIABLE variable, ArchiveDataArgument query);
    }
}
