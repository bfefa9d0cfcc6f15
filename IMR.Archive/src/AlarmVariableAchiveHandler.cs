/*
 * Evaluates alarm formulas, keeps recent alarm transitions in a shared in-memory queue,
 * bulk-archives them to MongoDB and answers history queries from both. The constructor fills
 * static fields, so it must run before HandleAlarmVariable, which starts one background task per
 * variable group running ReadAlarmVariable and then calls AchiveAlarmVariable. ReadAlarmVariable
 * queues an AlarmStruct and raises AlarmTriggered only when a formula result changes. GetAlarm
 * merges queued and archived records per variable, with times shifted by eight hours on both the
 * write and query side.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Ixvino.IMR;
using Ixvino.IMR.Model;
using System.Collections.Concurrent;
using Ixvino.IMR.Model.Message;
using Ixvino.IMR.Protocol;
using System.Threading;
using MongoDB.Driver;
using System.Threading.Tasks;
using MongoDB.Bson;
using IMR.Service;

namespace IMR.Archive
{
    /// <summary>
    /// 处理报警变量的计算，存储以及查询
    /// </summary>
    public class AlarmVariableAchiveHandler
    {
        /// <summary>
        /// 报警变量队列，可以将此队列中的元素Add
        /// </summary>
        public static ConcurrentQueue<AlarmStruct> AlarmCachedQueue = new ConcurrentQueue<AlarmStruct>();
        /// <summary>
        /// 用于批量操作
        /// </summary>
        static MongoArchiver MongoArchiver = null;
        /// <summary>
        /// 要读取的报警变量分组
        /// </summary>
        static List<List<KR_VARIABLE>> AlarmVariableGroups = null;
        /// <summary>
        /// 归档数据的连接字符串，用于初始化MongoArchiver
        /// </summary>
        static KR_DB ArchiveDB = null;
        /// <summary>
        /// 报警变量集合名称
        /// </summary>
        const string AlarmTableName = "alarmTable";
        /// <summary>
        /// 报警变量值改变（报警或解除）
        /// </summary>
        public static event Action<PData> AlarmTriggered;

        /// <summary>
        /// 初始化归档数据库和报警变量分组
        /// </summary>
        public AlarmVariableAchiveHandler(KR_DB achiveDB, List<List<KR_VARIABLE>> alarmVariableGroups)
        {
            // Static state is set from an instance constructor, so every instance shares the most
            // recently supplied database and groups.
            ArchiveDB = achiveDB;
            // With no archive database MongoArchiver stays null; the later ArchiveDB checks skip
            // every Mongo call and alarms stay only in memory.
            if (ArchiveDB != null)
                MongoArchiver = new MongoArchiver(ArchiveDB.SCONNSTR);
            AlarmVariableGroups = alarmVariableGroups;
        }

        /// <summary>
        /// 计算报警变量的值并把数据写入对列
        /// </summary>
        /// <param name="allPdata"></param>
        public static void HandleAlarmVariable(ConcurrentDictionary<string, PData> allPdata, int alarmVariableQueueLength, int alarmBatchArchiveCount)
        {
            // AlarmVariableGroups is null until the constructor has run, so calling this first
            // fails on the foreach.
            foreach (List<KR_VARIABLE> alarmVariableGroup in AlarmVariableGroups)
            {
                // Tasks are not awaited, so this method returns while groups are still being read,
                // and the archive check below sees the queue as earlier passes left it.
                System.Threading.Tasks.Task.Factory.StartNew(() =>
                {
                    ReadAlarmVariable(alarmVariableGroup, allPdata, alarmVariableQueueLength);
                });
            }
            if (ArchiveDB != null)
                AchiveAlarmVariable(alarmBatchArchiveCount);//每满一批归档一次
        }
        /// <summary>
        /// 读取要计算的报警变量并生成数据
        /// </summary>
        public static void ReadAlarmVariable(List<KR_VARIABLE> alarmVariables, ConcurrentDictionary<string, PData> allPdata, int alarmVariableQueueLength)
        {
            try
            {
                foreach (var alarmVariable in alarmVariables)
                {
                    // Takes a snapshot list of all values and scans it for the first entry with
                    // the same PK, once per variable.
                    var pdata = allPdata.Values.ToList().Find(p => p.PK == alarmVariable.PK);
                    if (pdata != null && pdata.PK != null && !string.IsNullOrEmpty(pdata.Formular))
                    {
                        bool result;
                        // The formula is evaluated against the whole value dictionary; a null
                        // result or one whose text is not True or False is skipped without
                        // touching the stored value.
                        var val = CalService.AlivedCalculation<bool>(pdata.Formular, allPdata);
                        if (val != null && bool.TryParse(val.ToString(), out result))
                        {
                            // Only a changed result, or any result while quality is not Sucess,
                            // produces an update, event and queue entry; stored True with Sucess
                            // quality and a new True result does nothing.
                            if (!result.Equals(pdata.Value) || !pdata.Quality.Equals(ReturnQualityEnum.Sucess))
                            {
                                pdata.Quality = ReturnQualityEnum.Sucess;
                                pdata.Value = val;
                                pdata.CalcValue = val;
                                pdata.Timestamp = DateTimeOffset.Now.DateTime;
                                // Writes the updated object back under its FullName key, replacing
                                // whatever is stored there.
                                allPdata.AddOrUpdate(pdata.FullName, pdata, (k, v) => { return pdata; });
                                //触发器
                                string mess = "";
                                if (pdata.Value.ToString() == "True")
                                    mess = alarmVariable.SALARM;
                                else
                                    mess = alarmVariable.SRELIEVE;
                                // TriggerTime is UTC plus eight hours with a zero offset, the same
                                // shift GetAlarm applies to its bounds, so times compare as UTC+8
                                // wall-clock values.
                                var alarmStruct = new AlarmStruct
                                {
                                    Message = mess,
                                    VariableName = alarmVariable.SVARCODE,
                                    Status = Convert.ToBoolean(pdata.Value),
                                    TriggerTime = DateTimeOffset.UtcNow.AddHours(8)
                                };
                                // Subscribers run synchronously on this task before the alarm is
                                // queued, so a slow handler delays the group and a throwing one
                                // ends its loop.
                                AlarmTriggered?.Invoke(pdata);
                                
                                // Keeps the queue bounded by dropping the oldest entry first: with
                                // a length of 3 and A, B, C queued, a new D leaves B, C, D.
                                if(AlarmCachedQueue.Count() >= alarmVariableQueueLength)
                                {
                                    AlarmStruct alarm;
                                    if(AlarmCachedQueue.TryDequeue(out alarm))
                                    {
                                        AlarmCachedQueue.Enqueue(alarmStruct);
                                    }
                                }
                                else
                                {
                                    AlarmCachedQueue.Enqueue(alarmStruct);
                                }
                            }
                        }
                    }
                    // The 20 ms pause is per variable, so a group of 50 variables takes at least
                    // one second per pass.
                    Thread.Sleep(20);//对应组内报警变量的时间间隔
                }
            }
            catch (Exception ex)
            {
                // An exception abandons the rest of this group for this call; other groups run in
                // their own tasks.
                LogHelper.Error(ex);
            }
        }
        /// <summary>
        /// 报警变量批量入数据库
        /// </summary>

        private static void AchiveAlarmVariable(int alarmBatchArchiveCount)
        {
            // The whole queue is drained, not one batch: with a batch size of 100, 99 entries wait
            // and 105 are inserted together. Because ReadAlarmVariable caps the queue at
            // alarmVariableQueueLength, archiving happens only if that cap is at least the batch
            // size.
            if (AlarmCachedQueue.Count() >= alarmBatchArchiveCount)
            {
                //批量出对列存数据库
                var alarms = new List<AlarmStruct>();
                // Draining empties the cache, so GetAlarm's in-memory lookups only see alarms
                // queued since the last archive run.
                while (!AlarmCachedQueue.IsEmpty)
                {
                    AlarmStruct alarm;
                    if (AlarmCachedQueue.TryDequeue(out alarm))
                    {
                        alarms.Add(alarm);
                    }
                }
                if (ArchiveDB != null)
                    MongoArchiver.BatchInsertAlarmRecord(alarms, AlarmTableName);
            }
        }

        /// <summary>
        /// 获取报警变量历史值
        /// </summary>
        /// <returns></returns>
        public async Task<List<ResponseArchive<AlarmStruct>>> GetAlarm(List<KR_VARIABLE> variables, ArchiveDataArgument qa, ConcurrentDictionary<string, PData> allPdata)
        {
            Console.WriteLine("使用新报警变量查询：=============》共有报警变量"+variables.Count());
            var alarmStructs = new List<AlarmStruct>();
            // Bounds get the same eight-hour shift as the TriggerTime values written by
            // ReadAlarmVariable.
            var startTime = qa.StartTime.AddHours(8);
            var endTime = qa.EndTime.AddHours(8);
            var variableCodes = new List<string>();
            var tempResponseArchives = new Dictionary<string, ResponseArchive<AlarmStruct>>();
            foreach (var v in variables)
            {
                variableCodes.Add(v.SVARCODE);
                var achives = new ResponseArchive<AlarmStruct>
                {
                    PK = v.PK,
                    SVARCODE = v.SVARCODE,
                    Value = new List<AlarmStruct>()
                };
                // Results are keyed by SVARCODE; Dictionary.Add throws if two variables share a
                // code.
                tempResponseArchives.Add(v.SVARCODE, achives);
            }
            Console.WriteLine("查询时间：=============》开始"+ startTime);
            Console.WriteLine("查询时间：=============》结束" + endTime);
            Console.WriteLine("内存队列中：=============》共有缓存报警变量" + AlarmVariableAchiveHandler.AlarmCachedQueue.Count);

            // Equal bounds mean a current-value request, answered from allPdata instead of the
            // queue or database.
            if (startTime == endTime)//查询当前值
            {
                Console.WriteLine("取最新报警记录内容：=============》变量数：" + variableCodes.Count());
                foreach (var code in variableCodes)
                {
                    // Matches FullName against the code; a variable with no match or no CalcValue
                    // returns an empty list, since the placeholder fill belongs only to the range
                    // branch.
                    var pData = allPdata.Values.ToList().Find(p => p.FullName == code);
                    tempResponseArchives.TryGetValue(code, out var achives);
                    if (pData != null && pData.CalcValue != null)
                    {
                        achives.Value.Add(new AlarmStruct
                        {
                            Message = Convert.ToBoolean(pData.CalcValue) ? pData.AlarmMessage : pData.RelieveMessage,
                            VariableName = pData.FullName,
                            Status = Convert.ToBoolean(pData.CalcValue),
                            TriggerTime = (DateTimeOffset)pData.Timestamp
                        });
                    }
                }
            }
            else
            {
                // Filters the cache to the inclusive range and requested codes, newest first; each
                // hit's code is a dictionary key, so the lookup below finds an entry.
                var cachedAlarms = AlarmVariableAchiveHandler.AlarmCachedQueue.AsQueryable().Where(e => startTime <= e.TriggerTime && e.TriggerTime <= endTime && variableCodes.Contains(e.VariableName)).OrderByDescending(e => e.TriggerTime);
                Console.WriteLine("内存中查询报警变量个数：=============》" + cachedAlarms.Count());
                foreach (var alarm in cachedAlarms)
                {
                    tempResponseArchives.TryGetValue(alarm.VariableName, out var achives);
                    achives.Value.Add(alarm);
                }
                if (ArchiveDB != null)
                {
                    // Archived records are appended after cached ones into the same per-variable
                    // list and re-sorted below.
                    var storedAlarms = await MongoArchiver.SearchAlarm(variableCodes, startTime, endTime);
                    Console.WriteLine("IMR时序库中查询报警变量个数：=============》" + storedAlarms.Count());
                    foreach (var alarm in storedAlarms)
                    {
                        tempResponseArchives.TryGetValue(alarm.name, out var achives);
                        achives.Value.Add(new AlarmStruct
                        {
                            Message = alarm.m,
                            VariableName = alarm.name,
                            Status = alarm.v,
                            TriggerTime = alarm.t
                        });
                    }
                }
                // Each list is sorted newest first, then empty lists are filled in two steps.
                foreach (var code_ReturnValue in tempResponseArchives)
                {
                    //按照时间排序
                    code_ReturnValue.Value.Value = code_ReturnValue.Value.Value.OrderByDescending(r => r.TriggerTime).ToList();
                    //内存中没有的数据使用查询本次查询的最后一个报警记录补齐
                    if (code_ReturnValue.Value.Value.Count == 0)
                    {
                        // Takes the latest cached alarm before the range start, giving the state
                        // the variable was in when the range began.
                        var firstAlarm = AlarmVariableAchiveHandler.AlarmCachedQueue.AsQueryable().Where(e => e.TriggerTime < startTime && e.VariableName.Equals(code_ReturnValue.Key)).OrderByDescending(e => e.TriggerTime).FirstOrDefault();
                        if(firstAlarm != null)
                        {
                            code_ReturnValue.Value.Value.Add(new AlarmStruct
                            {
                                Message = firstAlarm.Message,
                                VariableName = firstAlarm.VariableName,
                                Status = firstAlarm.Status,
                                TriggerTime =  firstAlarm.TriggerTime
                            });
                        }
                        // With nothing from either source, a placeholder with status false is
                        // added, timed at the unshifted qa.StartTime rather than startTime.
                        if(code_ReturnValue.Value.Value.Count == 0)
                        {
                            code_ReturnValue.Value.Value.Add(new AlarmStruct
                            {
                                Message = "空数据",
                                VariableName = code_ReturnValue.Key,
                                Status = false,
                                TriggerTime = qa.StartTime
                            });
                        }
                    }
                }
            }
            // Returns one ResponseArchive per requested variable, whether or not any records were
            // found.
            return tempResponseArchives.Values.ToList();
        }
    }
}
