/*
 * Archives queued variable samples and alarm records into MongoDB collections split by calendar
 * month, and reads them back for a time range. Writes derive the collection name from the current
 * local year and month, then pass BSON documents to MongoEntity, which creates an index and
 * inserts. Searches split the requested range into per-month pieces and query each monthly
 * collection in turn, concatenating the results. Protocol collections are named "year_month" and
 * alarm collections carry a table-name prefix, so inserts and searches must agree on that prefix.
 */
using Ixvino.IMR;
using Ixvino.IMR.Model.Message;
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IMR.Archive
{
    /// <summary>
    /// 使用MongoDB作为归档数据库
    /// </summary>
    public class MongoArchiver
    {
        /// <summary>
        /// Every insert and search goes through this one wrapper on the "archive" database. The
        /// wrapper keeps the current collection between calls.
        /// </summary>
        MongoEntity MongoEntity;

        public MongoArchiver(String connStr)
        {
            MongoEntity = new MongoEntity(connStr, "archive");
        }

        //集合的名称 按年_月份
        //批量插入
        public async Task BatchInsertProtocolRecord(List<DequeueArchiveData> secondLevelDequeDataList)
        {
            // Month is not zero-padded: March gives "_3", not "_03". Searches build names the same
            // way, so both sides must keep that format.
            String collecitonName = DateTimeOffset.Now.Year + "_" + DateTimeOffset.Now.Month;
            List<BsonDocument> documents = ToMongoDoc(secondLevelDequeDataList);
            // MongoEntity adds an ascending index on "PK" before inserting, if the collection has
            // only its default index.
            await MongoEntity.BatchInsertAsync(collecitonName, documents, "PK");
        }

        public async Task InsertProtocolRecord(DequeueArchiveData secondLevelDequeData)
        {
            String collecitonName = DateTimeOffset.Now.Year + "_" + DateTimeOffset.Now.Month;
            BsonDocument document = ToSingleMongoDoc(secondLevelDequeData);
            await MongoEntity.InsertAsync(collecitonName, document, "PK");
        }

        /// <summary>
        /// tableName becomes the prefix, as in "tableName_year_month". SearchAlarm reads only
        /// collections prefixed "alarmTable", so other prefixes are written but not searched by
        /// this class.
        /// </summary>
        public async Task BatchInsertAlarmRecord(List<AlarmStruct> alarms,String tableName)
        {
            LogHelper.Info(string.Format("报警变量批量归档======>个数{0}", alarms.Count));
            String collecitonName = tableName + "_" + DateTimeOffset.Now.Year + "_" + DateTimeOffset.Now.Month;
            List<BsonDocument> documents = new List<BsonDocument>();
            foreach (var alarm in alarms)
            {
                // Short keys name, t, v and m must match the properties SearchAlarm filters on
                // (name and t). The trigger time is stored as UTC.
                BsonDocument document = new BsonDocument
                {
                    { "name",alarm.VariableName},
                    { "t",alarm.TriggerTime.UtcDateTime},
                    { "v",alarm.Status},
                    { "m",alarm.Message },
                };
                documents.Add(document);
            }
            // The index goes on "name" because searches filter by variable name. An empty list
            // creates no documents, since BatchInsertAsync skips the insert.
            await MongoEntity.BatchInsertAsync(collecitonName, documents, "name");
        }

        /// <summary>
        /// Returns alarms whose time lies in [startTime, endTime] and whose name is in
        /// variableCodes. It merges results from each monthly "alarmTable_year_month" collection
        /// the range touches. Returns null if anything throws.
        /// </summary>
        public  async Task<List<AlarmCollectionModel>> SearchAlarm(List<String> variableCodes, DateTime startTime, DateTime endTime)
        {
            try
            {
                String tableName = "alarmTable";
                List<AlarmCollectionModel> result = new List<AlarmCollectionModel>();
                String collectionName = tableName + "_";
                // When both ends fall in the same year and month, one collection covers the whole
                // range and is queried with the bounds unchanged.
                if (startTime.Year.ToString() == endTime.Year.ToString() && startTime.Month.ToString() == endTime.Month.ToString())
                {

                    collectionName = collectionName + startTime.Year + "_" + startTime.Month;
                    result = await MongoEntity.SearchAlarm(collectionName, startTime, endTime, variableCodes);
                    return result;
                }
                // Month walk, for a range that starts in month A and ends two months later. At i=0
                // it queries A from startTime to A's last second. At i=1 it queries the whole
                // middle month. At i=2 startTime has reached endTime's month, so it queries from
                // that month's first day to endTime and breaks. At most 12 collections are
                // visited.
                for (int i = 0; i < 12; i++)
                {
                    DateTime newStartTime = startTime;
                    DateTime newEndTime = endTime;
                    collectionName = tableName + "_";
                    if (i == 0)
                    {
                        collectionName = collectionName + startTime.Year + "_" + startTime.Month;
                        // End of the start month, 23:59:59 on its last day, built at a +8 hour
                        // offset. .DateTime then keeps that wall-clock time without the offset.
                        newEndTime = new DateTimeOffset(startTime.Year, startTime.Month, DateTime.DaysInMonth(startTime.Year, startTime.Month), 23, 59, 59, TimeSpan.FromHours(8)).DateTime;
                        result.AddRange(await MongoEntity.SearchAlarm(collectionName, startTime, newEndTime, variableCodes));
                    }
                    else if (startTime.Year.ToString() == endTime.Year.ToString() && startTime.Month.ToString() == endTime.Month.ToString())
                    {
                        // Reached once startTime has been advanced into endTime's month. That last
                        // collection runs from the month's first midnight to the caller's endTime.
                        collectionName = collectionName + startTime.Year + "_" + startTime.Month;
                        newStartTime = new DateTimeOffset(startTime.Year, startTime.Month, 1, 0, 0, 0, TimeSpan.FromHours(8)).DateTime;
                        result.AddRange(await MongoEntity.SearchAlarm(collectionName, newStartTime, endTime, variableCodes));
                        break;
                    }
                    else
                    {
                        // A month strictly between the start and end months is queried from its
                        // first midnight to its last 23:59:59.
                        collectionName = collectionName + startTime.Year + "_" + startTime.Month;
                        newStartTime = new DateTimeOffset(startTime.Year, startTime.Month, 1, 0, 0, 0, TimeSpan.FromHours(8)).DateTime;
                        newEndTime = new DateTimeOffset(startTime.Year, startTime.Month, DateTime.DaysInMonth(startTime.Year, startTime.Month), 23, 59, 59, TimeSpan.FromHours(8)).DateTime;
                        result.AddRange(await MongoEntity.SearchAlarm(collectionName, newStartTime, newEndTime, variableCodes));

                    }
                    // AddMonths may clamp the day, for example the 31st becomes the 28th. Only
                    // Year and Month are read afterwards, so the walk still steps one month at a
                    // time.
                    startTime = startTime.AddMonths(1);
                }
                // If the range spans more than 12 months, the loop stops after 12 collections and
                // returns what those gathered.
                return result;
            }
            catch (Exception ex)
            {
                // Callers get null here, not an empty list, so they must tell a failed search
                // apart from one with no matches.
                LogHelper.Error(ex.Message, "读取报警变量异常");
                return null;
            }
        }

        /// <summary>
        /// Same month-splitting walk as SearchAlarm, over unprefixed "year_month" collections.
        /// These are the names BatchInsertProtocolRecord and InsertProtocolRecord write to.
        /// </summary>
        public  async Task<List<SearchArchiveModel>> SearchProtocol(List<String> variablePKs, DateTime startTime, DateTime endTime)
        {
            try
            {
                List<SearchArchiveModel> result = new List<SearchArchiveModel>();
                if (startTime.Year.ToString() == endTime.Year.ToString() && startTime.Month.ToString() == endTime.Month.ToString())
                {
                    String collectionName = startTime.Year + "_" + startTime.Month;
                    result = await MongoEntity.SearchProtocol(collectionName, startTime, endTime, variablePKs);
                    return result;
                }
                for (int i = 0; i < 12; i++)
                {
                    DateTime newStartTime = startTime;
                    DateTime newEndTime = endTime;
                    if (i == 0)
                    {
                        String collectionName = startTime.Year + "_" + startTime.Month;
                        newEndTime = new DateTimeOffset(startTime.Year, startTime.Month, DateTime.DaysInMonth(startTime.Year, startTime.Month), 23, 59, 59, TimeSpan.FromHours(8)).DateTime;
                        result.AddRange(await MongoEntity.SearchProtocol(collectionName, startTime, newEndTime, variablePKs));
                    }
                    else if (startTime.Year.ToString() == endTime.Year.ToString() && startTime.Month.ToString() == endTime.Month.ToString())
                    {
                        String collectionName = startTime.Year + "_" + startTime.Month;
                        newStartTime = new DateTimeOffset(startTime.Year, startTime.Month, 1, 0, 0, 0, TimeSpan.FromHours(8)).DateTime;
                        result.AddRange(await MongoEntity.SearchProtocol(collectionName, newStartTime, endTime, variablePKs));
                        break;
                    }
                    else
                    {
                        String collectionName = startTime.Year + "_" + startTime.Month;
                        newStartTime = new DateTimeOffset(startTime.Year, startTime.Month, 1, 0, 0, 0, TimeSpan.FromHours(8)).DateTime;
                        newEndTime = new DateTimeOffset(startTime.Year, startTime.Month, DateTime.DaysInMonth(startTime.Year, startTime.Month), 23, 59, 59, TimeSpan.FromHours(8)).DateTime;
                        result.AddRange(await MongoEntity.SearchProtocol(collectionName, newStartTime, newEndTime, variablePKs));

                    }
                    startTime = startTime.AddMonths(1);
                }
                return result;
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex.Message, "读取协议变量异常");
                return null;
            }
        }

        /// <summary>
        /// Maps each queued item to one document: PK, aggregate statistics, timestamps, count, and
        /// a Data array of {s, v} pairs. Numeric values are cast to Double so they are stored as
        /// BSON doubles.
        /// </summary>
        private List<BsonDocument> ToMongoDoc(List<DequeueArchiveData> dequeuDataList)
        {
            List<BsonDocument> recordList = new List<BsonDocument>();

            foreach (DequeueArchiveData dequeuData in dequeuDataList)
            {
                BsonArray data = new BsonArray();
                foreach (QueueEntityData qData in dequeuData.Data)
                {
                    data.Add(new BsonDocument
                                {
                                    {"s",qData.TimeStampSlot },
                                    {"v",(Double)qData.Value }
                                });
                }
                // Field names must match SearchArchiveModel's property names, because searches
                // deserialize these documents into that class.
                BsonDocument record = new BsonDocument
                {
                    { "PK", dequeuData.PK},
                    { "Average", (Double)dequeuData.Average},
                    { "Max",(Double)dequeuData.Max },
                    { "Min",(Double)dequeuData.Min },
                    { "StartTimeStamp", dequeuData.StartTimeStamp},
                    { "LastTimeStamp", dequeuData.LastTimeStamp},
                    { "Count", dequeuData.Count},
                    {"Data",data}
                };
                recordList.Add(record);
            }
            return recordList;
        }

        /// <summary>
        /// Builds the same document layout as ToMongoDoc for a single item, so single and batch
        /// inserts can share a collection and be searched together.
        /// </summary>
        private BsonDocument ToSingleMongoDoc(DequeueArchiveData dequeuData)
        {
            BsonDocument record = new BsonDocument();
            BsonArray data = new BsonArray();
            foreach (QueueEntityData qData in dequeuData.Data)
            {
                data.Add(new BsonDocument
                {
                    {"s",qData.TimeStampSlot },
                    {"v",(Double)qData.Value }
                });
            }
            record.Add("PK", dequeuData.PK);
            record.Add("Average", (Double)dequeuData.Average);
            record.Add("Max", (Double)dequeuData.Max);
            record.Add("Min", (Double)dequeuData.Min);
            record.Add("StartTimeStamp", dequeuData.StartTimeStamp);
            record.Add("LastTimeStamp", dequeuData.LastTimeStamp);
            record.Add("Count", dequeuData.Count);
            record.Add("Data", data);
            return record;
        }
    }
}
