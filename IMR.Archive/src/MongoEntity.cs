/*
 * Wraps a MongoDB client and database, and inserts BsonDocuments into named collections, adding an
 * ascending index first. It also reads alarm and archive records from one collection for a time
 * window. Every public method first points the shared Collection field at the named collection,
 * and CreateIndex relies on that having happened. Insert failures are logged and swallowed. Search
 * failures are logged and return whatever list was built so far, usually empty. SearchArchiveModel
 * and SearchArchiveData are the typed shapes that archive documents deserialize into.
 */
using Ixvino.IMR;
using Ixvino.IMR.Model.Message;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IMR.Archive
{
    internal class MongoEntity
    {
        /// <summary>
        /// One client and database are created per instance and reused by every call.
        /// </summary>
        private MongoClient MongodbClient;
        private IMongoDatabase Database;
        /// <summary>
        /// Shared current collection, overwritten by each public method. CreateIndex reads it, so
        /// SetCollection must run before CreateIndex.
        /// </summary>
        private IMongoCollection<BsonDocument> Collection;

        /// <summary>
        /// connStr is passed unchanged to MongoClient. dbName picks the database, whose collections
        /// are created on first insert.
        /// </summary>
        public MongoEntity(string connStr = "localhost", string dbName = "archive")
        {
            MongodbClient = new MongoClient(connStr);

            Database = MongodbClient.GetDatabase(dbName);
        }

        //设置集合
        public void SetCollection(String collectionName)
        {
            Collection = Database.GetCollection<BsonDocument>(collectionName);
        }

        //批量插入
        public void BatchInsert(String collectionName, List<BsonDocument> docs, String indexKey)
        {
            // Synchronous variant: Wait blocks the caller until index creation completes.
            SetCollection(collectionName);
            CreateIndex(collectionName, indexKey).Wait();
            try
            {
                if (Collection != null)
                {
                    Collection.InsertMany(docs);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(("BatchInsert Exception:" + ex.Message));
            }
        }

        //批量插入
        public async Task BatchInsertAsync(String collectionName, List<BsonDocument> docs, String indexKey)
        {
            SetCollection(collectionName);
            // The index is ensured before the insert, on the collection SetCollection just
            // selected.
            await CreateIndex(collectionName, indexKey);
            try
            {
                if (Collection != null)
                {
                    // An empty batch is skipped, so nothing is sent to the server.
                    if (docs.Count > 0)
                    {
                        await Collection.InsertManyAsync(docs);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(("BatchInsertAsync Exception:" + ex.Message));
            }
        }

        public async Task InsertAsync(String collectionName, BsonDocument doc, String indexKey)
        {
            SetCollection(collectionName);
            await CreateIndex(collectionName,indexKey);
            try
            {
                if (Collection != null)
                {
                    // A null document is skipped silently.
                    if (doc != null)
                    {
                        await Collection.InsertOneAsync(doc);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(("BatchInsertAsync Exception:" + ex.Message));
            }
        }

        /// <summary>
        /// Adds an ascending index on key, but only when the collection's index list has exactly
        /// one entry. With the default _id index counted, that means no other index exists yet.
        /// Errors are logged, not thrown.
        /// </summary>
        public async Task CreateIndex(String collectionName,String key)
        {
            try
            {
            var indexes = Collection.Indexes.ListAsync();
            // .Result blocks on the listing before counting.
            int indexesNum = indexes.Result.ToList().Count;
            if (indexesNum == 1)
            {
                //升序
                IndexKeysDefinition<BsonDocument> keys = Builders<BsonDocument>.IndexKeys.Ascending(key);
                var options = new CreateIndexOptions
                {
                    //可使用此方式定义是否唯一、字段是否存在等
                    Name = collectionName + "_" + key + "_ASC",
                    //开启后台创建索引
                    Background = true
                };
                //创建model
                var indexModel = new CreateIndexModel<BsonDocument>(keys, options);
                //创建索引
                await Collection.Indexes.CreateOneAsync(indexModel);
            }
            }
            catch (Exception ex)
            {
                LogHelper.Error(("CreateIndex Exception:" + ex.Message));
            }
        }

        /// <summary>
        /// 读取指定时间段内的报警变量
        /// </summary>
        /// <param name="collectionName">档案表名的</param>
        /// <param name="startTime">开始的时间</param>
        /// <param name="endTime">结束的时间</param>
        /// <returns></returns>
        public async Task<List<AlarmCollectionModel>> SearchAlarm(String collectionName,DateTime startTime,DateTime endTime, List<String> variableCodes)
        {
            // The query below opens its own typed collection, so this call only updates the shared
            // field.
            SetCollection(collectionName);
            List<AlarmCollectionModel> result = new List<AlarmCollectionModel>();
            try
            {
                
                var collection = Database.GetCollection<AlarmCollectionModel>(collectionName);
                // Both time bounds are inclusive. Only names listed in variableCodes match.
                var query =await collection.FindAsync(e => startTime <= e.t && e.t <= endTime && variableCodes.Contains(e.name));
                result = query.ToList();
                return result;
            }
            catch (Exception ex)
            {
                LogHelper.Error(("BatchInsertAsync Exception:" + ex.Message));
                return result;
            }
        }

        /// <summary>
        /// 读取指定时间段内的协议变量
        /// </summary>
        /// <param name="collectionName">集合名</param>
        /// <param name="startTime">开始时间（Local）</param>
        /// <param name="endTime">结束时间(Local)</param>
        /// <returns></returns>
        public async Task<List<SearchArchiveModel>> SearchProtocol(String collectionName, DateTime startTime, DateTime endTime, List<String> variablePKs)
        {
            SetCollection(collectionName);
            List<SearchArchiveModel> result = new List<SearchArchiveModel>();
            // Converts both bounds to Unix milliseconds, the unit of StartTimeStamp and
            // LastTimeStamp. For Unspecified or Local DateTimes the local offset is applied.
            long startTimeStamp = new DateTimeOffset(startTime).ToUnixTimeMilliseconds();
            long endTimeStamp = new DateTimeOffset(endTime).ToUnixTimeMilliseconds();
            try
            {
                var collection = Database.GetCollection<SearchArchiveModel>(collectionName);
                // A record overlaps the window if startTimeStamp lies strictly inside it, or it
                // lies fully within the window, or endTimeStamp lies strictly inside it.
                var query = await collection.FindAsync(e =>((startTimeStamp > e.StartTimeStamp && startTimeStamp < e.LastTimeStamp)||(startTimeStamp <= e.StartTimeStamp && e.LastTimeStamp <= endTimeStamp)||(endTimeStamp>e.StartTimeStamp&&endTimeStamp<e.LastTimeStamp))&&variablePKs.Contains(e.PK));
                result = query.ToList();
                foreach (SearchArchiveModel model in result)
                {
                    // Each slot's absolute time is StartTimeStamp + s. With StartTimeStamp 1000
                    // and s 250 it is 1250. Only samples inside the window are kept, so
                    // record-level Count, Max, Min and Average still describe the whole record.
                    model.Data = model.Data.FindAll(d => (d.s + model.StartTimeStamp >= startTimeStamp && d.s + model.StartTimeStamp <= endTimeStamp));
                }
                return result;
            }
            catch (Exception ex)
            {
                LogHelper.Error(("BatchInsertAsync Exception:" + ex.Message));
                return result;
            }
        }
    }

    /// <summary>
    /// 数据库查询结束的数据模型
    /// </summary>
    public class SearchArchiveModel
    {
        /// <summary>
        /// Maps the document's _id so deserialization finds a member for it.
        /// </summary>
        public ObjectId _id { get; set; }

        public String PK { get; set; }
        public Int64 StartTimeStamp { get; set; }
        public Int64 LastTimeStamp { get; set; }
        public Int32 Count { get; set; }
        public Single Max { get; set; }
        public Single Min { get; set; }
        public Single Average { get; set; }

        /// <summary>
        /// Holds the {s, v} pairs written by MongoArchiver's document builders.
        /// </summary>
        public List<SearchArchiveData> Data { get; set; }
    }

    public class SearchArchiveData
    {
        /// <summary>
        /// Slot offset in milliseconds, added to the parent's StartTimeStamp to give the sample
        /// time.
        /// </summary>
        public Int32 s { get; set; }
        public Object v { get; set; }

        public SearchArchiveData(Int32 timeStampSlot, Object value)
        {
            s = timeStampSlot;
            v = value;
        }
    }
}
