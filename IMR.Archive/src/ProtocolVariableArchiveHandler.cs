/*
 * Samples channel variables on a tick, buffers them in two queue levels and archives them to
 * MongoDB, then answers range queries from MongoDB and the memory-mapped queues.
 * HandleProtocolVariableFirstLevelQueue picks the variables whose archive period divides the tick
 * counter and adds one timestamped FirstLevelQueueModel per channel to a bounded queue.
 * SecondLevelQueueAndArchive starts one task per channel. Each task moves one entry from that
 * queue into the channel's MemoryMappedFileQueues and writes any data-area records it returns
 * through MongoArchiver. GetProtocol merges the database and memory-mapped points, applies
 * variable formulas and joins the series on timestamp into one response. All of this state sits in
 * static dictionaries keyed by channel PK, which the constructor fills, so an instance must be
 * built before any static method is called.
 */
using Ixvino.IMR;
using Ixvino.IMR.Helper;
using Ixvino.IMR.Model;
using Ixvino.IMR.Model.Message;
using Ixvino.IMR.Protocol;
using MongoDB.Bson;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using IMR.Service;

namespace IMR.Archive
{
    /// <summary>
    /// The constructor replaces every static field, so the most recently built instance decides
    /// which channels, queues and database the static methods use.
    /// </summary>
    public class ProtocolVariableArchiveHandler
    {

        #region Memeber


        /// <summary>
        /// Used only by GetProtocol, to find the channel PK that owns each requested variable PK.
        /// </summary>
        private VariableService VariableService = null;
        /// <summary>
        /// 提供一级缓存队列的归档共有变量信息
        /// </summary>
        private static Dictionary<string, List<KR_VARIABLE>> DicChannelPKWithProtocolVariable = null;
        /// <summary>
        /// 提供通道和一级队列映射 注意KEY是 通道PK
        /// </summary>
        private static Dictionary<string, ConcurrentQueue<FirstLevelQueueModel>> DicChannelPKWithFirstLevelQueue = null;
        /// <summary>
        /// 提供通道和内存队列映射 注意KEY是 通道PK
        /// </summary>
        public static Dictionary<string, MemoryMappedFileQueues> DicChannelPKWithMMF = null;

        /// <summary>
        /// When null, SecondLevelQueueAndArchive skips its MongoDB writes and GetProtocol returns
        /// only the data held in the memory-mapped queues.
        /// </summary>
        private static KR_DB ArchiveDB = null;
        /// <summary>
        /// The constructor overwrites this default, and InitMMF passes the value to each
        /// MemoryMappedFileQueues it creates.
        /// </summary>
        private static int MemoryMappedFileQueueLength = 720 * 10;
        /// <summary>
        /// Shared archiver used by GetProtocol, created only when ArchiveDB is set;
        /// SecondLevelQueueAndArchive builds its own archiver instead.
        /// </summary>
        private static MongoArchiver MongoArchiver = null;
        #endregion

        #region Constructor 


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="achiveDB"></param>
        /// <param name="dicChannelPKWithProtocolVariable"></param>
        /// <param name="memoryMappedFileQueueLength"></param>
        /// <param name="variableService"></param>
        public ProtocolVariableArchiveHandler(KR_DB achiveDB, Dictionary<string, List<KR_VARIABLE>> dicChannelPKWithProtocolVariable, int memoryMappedFileQueueLength, VariableService variableService)
        {
            ArchiveDB = achiveDB;

            if (ArchiveDB != null)
            {
                // The archiver is built from the archive database's connection string.
                MongoArchiver = new MongoArchiver(ArchiveDB.SCONNSTR);
            }

            VariableService = variableService;

            DicChannelPKWithProtocolVariable = dicChannelPKWithProtocolVariable;

            // One empty queue is created for each channel key in the variable map, so both
            // dictionaries end up with the same key set, which InitMMF and the later lookups rely
            // on.
            DicChannelPKWithFirstLevelQueue = new Dictionary<string, ConcurrentQueue<FirstLevelQueueModel>>();

            foreach (var k in DicChannelPKWithProtocolVariable)
            {
                // The keys come from another dictionary and are therefore unique, so TryAdd on
                // this new dictionary always adds.
                DicChannelPKWithFirstLevelQueue.TryAdd(k.Key.ToString(), new ConcurrentQueue<FirstLevelQueueModel>());
            }

            LogHelper.Info("归档共有变量分组：" + DicChannelPKWithProtocolVariable.Count);

            // This must be assigned before InitMMF, which reads it when sizing every memory-mapped
            // queue set.
            MemoryMappedFileQueueLength = memoryMappedFileQueueLength;

            // InitMMF runs last because it walks the first-level queue dictionary filled above.
            InitMMF();
        }

