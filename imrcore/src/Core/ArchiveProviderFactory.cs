/*
 * Hands out one archive provider per variable key. A provider is created on first request from the
 * database entry's storage type and cached in a process-wide dictionary. All reads and writes of
 * that cache happen under one lock, so concurrent callers asking for the same key get the same
 * instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

using Ixvino.IMR.Helper;
using Ixvino.IMR.Model;
using Ixvino.IMR.Protocol;

using Microsoft.Data.Sqlite;

using Microsoft.EntityFrameworkCore;

using MongoDB.Bson;
using MongoDB.Driver;

namespace Ixvino.IMR.Core
{
    public class ArchiveProviderFactory
    {
        private static Object diclock = new Object();
        public static Dictionary<System.Guid, IArchiveProvider> dic = null;

        public static IArchiveProvider GetArchiveProvider(System.Guid pk_variable, KR_DB krdb)
        {
            lock (diclock)
            {
                if (dic == null) dic = new Dictionary<Guid, IArchiveProvider>();
                if (dic.ContainsKey(pk_variable)) return dic[pk_variable];

                IArchiveProvider archiveProvider = null;
                switch (krdb.STYPE)
                {
                    case KR_DB_STYPE.MYSQL:
                        archiveProvider = new MySqlArchiveProvider(krdb);
                        break;
                    case KR_DB_STYPE.MONGODB:
                        archiveProvider = new MongodbArchive(krdb);
                        break;
                    default:
                        break;
                }
                // Unsupported storage types yield null and are not cached, so a later call for the
                // same key tries again.
                if (archiveProvider != null)
                {
                    dic.Add(pk_variable, archiveProvider);
                    return archiveProvider;
                }

                return null;
            }
        }
    }
}
