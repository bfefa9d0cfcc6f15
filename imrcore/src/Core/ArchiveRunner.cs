/*
 * Drives timed archiving and alarm recording on one background loop. The constructor maps each
 * variable to its database entry and, for variables with an archive period, to an interval in
 * seconds. It then starts a loop that adds one to a counter each time the wall-clock second
 * changes. On each tick, variables whose interval divides the counter get their current value
 * appended to a batch, and the batch is queued. AlarmAction queues alarm records from other
 * callers, and the loop runs queued jobs through providers from ArchiveProviderFactory.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Ixvino.IMR.Helper;
using Ixvino.IMR.Model;
using Ixvino.IMR.Protocol;

using Microsoft.EntityFrameworkCore;

using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace Ixvino.IMR.Core
{
    public class ArchiveRunner
    {
        KR_UPPER_ENTITY upper = null;
        List<KR_DB> dbs = null;
        List<KR_VARIABLE> variables = null;
        Dictionary<System.Guid, KR_DB> dicarchiveconntype = null;
        Dictionary<System.Guid, int> dicinterval = null;
        Dictionary<System.Guid, KR_VARIABLE> dicvariable = null;
        Server server;
        long timercounter;
        int currentsecond;

        
        ConcurrentQueue<ArchiveDefine> archiveexecution;
        ConcurrentQueue<AlarmDefine> alarmexecution;

        /// <summary>
        /// Static, yet recreated by each constructor call; holds one batch definition per variable
        /// key, reused across ticks.
        /// </summary>
        static ConcurrentDictionary<System.Guid, ArchiveDefine> archiveDic;
        

        public ArchiveRunner(Server server, KR_UPPER_ENTITY upper, List<KR_DB> dbs, List<KR_VARIABLE> variables)
        {
            this.server = server;
            this.upper = upper;
            this.dbs = dbs;
            this.variables = variables;
            dicarchiveconntype = new Dictionary<Guid, KR_DB>();
            dicinterval = new Dictionary<Guid, int>();
            dicvariable = new Dictionary<Guid, KR_VARIABLE>();
            archiveexecution = new ConcurrentQueue<ArchiveDefine>();
            archiveDic = new ConcurrentDictionary<Guid, ArchiveDefine>();
            alarmexecution = new ConcurrentQueue<AlarmDefine>();

            foreach (var v in variables)
            {
                if (v.PK_DB.HasValue)
                {
                    var dbconfig = dbs.Find(row => row.PK == v.PK_DB);
                    if (dbconfig != null)
                    {
                        // Dictionary.Add throws if the variables list holds the same PK twice.
                        dicarchiveconntype.Add(v.PK, dbconfig);
                        // Only variables with a period and a category other than Variable are
                        // archived on a timer; the others still get a database entry for
                        // AlarmAction.
                        if (v.IARCHIVEPERIOD_VALUE.HasValue && !v.SVARCATEGORY.Equals(KR_VARIABLE_SVARCATEGORY.Variable))
                        {
                            dicvariable.Add(v.PK, v);
                            int interval = 0;//归档间隔（秒）
                            switch (v.SARCHIVEPERIOD_TYPE)
                            {
                                case KR_VARIABLE_SARCHIVEPERIOD_TYPE.M:
                                    // Example: period type M with value 5 gives 300 seconds; an
                                    // unknown type leaves 0 and the variable is not scheduled.
                                    interval = v.IARCHIVEPERIOD_VALUE.Value * 60;
                                    break;
                                case KR_VARIABLE_SARCHIVEPERIOD_TYPE.H:
                                    interval = v.IARCHIVEPERIOD_VALUE.Value * 60 * 60;
                                    break;
                                case KR_VARIABLE_SARCHIVEPERIOD_TYPE.S:
                                    interval = v.IARCHIVEPERIOD_VALUE.Value;
                                    break;
                                default:
                                    break;
                            }
                            if (interval > 0)
                            {
                                dicinterval.Add(v.PK, interval);
                            }
                        }
                    }
                }

            }
            Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    try
                    {
                        // Each change of DateTime.Now.Second adds one, however many seconds
                        // passed, so the counter measures ticks since start rather than
                        // clock-aligned times.
                        if (DateTime.Now.Second != currentsecond)
                        {
                            currentsecond = DateTime.Now.Second;
                            timercounter++;
                            ArchiveAction(DateTime.Now);
                        }
                        // At most one job runs per pass. Alarm jobs run only when no archive job
                        // is waiting, and the loop sleeps 500 ms only when both queues are empty.
                        if (archiveexecution.TryDequeue(out ArchiveDefine archiveEntity))
                        {
                            archiveEntity.BatchAction?.Invoke(archiveEntity.ArchiveModel);
                        }
                        else if (alarmexecution.TryDequeue(out AlarmDefine alarmEntity))
                        {
                            alarmEntity.Action?.Invoke(alarmEntity.ArchiveData, alarmEntity.ArchiveTime, alarmEntity.TableName);
                        }
                        else
                        {
                            Thread.Sleep(500);
                        }
                    }
                    catch (Exception ex)
                    {

                        LogHelper.Error(ex, "异常位置ArchiveRunner");
                    }
                }
            });
        }


        /// <summary>
        /// 按归档间隔把变量的当前值加入其批量，并排入归档执行队列
        /// </summary>
        void ArchiveAction(DateTime archivetime)
        {
            foreach (var kv in dicinterval)
            {
                // Fires when the tick counter is a multiple of the interval, e.g. every 300th tick
                // for a 300-second period, and only if the variable code currently has data in
                // Server.alldata.
                if (timercounter % kv.Value != 0 || !Server.alldata.TryGetValue(dicvariable[kv.Key].SVARCODE, out PData pdata))
                    continue;
                var archiveProvider = ArchiveProviderFactory.GetArchiveProvider(kv.Key, dicarchiveconntype[kv.Key]);
                if (archiveProvider == null)
                    continue;
                // The first tick creates the batch, whose constructor already appends the current
                // point, and later ticks append to that same batch. The same definition is
                // enqueued on every tick, so it can sit in the queue more than once.
                if (archiveDic.TryGetValue(kv.Key, out ArchiveDefine define))
                    define.ArchiveModel.ChanageWaitDatas(pdata, archivetime);
                else
                    archiveDic[kv.Key] = define = new ArchiveDefine { BatchAction = archiveProvider.BatchArchive, ArchiveModel = new BatchArchiveModel(pdata, archivetime) };
                archiveexecution.Enqueue(define);
            }
        }

        public void AlarmAction(PData pdata, DateTime alarmtime, string tableName)
        {
            // Only readings with Normal quality from variables that have a database entry are
            // recorded.
            if (pdata != null && pdata.Quality.Equals(ReturnQualityEnum.Normal))
            {
                if (dicarchiveconntype.ContainsKey(pdata.PK))
                {
                    
                    KR_DB archiveSetting = dicarchiveconntype[pdata.PK];
                    var archiveProvider = ArchiveProviderFactory.GetArchiveProvider(pdata.PK, archiveSetting);
                    if (archiveProvider == null)
                        return;
                    // Snapshot of the writable properties at call time, so the queued record keeps
                    // these values even if pdata's properties are reassigned later.
                    var data = TransExpV2<PData, PData>.Trans(pdata);
                    alarmexecution.Enqueue(new AlarmDefine { Action = archiveProvider.AlarmRecord, ArchiveData = data, ArchiveTime = alarmtime, TableName = tableName });
                }

            }
        }
    }

    /// <summary>
    /// Pairs a batch with the provider method that archives it, run by the background loop.
    /// </summary>
    class ArchiveDefine
    {
        public Action<BatchArchiveModel> BatchAction { get; set; } = null;
        public BatchArchiveModel ArchiveModel { get; set; }
    }
    class AlarmDefine
    {
        public Action<PData, DateTime, string> Action { get; set; } = null;
        public PData ArchiveData { get; set; }
        public DateTime ArchiveTime { get; set; }
        public string TableName { get; set; }
    }
}