        /// <summary>
        /// 初始化MMF
        /// </summary>
        private void InitMMF()
        {
            // The map is rebuilt on every construction, with one queue set per channel, named by
            // the channel PK and pre-created for that channel's variable PKs.
            DicChannelPKWithMMF = new Dictionary<string, MemoryMappedFileQueues>();

            foreach (var k in DicChannelPKWithFirstLevelQueue)
            {
                // The keys here mirror the variable map, so each lookup finds the variable list of
                // the same channel.
                DicChannelPKWithProtocolVariable.TryGetValue(k.Key, out List<KR_VARIABLE> variables);
                var variabelPKs = variables.Select(row => row.PK).ToList();
                MemoryMappedFileQueues mmf = new MemoryMappedFileQueues(k.Key, variabelPKs, MemoryMappedFileQueueLength);
                DicChannelPKWithMMF.Add(k.Key, mmf);
            }
        }

        #endregion

        #region Method


        /// <summary>
        ///  二级队列到数据区队列和归档过程
        /// </summary>
        public static void SecondLevelQueueAndArchive()
        {
            // One fire-and-forget task is started per channel on each call, and the method returns
            // without waiting for any of them.
            foreach (var channelPKWithFirstLevelQueue in DicChannelPKWithFirstLevelQueue)
            {
                Task.Run(() =>
                {
                    DicChannelPKWithMMF.TryGetValue(channelPKWithFirstLevelQueue.Key, out MemoryMappedFileQueues memoryMappedFileQueues);
                    try
                    {
                        // Each task moves at most one first-level entry. If calls come less often
                        // than entries are produced, the first-level queue reaches its bound and
                        // the oldest entries are dropped there.
                        if (channelPKWithFirstLevelQueue.Value.Count > 0)
                        {
                            if (channelPKWithFirstLevelQueue.Value.TryDequeue(out FirstLevelQueueModel firstLevelQueueModel))
                            {
                                HandleProtocolVariableSecondLevelQueue(memoryMappedFileQueues, firstLevelQueueModel);
                            }
                        }

                        //加入数据区静态队列之后应该归档

                        if (ArchiveDB != null)
                        {
                            // Each task builds its own archiver rather than using the shared
                            // static one.
                            MongoArchiver mongoArchiver = new MongoArchiver(ArchiveDB.SCONNSTR);
                            DicChannelPKWithProtocolVariable.TryGetValue(channelPKWithFirstLevelQueue.Key, out List<KR_VARIABLE> variables);
                            var variabelPKs = variables.Select(row => row.PK).ToList();
                            foreach (var variablePK in variabelPKs)
                            {
                                // This step runs even when no entry was dequeued, so records that
                                // are already ready are still written. A null result means there
                                // is nothing to archive for that variable.
                                var archiveDocList = memoryMappedFileQueues.GetDataAreaData(variablePK);
                                if (archiveDocList != null)
                                {
                                    mongoArchiver.InsertProtocolRecord(archiveDocList);
                                }
                            }
                        }

                    }
                    catch (Exception ex)
                    {

                        // The catch sits inside the task, so a failure is logged for that channel
                        // only and the tasks of other channels go on.
                        LogHelper.Error(ex, "异常位置SecondLevelQueueAndArchive");
                    }
                });
            }
        }


