/*
 * Declares the contract for archiving a batch of records and for recording alarm data with an
 * archive time.
 */
using System;
using Ixvino.IMR.Model;
using Ixvino.IMR.Protocol;

namespace Ixvino.IMR.Core
{
    /// <summary>
    /// 归档提供者
    /// </summary>
    public interface IArchiveProvider
    {
        void BatchArchive(BatchArchiveModel archives);

        void AlarmRecord(PData pdata, DateTime archivetime, string tableName = "");
    }
}
