/*
 * Archives batches of a variable's pending samples into MongoDB documents and writes alarm
 * records, in a database named from the configured name plus the current year. BatchArchive wraps
 * BatchArchiveData, which reads the newest document by lastModified and picks the document the
 * upsert should target. It then pushes the pending items into that document's Value array and,
 * when a new document was inserted, rewrites each item's d relative to that document. The database
 * field and Min_TimeStamp_bak are instance state shared by every call, and the alarm methods
 * reassign database, which later batch calls then use. FirstLoad builds a lastModified index that
 * matches the sort used in the lookup.
 */
using Ixvino.IMR.Model;
using Ixvino.IMR.Model.Message;
using Ixvino.IMR.Protocol;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ixvino.IMR.Core
{
    public class MongodbArchive : IArchiveProvider
    {
        MongoClient client;

        string CollectionName;

        bool haserror = false;

        /// <summary>
        /// Holds the Min_TimeStamp read from the newest document, or the batch's WaitMintimeStamp
        /// on a first batch; BatchArchiveData uses it after the upsert to rebase delays.
        /// </summary>
        long Min_TimeStamp_bak = 0;

        string databaseName;

        IMongoDatabase database;

        public MongodbArchive(KR_DB krdb)
        {
            client = new MongoClient(krdb.SCONNSTR);
            databaseName = krdb.SMEMO;
            // The year is read once here; only AlarmRecord and BatchAlarmRecord re-resolve it, so
            // batch archiving keeps writing to whichever year's database was last selected.
            database = client.GetDatabase(databaseName + DateTimeOffset.Now.Year);
        }
        /// <summary>
        /// 获取集合列表
        /// </summary>
        /// <returns></returns>
        public List<string> GetlistCollections()
        {
            var list = new List<string>();
            list.AddRange(database.ListCollectionNames().ToList());
            return list;
        }
        /// <summary>
        /// 创建Collection
        /// </summary>
        /// <param name="CollectionName"></param>
        public void CreateCollection(string CollectionName)
        {
            try
            {

                CreateCollectionOptions createCollectionOptions = new CreateCollectionOptions();
                createCollectionOptions.UsePowerOf2Sizes = true;
                // Failures, such as a collection that already exists, are only written to the
                // console.
                database.CreateCollection(CollectionName, createCollectionOptions);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
        /// <summary>
        /// 批量归档
        /// </summary>
        /// <param name="ahModel">采集分组</param>
        public void BatchArchive(BatchArchiveModel ahModel)
        {
            try
            {
                // Any exception, including one rethrown by BatchArchiveData, is logged and
                // swallowed here, so the caller sees no failure and ClearWaitDatas is not reached.
                BatchArchiveData(ahModel);
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
            }
        }

        public void FirstLoad(BatchArchiveModel ahModel)
        {
            // Builds a background index on lastModified descending then Count; CreateOne leaves an
            // identical existing index in place.
            IMongoCollection<BsonDocument> collection = database.GetCollection<BsonDocument>(ahModel.CollectionName);
            var indexKeys = Builders<BsonDocument>.IndexKeys.Descending("lastModified").Ascending("Count");
            collection.Indexes.CreateOne(
                new CreateIndexModel<BsonDocument>(
                indexKeys,
            new CreateIndexOptions { Background = true }));
        }
        private void BatchArchiveData(BatchArchiveModel ahModel)
        {
            try
            {
                // Stays 0, so the Total_Value increment below adds nothing.
                BsonValue pre_value = BsonValue.Create(0);
                IMongoCollection<BsonDocument> collection = database.GetCollection<BsonDocument>(ahModel.CollectionName);
                var filter = Builders<BsonDocument>.Filter.Empty;
                var updateOption = new UpdateOptions();
                var sort = Builders<BsonDocument>.Sort.Descending("lastModified");
                // The newest document by lastModified decides the target; it is null for an empty
                // collection.
                BsonDocument document = collection.Find(filter).Sort(sort).FirstOrDefault();
                if (document != null)
                {
                    // If the parse fails, Min_TimeStamp_bak becomes 0; the filter then targets a
                    // document under 3600 items that shares the newest one's Min_TimeStamp, and if
                    // that one is full nothing matches and the upsert starts a new document.
                    _ = long.TryParse(document["Min_TimeStamp"].ToString(), out Min_TimeStamp_bak);
                    filter = Builders<BsonDocument>.Filter.And(new FilterDefinition<BsonDocument>[]
                            {
                                Builders<BsonDocument>.Filter.Lt("Count",
                                3600),
                                Builders<BsonDocument>.Filter.Eq("Min_TimeStamp", Min_TimeStamp_bak),
                            });
                    if (ahModel.IsFirst)
                    {
                        if (document["Pre_Value"] != null)
                        {
                            // The first pending item's d becomes the change from the stored
                            // Pre_Value to this model's PreValue, e.g. 12.5 stored and 15 now
                            // gives 2.5.
                            ahModel.WaitBatchDatas[0]["d"] = ahModel.PreValue - document["Pre_Value"].AsDouble;
                        }
                        // A Count below 0 is never produced by the non-negative increments used
                        // here, so the first batch's upsert inserts a new document.
                        filter = Builders<BsonDocument>.Filter.And(new FilterDefinition<BsonDocument>[]
                           {
                                Builders<BsonDocument>.Filter.Lt("Count",
                                0),
                           });
                        // Using this batch's own minimum as the rebase point makes the offset in
                        // the delay reset zero.
                        Min_TimeStamp_bak = ahModel.WaitMintimeStamp;
                        ahModel.IsFirst = false;
                    }
                }
                else
                {
                    if (ahModel.IsFirst)
                    {
                        Min_TimeStamp_bak = ahModel.WaitMintimeStamp;
                        ahModel.IsFirst = false;
                    }
                }
                // Min_TimeStamp is written only on insert, so an appended document keeps its
                // original start; Count grows by the batch size, and lastModified takes the server
                // time so the next lookup finds this document first.
                var update = Builders<BsonDocument>.Update.Set("Max_TimeStamp", ahModel.WaitMaxtimeStamp)
                                .SetOnInsert("Min_TimeStamp", ahModel.WaitMintimeStamp)
                                .Set("Pre_Value", BsonValue.Create(ahModel.PreValue))
                                .Inc("Count", ahModel.WaitBatchDatas.Count)
                                .Inc("Total_Value", pre_value.ToDouble())
                                .PushEach("Value", ahModel.WaitBatchDatas)
                                .CurrentDate("lastModified");
                updateOption.IsUpsert = true;

                UpdateResult result = collection.UpdateOne(filter, update, updateOption);
                if (result.IsAcknowledged)
                {
                    // UpsertedId is set only when a new document was inserted, not when items were
                    // appended to an existing one.
                    if (result.UpsertedId != null)
                    {
                        if(!ahModel.IsFirst)
                        {
                            ahModel.MinTimeStamp = ahModel.WaitMintimeStamp;
                        }
                        List<UpdateDefinition<BsonDocument>> resetDelays = new List<UpdateDefinition<BsonDocument>>();
                        for (int i = 0; i < ahModel.WaitBatchDatas.Count; i++)
                        {
                            // Each item's d is shifted by the gap between this batch's minimum and
                            // Min_TimeStamp_bak, e.g. d 30 with WaitMintimeStamp 5000 and
                            // Min_TimeStamp_bak 4000 becomes -970; item 0 is forced to 0 so the
                            // new document starts at zero.
                            var resetdelay = ahModel.WaitBatchDatas[i]["d"].ToInt64() - (ahModel.WaitMintimeStamp - Min_TimeStamp_bak);
                            if (i == 0)
                            {
                                resetdelay = 0;
                            }
                            // Paths such as Value.3.d address the positions just pushed, which
                            // equal i because the new document holds only this batch.
                            resetDelays.Add(Builders<BsonDocument>.Update.Set("Value." + i + ".d", resetdelay));
                        }
                        var resetvalue = Builders<BsonDocument>.Update.Combine(resetDelays);
                        collection.UpdateOne(Builders<BsonDocument>.Filter.Eq("_id", result.UpsertedId), resetvalue);
                    }
                    // Pending items are cleared only after an acknowledged write; otherwise Fail
                    // is called and ClearWaitDatas is skipped.
                    ahModel.ClearWaitDatas();
                }
                else
                {
                    ahModel.Fail();
                    LogHelper.Error(string.Format("变量{0}归档失败，批量归档最小时间戳：{1}，批量归档条数：{2}", ahModel.CollectionName, ahModel.WaitMintimeStamp, ahModel.WaitBatchDatas.Count));
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// 报表单点归档
        /// </summary>
        /// <param name="pdata"></param>
        /// <param name="alarmtime"></param>
        /// <param name="tableName"></param>
        public void AlarmRecord(PData pdata, DateTime alarmtime, string tableName)
        {
            // Only TypeAlertBool points are recorded; other types return without writing anything.
            if (pdata.Type == ValueTypeEnum.TypeAlertBool)
            {
                // Re-selects the current year's database and stores it in the shared field that
                // batch archiving also uses.
                database = client.GetDatabase(databaseName + DateTimeOffset.Now.Year.ToString());
                string message = (bool)pdata.Value ? pdata.AlarmMessage : pdata.RelieveMessage;
                var stateValue = BsonBoolean.Create(pdata.Value);
                var collection = database.GetCollection<BsonDocument>(tableName);
                var document = new BsonDocument {
                                    { "name", pdata.FullName },
                                    { "t", alarmtime.AddHours(8) },
                                    { "v", stateValue },
                                    { "m", message },
                                };
                try
                {
                    collection.InsertOne(document);
                }
                catch (Exception ex)
                {
                    LogHelper.Error(ex);
                }
            }
        }
        /// <summary>
        /// 批量归档报警记录
        /// </summary>
        /// <param name="alarms"></param>
        /// <param name="tableName"></param>
        public async Task BatchAlarmRecord(List<AlarmStruct> alarms, string tableName)
        {
            // Re-selects the year database in the shared field, as AlarmRecord does.
            database = client.GetDatabase(databaseName + DateTimeOffset.Now.Year.ToString());
            var documents = new List<BsonDocument>();
            foreach (var alarm in alarms)
            {
                var document = new BsonDocument {
                                    { "name", alarm.VariableName },
                                    { "t", alarm.TriggerTime.DateTime.AddHours(8) },
                                    { "v", alarm.Status },
                                    { "m", alarm.Message },
                                };
                documents.Add(document);
            }
            var collection = database.GetCollection<BsonDocument>(tableName);
            // Unlike AlarmRecord, insert errors are not caught here, so they surface through the
            // returned task.
            await collection.InsertManyAsync(documents);
        }
    }
}