        /// <summary>
        /// Splits the list into consecutive groups of countInGroup items, with a shorter last
        /// group. Example: 7 items in groups of 3 gives 7 % 3 = 1, so 3 groups holding items 0–2,
        /// 3–5 and 6. An empty list gives no groups, and a countInGroup of 0 throws
        /// DivideByZeroException.
        /// </summary>
        private List<List<DequeueArchiveData>> GetBatchArchiveGroup(List<DequeueArchiveData> docList, int countInGroup)
        {
            List<List<DequeueArchiveData>> archiveGroup = new List<List<DequeueArchiveData>>();

            // Ceiling division: one extra group holds the remainder when the count is not an exact
            // multiple.
            var tempCycleCount = docList.Count % countInGroup == 0 ? docList.Count / countInGroup : docList.Count / countInGroup + 1;

            for (int i = 0; i < tempCycleCount; i++)
            {
                List<DequeueArchiveData> tempDocList = new List<DequeueArchiveData>();
                for (int j = i * countInGroup; j <= countInGroup * (i + 1) - 1; j++)
                {
                    // This bound check cuts the final group short instead of reading past the end
                    // of the list.
                    if (j <= docList.Count - 1)
                        tempDocList.Add(docList[j]);
                }

                archiveGroup.Add(tempDocList);
            }

            return archiveGroup;
        }



        /// <summary>
        /// 处理协议变量第二级队列
        /// 归档一组通道，先进一层队列
        /// </summary>
        /// <param name="imrMappedFileQueues"></param>
        /// <param name="firstLevelQueueModel"></param>
        public static void HandleProtocolVariableSecondLevelQueue(MemoryMappedFileQueues imrMappedFileQueues, FirstLevelQueueModel firstLevelQueueModel)
        {


            try
            {
                // Every value in one first-level entry gets the same timestamp, the trigger time
                // stamped when the entry was built.
                var timeStampSlot = firstLevelQueueModel.TimeStamp;

                foreach (var archiveKVmodel in firstLevelQueueModel.PDatas)
                {
                    // A variable PK with no queue yet gets one created, so values for variables
                    // added after InitMMF are still stored; both branches enqueue the same
                    // QueueData.
                    if (imrMappedFileQueues.IsExist(archiveKVmodel.Key))
                    {
                        var queueData = new QueueData(timeStampSlot, archiveKVmodel.Value);
                        imrMappedFileQueues.Enqueue(archiveKVmodel.Key, queueData);
                    }
                    else
                    {
                        imrMappedFileQueues.AddQueue(archiveKVmodel.Key);

                        var queueData = new QueueData(timeStampSlot, archiveKVmodel.Value);
                        imrMappedFileQueues.Enqueue(archiveKVmodel.Key, queueData);
                    }
                }
            }
            catch (Exception ex)
            {
                //日志
                LogHelper.Info(ex.Message, "二级队列插入异常");
            }


        }


