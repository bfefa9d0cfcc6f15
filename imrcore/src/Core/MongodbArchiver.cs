/*
 * Buffers sampled variable values in memory-mapped queues keyed by variable, then moves them in
 * batches into MongoDB, using one collection per variable key and documents of offset-stamped
 * samples. ArrangeInVariableQueue spreads one timestamped set of values over those queues and
 * creates any missing queue. BatchArchive later drains the queue of each configured variable that
 * has one, either filling the newest document below 3600 items or starting a new one, and it
 * signals the supplied event when it ends. The queue set is registered under its file name in
 * Archive.dicMemoryMappedFile at construction.
 */
using Ixvino.IMR.Model;
using Ixvino.IMR.Protocol;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Ixvino.IMR.Core
{
    public class MongodbArchiver
    {
        /// <summary>
        /// 批量归档数量
        /// </summary>
        private static int DocumentCount = 3600;

        MongoClient MongodbClient;

        KR_DB Krdb;

        IMongoDatabase Database;

        UpdateOptions UpdateOption;

        ConcurrentDictionary<Guid, float> PreValueDic;

        List<KR_VARIABLE> VariableList;

        public int BatchArchiveDelaySec;

        public MemoryMappedFileQueues memoryMappedFileQueue;

        /// <summary>
        /// The client is created only when krdb is given, yet BatchArchive reads both the client
        /// and Krdb; the variables are copied into a list, so later changes to the bag are not
        /// seen.
        /// </summary>
        public MongodbArchiver(KR_DB krdb, ConcurrentBag<KR_VARIABLE> variables, string MemoryMappedFileName, int queueCount, int queueDataCount)
        {
            if (krdb != null)
            {
                MongodbClient = new MongoClient(krdb.SCONNSTR);
            }
            Krdb = krdb;
            UpdateOption = new UpdateOptions();
            UpdateOption.IsUpsert = true;
            BatchArchiveDelaySec = 0;
            PreValueDic = new ConcurrentDictionary<Guid, float>();
            VariableList = variables.ToList();
            memoryMappedFileQueue = new MemoryMappedFileQueues(MemoryMappedFileName, FileMode.OpenOrCreate, queueCount, queueDataCount);
            Archive.dicMemoryMappedFile.TryAdd(MemoryMappedFileName, memoryMappedFileQueue);
        }
        /// <summary>
        /// 变量重新整理进变量队列
        /// </summary>
        /// <param name="archiveQueenModel"></param>
        public void ArrangeInVariableQueue(global::IMR.Archive.FirstLevelQueueModel archiveQueenModel)
        {
            try
            {
                // Every value in one model is queued with the model's single timestamp.
                long currenttimeStamp = archiveQueenModel.TimeStamp;
                foreach (var pData in archiveQueenModel.PDatas)
                {
                    if (memoryMappedFileQueue.IsExist(pData.Key))
                    {
                        QueueDataObject queueDataObject = new QueueDataObject(currenttimeStamp, pData.Value);
                        memoryMappedFileQueue.Enqueue(pData.Key, queueDataObject);
                    }
                    else
                    {
                        // A missing queue is created before its first enqueue, so both branches
                        // end up enqueuing the same object.
                        memoryMappedFileQueue.AddQueue(pData.Key);
                        QueueDataObject queueDataObject = new QueueDataObject(currenttimeStamp, pData.Value);
                        memoryMappedFileQueue.Enqueue(pData.Key, queueDataObject);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends the loop, so later entries of this model are not queued; only
                // its message is logged, at Info level.
                LogHelper.Info(ex.Message);
            }
        }
        public void BatchArchive(AutoResetEvent resetEvent)
        {
            LogHelper.Info($"上位机 开始批量归档");
            try
            {
            foreach (var variable in VariableList)
            {
                if (memoryMappedFileQueue.IsExist(variable.PK))
                {
                    // The database name is resolved per variable from SMEMO plus the current year,
                    // so a year change switches database mid-run.
                    Database = MongodbClient.GetDatabase(Krdb.SMEMO + DateTimeOffset.Now.Year.ToString());
                    var sort = Builders<BsonDocument>.Sort.Descending("_id");
                    // The newest document by _id that is still under DocumentCount items is the
                    // one to fill.
                    var filter = Builders<BsonDocument>.Filter.Lt("Count", DocumentCount);
                    //获取扇区文档
                    var collection = Database.GetCollection<BsonDocument>(variable.PK.ToString());
                    //获取插入的扇区文档
                    var document = collection.Find(filter).Sort(sort).FirstOrDefault();
                    //归档批量数组
                    var bsonValues = new BsonArray();
                    long startTimeStamp = 0;
                    long endTimeStamp = 0;
                    //如果没有找到扇区文档则兑现当前队列的数量进行插入
                    if (document == null)
                    {
                        //批量归档数量
                        int count = 0;
                        // With no open document the whole queue is drained into one new document,
                        // with no 3600 cap in this branch; entries with TimeStamp 0 or less are
                        // discarded, and s is the offset from the first kept timestamp, e.g. 1000,
                        // 1001 and 1005 give s 0, 1 and 5.
                        while (!memoryMappedFileQueue.IsEmpty(variable.PK))
                        {
                            QueueDataObject queueDataObject = memoryMappedFileQueue.Dequeue(variable.PK);
                            if (queueDataObject.TimeStamp > 0)
                            {
                                BsonDocument mongoBson = new BsonDocument();
                                if (count == 0)
                                {
                                    startTimeStamp = queueDataObject.TimeStamp;
                                }
                                mongoBson = new BsonDocument {
                                         { "s", queueDataObject.TimeStamp - startTimeStamp},
                                         { "v", queueDataObject.Value }
                                };
                                bsonValues.Add(mongoBson);
                                endTimeStamp = queueDataObject.TimeStamp;
                                count++;
                            }
                        }
                    }
                    else
                    {
                        // This is the free room in the open document, e.g. a Count of 3500 leaves
                        // up to 100 items; offsets are taken from its stored StartTimeStamp.
                        int batchArchiveCount = DocumentCount - (document)["Count"].ToInt32();
                        for (int i = 0; i < batchArchiveCount; i++)
                        {
                            // The loop stops early when the queue runs dry; a dequeued entry with
                            // TimeStamp 0 or less is dropped but still uses up one slot of this
                            // round.
                            if (!memoryMappedFileQueue.IsEmpty(variable.PK))
                            {
                                QueueDataObject queueDataObject = memoryMappedFileQueue.Dequeue(variable.PK);
                                if (queueDataObject.TimeStamp > 0)
                                {
                                    BsonDocument mongoBson = new BsonDocument {
                                         { "s", queueDataObject.TimeStamp - (document)["StartTimeStamp"].ToInt64()},
                                         { "v", queueDataObject.Value }
                                   };
                                    bsonValues.Add(mongoBson);
                                    endTimeStamp = queueDataObject.TimeStamp;
                                }
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                    // StartTimeStamp is written only when the upsert inserts, that is when no
                    // document is under the limit; with an open document the startTimeStamp of 0
                    // is ignored, and Count grows by the number of items pushed.
                    var update = Builders<BsonDocument>.Update.SetOnInsert("StartTimeStamp", startTimeStamp)
                                                  .Set("LastTimeStamp", endTimeStamp)
                                                  .Inc("Count", bsonValues.Count())
                                                  .PushEach("Data", bsonValues);
                    // The update matches by the Count filter again rather than by the found
                    // document's _id.
                    collection.UpdateOne(filter, update, UpdateOption);
                }
                // Pauses 50 ms after every configured variable, whether or not it had a queue.
                Thread.Sleep(50);
            }
            }
            finally
            {
                // The event is set even when an exception escapes, so a thread waiting on it is
                // released while the exception still propagates.
                resetEvent.Set();
            }
        }

    }
    /// <summary>
    /// 二级归档数据模型
    /// </summary>
    public class SecondLevelArchiveModel
    {
        public long TimeStamp { get; set; }

        public float Value { get; set; }

        public KR_VARIABLE_SARCHIVEMODE ArchiveMode { get; set; }

        /// <summary>
        /// Bundles one timestamp and float value with the variable's archive mode.
        /// </summary>
        public SecondLevelArchiveModel(long timeStamp, float value, KR_VARIABLE_SARCHIVEMODE archiveMode)
        {
            TimeStamp = timeStamp;
            Value = value;
            ArchiveMode = archiveMode;
        }
    }
}