        /// <summary>
        /// 协议变量刷新一级队列
        /// </summary>
        /// <param name="timeCounter"></param>
        /// <param name="triggerTimeStamp"></param>
        /// <param name="allPdata"></param>
        /// <param name="firstLevelQueueLength"></param>
        public static void HandleProtocolVariableFirstLevelQueue(long timeCounter, long triggerTimeStamp, ConcurrentDictionary<string, PData> allPdata, int firstLevelQueueLength)
        {
            try
            {
                // Builds one candidate entry per channel on each tick, stamped with
                // triggerTimeStamp.
                foreach (var channelPKWithVariables in DicChannelPKWithProtocolVariable)
                {
                    FirstLevelQueueModel currentChannelPDatas = new FirstLevelQueueModel();
                    currentChannelPDatas.TimeStamp = triggerTimeStamp;

                    foreach (KR_VARIABLE variable in channelPKWithVariables.Value)
                    {
                        // A variable is due when the counter is a multiple of its period in
                        // seconds. Example: MINUTE with value 2 gives 120, so counter 240 includes
                        // it and counter 250 does not. The default period of 1 includes it on
                        // every tick.
                        if ((timeCounter % GetTimeSlotInSecond(variable)) == 0)
                        {
                            PData pData = null;
                            // Current values are looked up by variable code; a missing entry or a
                            // null value skips the variable.
                            allPdata.TryGetValue(variable.SVARCODE, out pData);

                            if (pData != null && pData.Value != null)
                            {
                                float valueF = 0;
                                try
                                {
                                    // A value that cannot be converted to float skips only this
                                    // variable, and the rest of the channel continues.
                                    valueF = Convert.ToSingle(pData.Value);
                                }
                                catch (Exception)
                                {
                                    continue;
                                }

                                // The entry stores the PData PK, not the variable code, and the
                                // second level uses that PK as its queue key.
                                currentChannelPDatas.PDatas.Add(new ArchiveKVModel(pData.PK, valueF, variable.SARCHIVEMODE));
                            }
                        }
                    }
                    // A channel with no due values adds nothing to its queue on this tick.
                    if (currentChannelPDatas.PDatas.Count > 0)
                    {
                        if (DicChannelPKWithFirstLevelQueue.TryGetValue(channelPKWithVariables.Key, out ConcurrentQueue<FirstLevelQueueModel> firtLevelQueue))
                        {
                            // Keeps the queue at its bound by dropping the oldest entry first.
                            // Example: with a length of 3 and 3 entries queued, one is removed and
                            // the new one added, leaving 3. If the dequeue finds nothing because
                            // another consumer emptied the queue, the new entry is not added.
                            if (firtLevelQueue.Count >= firstLevelQueueLength)
                            {
                                if (firtLevelQueue.TryDequeue(out FirstLevelQueueModel temp))
                                {
                                    firtLevelQueue.Enqueue(currentChannelPDatas);
                                }
                            }
                            else
                            {
                                firtLevelQueue.Enqueue(currentChannelPDatas);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {

                // A failure here ends the pass over the remaining channels for this tick.
                LogHelper.Error(ex.Message, "一级队列插入异常");
            }

        }



        /// <summary>
        /// 查询归档记录
        /// </summary>
        /// <param name="variables"></param>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <param name="allPdata"></param>
        /// <returns></returns>
        public async Task<List<ResponseArchiveSmall<ArchiveStructSmall>>> GetProtocol(List<string> variables, DateTime startTime, DateTime endTime, ConcurrentDictionary<string, PData> allPdata)
        {
            // Any exception is logged and the method returns null instead of a result list.
            try
            {
                //取得变量数据
                var variablePKs = allPdata.Values.ToList().FindAll(d => variables.Contains(d.FullName)).Select(d => d.PK.ToString()).ToList();



                // Stays empty when no archive database is configured, so only memory-mapped data
                // is returned.
                List<SearchArchiveModel> archiveDataList = new List<SearchArchiveModel>();
                if (ArchiveDB != null)
                {
                    //查询所有静态区和内存区数据
                    archiveDataList = await MongoArchiver.SearchProtocol(variablePKs, startTime, endTime);

                    archiveDataList.ForEach(f => LogHelper.Info(f.PK + " 数据库查询结果数" + f.Data.Count.ToString()));

                }

                // Each requested variable PK is paired with its owning channel PK so that the
                // right memory-mapped queue set can be found.
                Dictionary<string, string> dicChannelPKWithVariablePK = new Dictionary<string, string>();//key变量PK，value通道PK。

                foreach (var variablePK in variablePKs)
                {
                    var channelPK = VariableService.GetChannelPKByVariablePK(variablePK);
                    dicChannelPKWithVariablePK.Add(variablePK, channelPK);
                }

                List<SearchArchiveModel> mmfDataList = new List<SearchArchiveModel>();

                foreach (var variablePK_channelPK in dicChannelPKWithVariablePK)
                {

                    // A channel with no queue set leaves mmf null, and the null-conditional call
                    // skips it.
                    DicChannelPKWithMMF.TryGetValue(variablePK_channelPK.Value, out MemoryMappedFileQueues mmf);
                    // The variable PK string has to parse as a Guid, or the Guid constructor
                    // throws and the whole query fails.
                    var variableDataInMMF = mmf?.GetAllData(new Guid(variablePK_channelPK.Key));//通道中数据对应的文件映射中的数据
                    if (variableDataInMMF != null)
                    {
                        LogHelper.Info(variablePK_channelPK.Key + "内存查询结果数：=========================>" + variableDataInMMF.Count.ToString());
                        SearchArchiveModel sam = new SearchArchiveModel();

                        sam.PK = variableDataInMMF.PK;
                        sam.Max = variableDataInMMF.Max;
                        sam.Min = variableDataInMMF.Min;
                        sam.Average = variableDataInMMF.Average;
                        sam.Count = variableDataInMMF.Count;
                        sam.StartTimeStamp = variableDataInMMF.StartTimeStamp;
                        sam.LastTimeStamp = variableDataInMMF.LastTimeStamp;

                        List<SearchArchiveData> sadList = new List<SearchArchiveData>();
                        sadList.AddRange(variableDataInMMF.Data.Select(d => new SearchArchiveData(d.TimeStampSlot, d.Value)));
                        // Point times are stored as millisecond offsets from StartTimeStamp.
                        // Example: a start of 1,000,000 and an offset s of 5,000 give Unix time
                        // 1,005,000 ms, which is then checked against the inclusive requested
                        // range.
                        sam.Data = sadList.FindAll(d => DateTimeOffset.FromUnixTimeMilliseconds(d.s + variableDataInMMF.StartTimeStamp) >= startTime && DateTimeOffset.FromUnixTimeMilliseconds(d.s + variableDataInMMF.StartTimeStamp) <= endTime);
                        mmfDataList.Add(sam);
                    }

                    // Only the local reference is cleared; the queue set is still held in
                    // DicChannelPKWithMMF.
                    mmf = null; //释放资源
                }

                //静态内存数据中加入动态的内存数据
                archiveDataList.AddRange(mmfDataList);

                //利用变量计算公式及时更新公式

                foreach (var archiveData in archiveDataList)
                {
                    // When a variable has a formula, each point value is passed to it as the
                    // single parameter named by the variable's FullName, and the result replaces
                    // that value while the time offset s is kept.
                    var pdata = allPdata.Values.ToList().Find(p => p.PK == new Guid(archiveData.PK));
                    if (pdata != null && !string.IsNullOrEmpty(pdata.Formular))
                    {
                        List<SearchArchiveData> calDateList = new List<SearchArchiveData>();
                        var formular = pdata.Formular.ToString();
                        foreach (var d in archiveData.Data)
                        {
                            List<CalParameter> pms = new List<CalParameter>();
                            pms.Add(new CalParameter(pdata.FullName, d.v.ToString()));

                            calDateList.Add(new SearchArchiveData(d.s, CalculateHelper.Calculate(formular, pms).ToString()));
                        }

                        archiveData.Data = calDateList;

                    }
                }



                List<ResponseArchiveSmall<ArchiveStructSmall>> responseArchiveSmallList = new List<ResponseArchiveSmall<ArchiveStructSmall>>();

                //归档数据处理

                foreach (var archiveData in archiveDataList)
                {
                    ResponseArchiveSmall<ArchiveStructSmall> responseArchiveSmall = new ResponseArchiveSmall<ArchiveStructSmall>();
                    // The same PK can appear twice, once from the database and once from memory,
                    // so the points of the second entry are appended to the first.
                    if (responseArchiveSmallList.Exists(ad => ad.PK == archiveData.PK))
                    {
                        responseArchiveSmall = responseArchiveSmallList.Find(ad => ad.PK == archiveData.PK);
                        responseArchiveSmall.Value.AddRange(archiveData.Data.Select(d => new ArchiveStructSmall(DateTimeOffset.FromUnixTimeMilliseconds(d.s + archiveData.StartTimeStamp).LocalDateTime, d.v.ToString())));
                    }
                    else
                    {
                        responseArchiveSmall.PK = archiveData.PK;
                        // The display code is taken from the PData with a matching PK; a missing
                        // PData throws and the method returns null.
                        responseArchiveSmall.SVARCODE = allPdata.Values.ToList().Find(p => p.PK == new Guid(archiveData.PK)).FullName;
                        responseArchiveSmall.Value.AddRange(archiveData.Data.Select(d => new ArchiveStructSmall(DateTimeOffset.FromUnixTimeMilliseconds(d.s + archiveData.StartTimeStamp).LocalDateTime, d.v.ToString())));
                        responseArchiveSmallList.Add(responseArchiveSmall);
                    }
                }


                // Each series is sorted by timestamp before the series are joined.
                responseArchiveSmallList.ForEach(r => r.Value = r.Value.OrderBy(d => d.key).ToList());

                //最终在这里连接
                var response = new ResponseArchiveSmall<ArchiveStructSmall>();

                // PKs and codes are joined in list order, which is the same order as the
                // comma-separated values in each row.
                response.PK = String.Join(",", responseArchiveSmallList.Select(r => r.PK).ToArray());
                response.SVARCODE = String.Join(",", responseArchiveSmallList.Select(r => r.SVARCODE).ToArray());

                var valueArr = responseArchiveSmallList.Select(r => r.Value).ToList();

                List<ArchiveStructSmall> linesValue1 = new List<ArchiveStructSmall>();
                List<ArchiveStructSmall> linesValue2 = new List<ArchiveStructSmall>();

                // Series are inner-joined one after another on timestamp, so only timestamps
                // present in every series survive. Example: A at t1, t2 and B at t2, t3 give one
                // row, t2 "a2,b2". A timestamp repeated in both series yields every pairing.
                for (int i = 0; i < valueArr.Count; i++)
                {
                    if (i == 0)
                    {
                        linesValue1 = valueArr[i];
                    }
                    else
                    {
                        linesValue2 = valueArr[i];
                        linesValue1 = linesValue1.Join(linesValue2, l1 => l1.key, l2 => l2.key, (l1, l2) => new ArchiveStructSmall(l1.key, l1.Value + "," + l2.Value)).ToList();
                    }
                }


                // One series passes through unchanged, and with no series the result is an empty
                // list.
                response.Value = linesValue1;


                // The returned list always holds exactly one combined entry.
                responseArchiveSmallList.Clear();
                responseArchiveSmallList.Add(response);
                return responseArchiveSmallList;

            }
            catch (Exception ex)
            {

                LogHelper.Error(ex.Message, "读取归档记录异常");
            }

            // Reached only after an exception.
            return null;

        }

        /// <summary>
        /// Synchronized on a static method locks on the type, so concurrent callers run this method
        /// one at a time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private static int GetTimeSlotInSecond(KR_VARIABLE variable)
        {
            // A period of 1 second is used when the period value is null or the period type is
            // none of the three handled cases.
            int timeSlot = 1;

            if (variable.IARCHIVEPERIOD_VALUE != null)
            {
                switch (variable.SARCHIVEPERIOD_TYPE)
                {
                    case KR_VARIABLE_SARCHIVEPERIOD_TYPE.SECOND:
                        timeSlot = (int)variable.IARCHIVEPERIOD_VALUE * 1;
                        break;
                    case KR_VARIABLE_SARCHIVEPERIOD_TYPE.MINUTE:
                        // Minutes become seconds: a value of 5 gives 300.
                        timeSlot = (int)variable.IARCHIVEPERIOD_VALUE * 60;
                        break;
                    case KR_VARIABLE_SARCHIVEPERIOD_TYPE.HOUR:
                        // Hours become seconds: a value of 2 gives 7,200.
                        timeSlot = (int)variable.IARCHIVEPERIOD_VALUE * 60 * 60;
                        break;
                }
            }

            return timeSlot;
        }

        #endregion
    }
}
