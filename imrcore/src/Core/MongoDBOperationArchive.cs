/*
 * Reads archived time-series values and alarm records back out of MongoDB, with one database per
 * year, and shapes them into results for callers of IOperationArchive. GetArchive dispatches on
 * the query method, either to a bucketed time-series read (GetSmallArchive) or to an alarm read
 * (GetAlarm). GetAlarmInTimeSlot serves many alarm variables at once. The time-series readers
 * flatten stored buckets into absolute-timestamp points and then emit raw points, per-point rows
 * or per-interval min/max/sum/average. The alarm readers merge the in-memory
 * Archive.AlarmCachedQueue with the database and fall back to the last earlier record or a
 * placeholder. Every query picks its database as Krdb.SMEMO plus the start year and stores it in
 * the shared database field.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Ixvino.IMR.Model;
using Ixvino.IMR.Model.Message;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Linq;

namespace Ixvino.IMR.Core
{
    /// <summary>
    /// Implements IOperationArchive on MongoDB; without a KR_DB it has no client and serves only
    /// from in-memory caches where a method allows it.
    /// </summary>
    public class MongoDBOperationArchive : IOperationArchive
    {
        /// <summary>
        /// Stays null when the constructor gets no KR_DB, so every database access below is guarded
        /// by a Krdb null check or sits inside a try.
        /// </summary>
        private MongoClient client;
        /// <summary>
        /// Overwritten by each query with the year database it needs, so its value reflects only
        /// the most recent call.
        /// </summary>
        private IMongoDatabase database;

        private KR_DB Krdb;//归档数据库信息

        /// <summary>
        /// Builds the client from SCONNSTR with a 10-second server-selection timeout, so an
        /// unreachable server fails a query after about ten seconds and does not wait for the
        /// driver default.
        /// </summary>
        public MongoDBOperationArchive(KR_DB krdb = null)
        {
            if (krdb != null)
            {
                var url = new MongoUrl(krdb.SCONNSTR);
                var clientSettings = MongoClientSettings.FromUrl(url);
                clientSettings.ServerSelectionTimeout = new TimeSpan(0,0,10);
                client = new MongoClient(clientSettings);
            }
            Krdb = krdb;
        }

       /// <summary>
       /// 小量数据时序库中获取归档数据
       /// </summary>
       /// <param name="variable"></param>
       /// <param name="qa"></param>
       /// <returns></returns>
        private List<ArchiveStruct> GetSmallArchive(KR_VARIABLE variable, ArchiveDataArgument qa)
        {
            var archive = new List<ArchiveModel>();
            var results = new List<ArchiveStruct>();
            try
            {
                // Each variable's buckets live in a collection named from its code and primary
                // key, inside the database for the start year only.
                string collectionName = $"{variable.SVARCODE}_{variable.PK}";
                database = client.GetDatabase(Krdb.SMEMO + qa.StartTime.Year.ToString());
                var collection = database.GetCollection<ArchiveCollectionModel>(collectionName);
                long starttimeStamp = DateTimeHelper.ConvertTimeStamp(qa.StartTime); //开始时间时间戳
                long endtimeStamp = DateTimeHelper.ConvertTimeStamp(qa.EndTime);//结束时间戳
                bool isComputable = IsComputable(variable.SVARTYPE);
                // Picks buckets that overlap the window in any of three ways: the bucket starts
                // inside it, the bucket covers it completely, or the bucket ends inside it.
                // Results come newest bucket first.
                var rows = collection.AsQueryable().Where(e => starttimeStamp <= e.Min_TimeStamp && e.Min_TimeStamp <= endtimeStamp || starttimeStamp >= e.Min_TimeStamp && e.Max_TimeStamp >= endtimeStamp || e.Max_TimeStamp >= starttimeStamp && e.Max_TimeStamp <= endtimeStamp).OrderByDescending(e => e.Min_TimeStamp);
                int receivedSize = rows.Count();
                int rowNum = 0;
                foreach (var row in rows)
                {
                    // Rows taking this branch keep only values whose offset falls inside the query
                    // window, while the else branch takes a row's values whole.
                    if (rowNum == 0 || rowNum == receivedSize - 1)
                    {
                        // Stored s values are offsets from the bucket's Min_TimeStamp. For
                        // example, with start 1000, end 1500 and Min_TimeStamp 900, offsets from
                        // 100 to 600 are kept and then become absolute 1000 to 1500.
                        long startdiff = starttimeStamp - row.Min_TimeStamp;
                        long enddiff = endtimeStamp - row.Min_TimeStamp;
                        // The Select changes s on the loaded ArchiveModel objects in place,
                        // converting each offset into an absolute timestamp.
                        archive.AddRange(row.Value.Where(v => v.s >= startdiff && v.s <= enddiff).Select(v => { v.s += row.Min_TimeStamp; return v; }));
                    }
                    else
                    {
                        archive.AddRange(row.Value.Select(v => { v.s += row.Min_TimeStamp; return v; }));
                    }
                }
                // A NONE query returns every point as is, with StartTime and EndTime both set to
                // the point's own time and no aggregation.
                if (qa.Type == TimeType.NONE)
                {
                    foreach (var row in archive)
                    {
                        var item = new ArchiveStruct();
                        item.Value = row.v;
                        row.ts= DateTimeHelper.ConvertDateTime(row.s);
                        item.StartTime = row.ts;
                        item.EndTime = row.ts;
                        results.Add(item);
                    }
                    return results;
                }
                // With no points, the method returns an empty list, even for interval queries that
                // would otherwise emit empty intervals.
                if (archive.Count>0)
                {
                    QueryArgument args= new QueryArgument(qa.Type, qa.IntervalValue,qa.StartTime,qa.EndTime);
                    // An interval of zero yields one row per point. Numeric types copy the value
                    // into all four statistics, with BsonNull counted as 0, and other types keep
                    // the raw value.
                    if (args.IntervalValue == 0)
                    {
                        foreach (var row in archive)
                        {
                            var item = new ArchiveStruct();
                            if (isComputable)
                            {
                                item.MinValue = row.v is BsonNull ? 0 : Convert.ToDouble(row.v);
                                item.MaxValue = item.MinValue;
                                item.SumValue = item.MinValue;
                                item.AverageValue = item.MinValue;
                            }
                            else
                            {
                                item.Value = row.v;
                            }
                            row.ts = DateTimeHelper.ConvertDateTime(row.s);
                            item.StartTime = row.ts;
                            item.EndTime = row.ts;
                            results.Add(item);
                        }
                    }
                    else
                    {
                        // Each interval from TakeTimeInterval yields exactly one row. An interval
                        // with no points still appears, with only its start and end set.
                        List<TimeInterval> timeIntervals = DateTimeHelper.TakeTimeInterval(args);
                        foreach (var interval in timeIntervals)
                        {
                            var intervalList = archive.Where(v => v.s >= interval.StartTimeStamp && v.s <= interval.EndTimeStamp)?.ToList();
                            if (intervalList != null)
                            {
                                var item = new ArchiveStruct();
                                if (intervalList.Count > 0)
                                {
                                    if (isComputable)
                                    {
                                        // Numeric statistics are computed over the points whose
                                        // absolute s lies within the interval bounds, both ends
                                        // inclusive.
                                        item.MinValue = intervalList.Min(v => Convert.ToDouble(v.v));
                                        item.MaxValue = intervalList.Max(v => Convert.ToDouble(v.v));
                                        item.SumValue = intervalList.Sum(v => (double)Convert.ToDouble(v.v));
                                        item.AverageValue = intervalList.Average(v => (double)Convert.ToDouble(v.v));
                                    }
                                    else
                                    {
                                        // For non-numeric types the first point in archive order
                                        // that falls inside the interval represents it.
                                        item.Value = intervalList.First().v;
                                    }
                                }
                                item.StartTime = interval.StartTime;
                                item.EndTime = interval.EndTime;
                                results.Add(item);
                            }
                        }
                    }
                }

            }
            catch (System.Exception exc)
            {
                // Any failure is logged with the variable code, and whatever rows were added
                // before the failure are still returned.
                LogHelper.Error(exc, "归档数据查询错误，查询变量：" + variable.SVARCODE);
            }
            return results;
            
        }

       /// <summary>
       /// 大量数据时序库中获取归档数据
       /// </summary>
       /// <param name="variable"></param>
       /// <param name="qa"></param>
       /// <returns></returns>
        private List<ArchiveStruct> GetLargeArchive(KR_VARIABLE variable, ArchiveDataArgument qa)
        {
            var archive = new List<ArchiveModel>();
            var results = new List<ArchiveStruct>();
            var filelist = new List<QueueDataObject>();
            // Timestamps here are Unix milliseconds from DateTimeOffset, which uses the machine's
            // local offset for a Local or Unspecified DateTime.
            long startTimeStamp = new DateTimeOffset(qa.StartTime).ToUnixTimeMilliseconds(); //开始时间时间戳
            long endTimeStamp = new DateTimeOffset(qa.EndTime).ToUnixTimeMilliseconds();//结束时间戳
            int fromYear=qa.StartTime.Year;
            int toYear=qa.EndTime.Year;
            // A query spanning years has qa.EndTime moved to 23:59:59 on 31 December of the start
            // year at +8 hours. The change is visible to the caller. The millisecond bounds above
            // are already computed, so the change reaches only the QueryArgument built later.
            if (fromYear!=toYear)
            {
                if (fromYear<toYear)
                {
                    qa.EndTime =new DateTimeOffset(fromYear,12,31,23,59,59,TimeSpan.FromHours(8)).DateTime;
                }
            }

            try
            {
                // Collection is named by the variable's primary key alone, in the start year's
                // database.
                string collectionName = $"{variable.PK}";
                bool isComputable = IsComputable(variable.SVARTYPE);
                // Page counter. Each pass of the loop fetches the next 200000 points.
                int i = 0;
                while (true)
                {
                    // Selects bucket documents whose StartTimeStamp or LastTimeStamp falls inside
                    // the window, or whose span covers the window completely.
                    var match = new BsonDocument{
                       {
                         "$match",new BsonDocument{
                             { "$or",new BsonArray{
                                 new BsonDocument{ {"StartTimeStamp",new BsonDocument{
                                     { "$gte",startTimeStamp },
                                     { "$lte",endTimeStamp }
                                 }} },
                                 new BsonDocument{ {"LastTimeStamp",new BsonDocument{
                                     { "$gte",startTimeStamp },
                                     { "$lte",endTimeStamp }
                                 }} },
                                new BsonDocument{ {"StartTimeStamp",new BsonDocument{
                                     { "$lte",startTimeStamp },
                                 }},
                                 {"LastTimeStamp",new BsonDocument{
                                     { "$gte",endTimeStamp }
                                 }}
                                 }
                             }}
                         }
                     }
                    };
                    // Keeps each bucket's Data array and its StartTimeStamp as minT, so that the
                    // next stages can compute absolute times.
                    var project_1= new BsonDocument{

                            {"$project",new BsonDocument{
                                {"data","$Data"},
                                {"minT","$StartTimeStamp"}
                            }}

                    };
                    // Turns each bucket into one document per element of its Data array.
                    var unwind=new BsonDocument{
                        {"$unwind","$data"}
                    };
                    // Makes s absolute by adding the bucket's minT to the element's stored offset.
                    // v passes through unchanged.
                    var project_2=new BsonDocument{
                            {"$project",new BsonDocument{
                                {"v","$data.v"},
                                {"s",new BsonDocument{
                                    {"$add",new BsonArray{"$data.s","$minT" }}
                                }}
                            }}

                    };
                    // Drops points whose absolute time is outside the window, which trims the
                    // partial buckets at either end.
                    var match_1 = new BsonDocument
                    {
                       {
                         "$match",new BsonDocument{
                               {"s",new BsonDocument{
                                   { "$lte",endTimeStamp },
                                   { "$gte",startTimeStamp }
                               }}
                            }
                     }
                    };
                    var limit = new BsonDocument{
                        {"$limit",200000}
                    };
                    // Sorting by s before skip and limit keeps the paging stable across passes.
                    var sort= new BsonDocument{
                        {"$sort",new BsonDocument{
                             {"s",1}
                        }}
                    };
                    // Skips the pages already read. For example, the third pass (i = 2) skips
                    // 400000 points.
                    var skip= new BsonDocument{
                         {"$skip",i*200000}
                     };
                    List<BsonDocument> pipeline = new List<BsonDocument>() { match, project_1,unwind, project_2, match_1, sort, skip, limit };

                    var stages = new List<IPipelineStageDefinition>();
                    stages.Add(new BsonDocumentPipelineStageDefinition<BsonDocument, BsonDocument>(match));
                    stages.Add(new BsonDocumentPipelineStageDefinition<BsonDocument, BsonDocument>(project_1));
                    stages.Add(new BsonDocumentPipelineStageDefinition<BsonDocument, BsonDocument>(unwind));
                    stages.Add(new BsonDocumentPipelineStageDefinition<BsonDocument, BsonDocument>(project_2));
                    stages.Add(new BsonDocumentPipelineStageDefinition<BsonDocument, BsonDocument>(match_1));
                    stages.Add(new BsonDocumentPipelineStageDefinition<BsonDocument, BsonDocument>(sort));
                    stages.Add(new BsonDocumentPipelineStageDefinition<BsonDocument, BsonDocument>(skip));
                    // Only the final stage is typed to ArchiveModel, so the aggregation's output
                    // deserializes directly into ArchiveModel with v and s.
                    stages.Add(new BsonDocumentPipelineStageDefinition<BsonDocument, ArchiveModel>(limit));
                    var pipelines = new PipelineStagePipelineDefinition<BsonDocument, ArchiveModel>(stages);

                    if (Krdb != null)
                    {
                        database = client.GetDatabase(Krdb.SMEMO+fromYear.ToString());
                        var collection = database.GetCollection<BsonDocument>(collectionName);
                        // Runs the whole aggregation on the server and materializes one page.
                        var list = collection.Aggregate(pipelines).ToList();

                        if (list.Count > 0)
                        {
                            archive.AddRange(list);
                            // A full page means more may follow. For example, 450000 matching
                            // points give pages of 200000, 200000 and 50000, and the loop stops
                            // after the third.
                            if (list.Count == 200000)
                            {
                                i = i + 1;
                            }
                            else
                            {
                                break;
                            }
                        }
                        else
                        {
                            break;
                        }
                    }
                    else
                    {
                        // Without a KR_DB no database is queried, so archive stays empty unless
                        // the queue below adds points.
                        break;
                    }
                }

                // A NONE query also merges recent values still held in the memory-mapped queue of
                // the variable's group.
                if (qa.Type == TimeType.NONE)
                {
                    //实时库模块
                    string modelName = null;
                    int count = 0;
                    // Finds the group that holds this variable's primary key. The break leaves
                    // only the inner loop, so if the key is in several groups the last one scanned
                    // wins.
                    foreach (KeyValuePair<string, ConcurrentBag<KR_VARIABLE>> model in Archive.dicVariableGroup)
                    {
                        foreach (KR_VARIABLE modelVariable in model.Value)
                        {
                            if (modelVariable.PK == variable.PK)
                            {
                                modelName = model.Key;
                                count = model.Value.Count();
                                break;
                            }
                        }
                    }
                    if (modelName != null)
                    {
                        Archive.dicMemoryMappedFile.TryGetValue(modelName, out MemoryMappedFileQueues memoryMappedFileQueues);
                        // BatchPeek reads the queued entries for this key.
                        filelist = memoryMappedFileQueues.BatchPeek(variable.PK);
                    }
                    LogHelper.Info(filelist.Count().ToString());
                    if (filelist.Count > 0)
                    {
                        foreach (QueueDataObject queued in filelist)
                        {
                            // Queue entries inside the millisecond window are appended after the
                            // database points and are not re-sorted with them.
                            if (startTimeStamp <= queued.TimeStamp && queued.TimeStamp <= endTimeStamp)
                            {
                                ArchiveModel model = new ArchiveModel();
                                model.s = queued.TimeStamp;
                                model.v = queued.Value;
                                archive.Add(model);
                            }
                        }
                    }


                    foreach (var row in archive)
                    {
                        var item = new ArchiveStruct();
                        item.Value = row.v;
                        row.ts = DateTimeHelper.ConvertDateTime(row.s);
                        item.StartTime = row.ts;
                        item.EndTime = row.ts;
                        results.Add(item);
                    }
                    return results;
                }

               if (archive.Count>0)
                {
                    QueryArgument args = new QueryArgument(qa.Type, qa.IntervalValue, qa.StartTime, qa.EndTime);
                    if (args.IntervalValue == 0)
                    {
                        foreach (var row in archive)
                        {
                            var item = new ArchiveStruct();
                            if (isComputable)
                            {
                                // Same per-point handling as the bucketed reader: BsonNull counts
                                // as 0 and the value fills all four statistics.
                                item.MinValue = row.v is BsonNull ? 0 : Convert.ToDouble(row.v);
                                item.MaxValue = item.MinValue;
                                item.SumValue = item.MinValue;
                                item.AverageValue = item.MinValue;
                            }
                            else
                            {
                                item.Value = row.v;
                            }
                            row.ts = DateTimeHelper.ConvertDateTime(row.s);
                            item.StartTime = row.ts;
                            item.EndTime = row.ts;
                            results.Add(item);
                        }
                    }
                    else
                    {
                        List<TimeInterval> timeIntervals = DateTimeHelper.TakeTimeInterval(args);
                        foreach (var interval in timeIntervals)
                        {
                            var intervalList = archive.Where(v => v.s >= interval.StartTimeStamp && v.s <= interval.EndTimeStamp)?.ToList();
                            if (intervalList != null)
                            {
                                var item = new ArchiveStruct();
                                if (intervalList.Count > 0)
                                {
                                    if (isComputable)
                                    {
                                        // Here BsonNull is replaced by 0 before conversion, so
                                        // null points pull the minimum, sum and average toward
                                        // zero.
                                        item.MinValue = intervalList.Min(v => (double)Convert.ToDouble(v.v is BsonNull? 0:v.v));
                                        item.MaxValue = intervalList.Max(v => (double)Convert.ToDouble(v.v is BsonNull ? 0 : v.v));
                                        item.SumValue = intervalList.Sum(v => (double)Convert.ToDouble(v.v is BsonNull ? 0 : v.v));
                                        item.AverageValue = intervalList.Average(v => (double)Convert.ToDouble(v.v is BsonNull ? 0 : v.v));
                                    }
                                    else
                                    {
                                        item.Value = intervalList.First().v;
                                    }
                                }
                                item.StartTime = interval.StartTime;
                                item.EndTime = interval.EndTime;
                                results.Add(item);
                            }
                        }
                    }
                }

            }
            catch (System.Exception exc)
            {
                // Logs the failure and returns whatever rows were already built.
                LogHelper.Error(exc, "归档数据查询错误，查询变量：" + variable.SVARCODE);
            }
            return results;

        }

        /// <summary>
        /// 获取归档数据
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="variable"></param>
        /// <param name="qa"></param>
        /// <returns></returns>
        public List<T> GetArchive<T>(KR_VARIABLE variable, ArchiveDataArgument qa)
        {
            // Any method other than MONGO or ALARM falls through and returns this empty list.
            List<T> results = new List<T>();
            switch (qa.Method)
            {
                case ArchiveMethod.MONGO:
                    // The cast yields null unless T is ArchiveStruct, because GetSmallArchive
                    // returns List<ArchiveStruct>.
                    results = GetSmallArchive(variable, qa) as List<T>;
                    break;
                case ArchiveMethod.ALARM:
                    // Sets the collection name on the caller's argument before GetAlarm reads it.
                    // T must be AlarmStruct, or the cast yields null.
                    qa.AlarmTable = "alarmTable";
                    results = GetAlarm(variable, qa) as List<T>;
                    break;
            }
            return results;
        }

        /// <summary>
        /// 判断变量数据类型是否为数值类型
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private bool IsComputable(KR_VARIABLE_SVARTYPE type)
        {
            // DOUBLE, FLOAT, INT and LONG count as numeric. BOOL, CHAR, NONE and any unlisted
            // value return false.
            bool ret = false;
            switch (type)
            {
                case KR_VARIABLE_SVARTYPE.BOOL:
                    break;
                case KR_VARIABLE_SVARTYPE.CHAR:
                    break;
                case KR_VARIABLE_SVARTYPE.DOUBLE:
                    ret = true;
                    break;
                case KR_VARIABLE_SVARTYPE.FLOAT:
                    ret = true;
                    break;
                case KR_VARIABLE_SVARTYPE.INT:
                    ret = true;
                    break;
                case KR_VARIABLE_SVARTYPE.LONG:
                    ret = true;
                    break;
                case KR_VARIABLE_SVARTYPE.NONE:
                    break;
            }
            return ret;
        }

       /// <summary>
       /// 获取报警数据
       /// </summary>
       /// <param name="variable"></param>
       /// <param name="qa"></param>
       /// <returns></returns>
        private List<AlarmStruct> GetAlarm(KR_VARIABLE variable, ArchiveDataArgument qa)
        {


            var results = new List<AlarmStruct>();
            // Variables outside the ALARM category get an empty list, with no placeholder row.
            if (variable.SVARCATEGORY == KR_VARIABLE_SVARCATEGORY.ALARM)
            {
                // Both bounds are shifted eight hours forward before comparing with stored trigger
                // times, while the placeholder below uses the unshifted qa.StartTime.
                var startTime = qa.StartTime.AddHours(8);
                var endTime = qa.EndTime.AddHours(8);
                try
                {
                    int fromYear = qa.StartTime.Year;
                    int toYear = qa.EndTime.Year;
                    if (fromYear != toYear)
                    {
                        if (fromYear < toYear)
                        {
                            // endTime was taken before this change, so the queries below use the
                            // original end. The capped value stays on the caller's qa.
                            qa.EndTime = new DateTimeOffset(fromYear, 12, 31, 23, 59, 59, TimeSpan.FromHours(8)).DateTime;
                        }
                    }
                    // Deferred query over the in-memory alarm cache, run only when there is no
                    // database.
                    var fromQueue = Archive.AlarmCachedQueue
                        .AsQueryable()
                        .Where(e => startTime <= e.TriggerTime && e.TriggerTime <= endTime && e.VariableName.Equals(variable.SVARCODE))
                        .OrderByDescending(e => e.TriggerTime);
                    if (Krdb == null)
                        results.AddRange(fromQueue.ToList());

                    if (Krdb != null)
                    {
                        database = client.GetDatabase(Krdb.SMEMO + fromYear.ToString());
                        string collectionName = qa.AlarmTable;
                        var collection = database.GetCollection<AlarmCollectionModel>(collectionName);
                        // Reads this variable's alarm rows in the window from the start year's
                        // collection, newest first.
                        var rows = collection.AsQueryable().Where(e => startTime <= e.t && e.t <= endTime && e.name.Equals(variable.SVARCODE)).OrderByDescending(e => e.t);
                        foreach (var row in rows)
                        {
                            results.Add(
                                new AlarmStruct
                                {
                                    Message = row.m,
                                    VariableName = row.name,
                                    Status = row.v,
                                    TriggerTime = row.t
                                });

                        }
                        results = results.OrderByDescending(row => row.TriggerTime).ToList();
                        // After sorting newest first, the last element is the oldest. If nothing
                        // sits exactly at startTime, the latest record before the window is
                        // appended so the state in effect at the window start is included.
                        if (results.Count == 0 || results.Count > 0 && !results[results.Count - 1].TriggerTime.Equals(startTime))
                        {
                            var lastRow = collection.AsQueryable().Where(e => e.t < startTime && e.name.Equals(variable.SVARCODE)).OrderByDescending(e => e.t).FirstOrDefault();
                            // A found row with an empty name is ignored.
                            if (lastRow != null && !string.IsNullOrEmpty(lastRow.name))
                            {
                                // Inserting at Count places the earlier record at the end, which
                                // keeps the list newest first.
                                results.Insert(results.Count(), new AlarmStruct
                                {
                                    Message = lastRow.m,
                                    VariableName = lastRow.name,
                                    Status = lastRow.v,
                                    TriggerTime = lastRow.t
                                });
                            }
                        }
                    }

                    //buffer Archive.AlarmCachedQueue
                    if (results.Count == 0)
                    {
                        var cached = Archive.AlarmCachedQueue
                        .AsQueryable()
                        .Where(e => e.TriggerTime < startTime && e.VariableName.Equals(variable.SVARCODE))
                        .OrderByDescending(e => e.TriggerTime).FirstOrDefault();
                        if (cached != null)
                        {
                            results.Add(new AlarmStruct
                            {
                                Message = cached.Message,
                                VariableName = cached.VariableName,
                                Status = cached.Status,
                                TriggerTime = cached.TriggerTime
                            });
                        }
                    }

                    // As a last resort a single "空数据" row is added with Status false, so callers
                    // always receive at least one row for an alarm variable unless an exception
                    // occurs.
                    if (results.Count == 0)
                    {
                        results.Add(new AlarmStruct
                        {
                            Message = "空数据",
                            VariableName = variable.SVARCODE,
                            Status = false,
                            TriggerTime = qa.StartTime
                        });
                    }
                }
                catch (Exception exc)
                {
                    // On failure the error is logged and the rows gathered so far are returned.
                    LogHelper.Error(exc, "报警数据查询错误，查询变量：" + variable.SVARCODE);
                }
            }
            return results;

        }

        /// <summary>
        /// 获取时间段报警记录
        /// </summary>
        /// <param name="variables"></param>
        /// <param name="qa"></param>
        /// <returns></returns>
        public List<ResponseArchive<AlarmStruct>> GetAlarmInTimeSlot(List<KR_VARIABLE> variables, ArchiveDataArgument qa)
        {

           // Writes the variable count to the console for tracing.
           Console.WriteLine($"使用新报警变量查询：=============》共有报警变量{variables.Count()}");
            var results = new List<AlarmStruct>();
            List<string> variableCodes = new List<string>();
            var responses = new Dictionary<string, ResponseArchive<AlarmStruct>>();
            // One response per variable, keyed by SVARCODE. Dictionary.Add throws on a duplicate
            // code, and because this loop is outside the try, that exception reaches the caller.
            foreach (var variable in variables)
            {
                variableCodes.Add(variable.SVARCODE);
                var response = new ResponseArchive<AlarmStruct>();
                response.PK = variable.PK;
                response.SVARCODE = variable.SVARCODE;
                response.Value = new List<AlarmStruct>();
                responses.Add(variable.SVARCODE, response);
            }



            try
            {
                // Shifted eight hours forward, as in GetAlarm. The year cap below changes only
                // qa.EndTime, not these bounds.
                var startTime = qa.StartTime.AddHours(8);
                var endTime = qa.EndTime.AddHours(8);
                Console.WriteLine($"查询时间：=============》开始{startTime}");
                Console.WriteLine($"查询时间：=============》结束{endTime}");
                int fromYear = qa.StartTime.Year;
                int toYear = qa.EndTime.Year;
                if (fromYear != toYear)
                {
                    if (fromYear < toYear)
                    {
                        qa.EndTime = new DateTimeOffset(fromYear, 12, 31, 23, 59, 59, TimeSpan.FromHours(8)).DateTime;
                    }
                }
               Console.WriteLine($"内存队列中：=============》共有缓存报警变量{ Archive.AlarmCachedQueue.Count}");
                // Equal bounds request the current state. Each variable's live value from
                // Server.alldata is used instead of history.
                if (startTime == endTime)
                {
                    Console.WriteLine($"取最新报警记录内容：=============》变量数：{variableCodes.Count()}");
                    foreach (var code in variableCodes)
                    {
                        // Finds the live point whose FullName equals the variable code. Variables
                        // without a live value or with a null CalcValue keep an empty list,
                        // because this branch adds no fallback or placeholder.
                        var pdata = Server.alldata.Values.ToList().Find(p => p.FullName == code);
                        responses.TryGetValue(code, out var item);
                        if (pdata != null && pdata.CalcValue != null)
                        {
                            // CalcValue as a boolean selects the alarm message when true and the
                            // relieve message when false, and also becomes Status.
                            item.Value.Add(new AlarmStruct()
                            {
                                Message = Convert.ToBoolean(pdata.CalcValue) ? pdata.AlarmMessage : pdata.RelieveMessage,
                                VariableName = pdata.FullName,
                                Status= Convert.ToBoolean(pdata.CalcValue),
                                TriggerTime= pdata.Timestamp.Value
                            });
                        }
                    }
                }
                else
                {
                    //buffer Archive.AlarmCachedQueue
                    var fromqueue = Archive.AlarmCachedQueue
                        .AsQueryable()
                        .Where(e => startTime <= e.TriggerTime && e.TriggerTime <= endTime && variableCodes.Contains(e.VariableName))
                        .OrderByDescending(e => e.TriggerTime);

                   Console.WriteLine($"内存中查询报警变量个数：=============》{fromqueue.Count()}");
                    foreach (var row in fromqueue)
                    {
                        responses.TryGetValue(row.VariableName, out var item);
                        // Adds the cached AlarmStruct object itself to the response, not a copy.
                        item.Value.Add(row);

                    }

                    if (Krdb != null)
                    {
                        database = client.GetDatabase(Krdb.SMEMO + fromYear.ToString());
                        string collectionName = "alarmTable";
                        var collection = database.GetCollection<AlarmCollectionModel>(collectionName);
                        // Reads database rows for all requested codes in one query, using the
                        // start year's database and the fixed alarmTable collection.
                        var rows = collection.AsQueryable().Where(e => startTime <= e.t && e.t <= endTime && variableCodes.Contains(e.name)).OrderByDescending(e => e.t);
                       Console.WriteLine($"IMR时序库中查询报警变量个数：=============》{rows.Count()}");
                        foreach (var row in rows)
                        {
                            responses.TryGetValue(row.name, out var item);
                            item.Value.Add(
                                new AlarmStruct
                                {
                                    Message = row.m,
                                    VariableName = row.name,
                                    Status = row.v,
                                    TriggerTime = row.t
                                });

                        }

                    }


                    foreach (var codeResponse in responses)
                    {
                        // Merged cache and database rows are re-sorted newest first for each
                        // variable.
                        codeResponse.Value.Value = codeResponse.Value.Value.OrderByDescending(r => r.TriggerTime).ToList();
                        if (codeResponse.Value.Value.Count == 0)
                        {
                            //buffer Archive.AlarmCachedQueue
                            var cached = Archive.AlarmCachedQueue
                           .AsQueryable()
                           .Where(e => e.TriggerTime < startTime && e.VariableName.Equals(codeResponse.Key))
                           .OrderByDescending(e => e.TriggerTime).FirstOrDefault();

                            if (cached != null)
                            {
                                codeResponse.Value.Value.Add(new AlarmStruct
                                {
                                    Message = cached.Message,
                                    VariableName = cached.VariableName,
                                    Status = cached.Status,
                                    TriggerTime = cached.TriggerTime
                                });
                            }
                        }

                        if (codeResponse.Value.Value.Count == 0)
                        {
                            // If a variable still has no rows, it gets a "空数据" placeholder with
                            // Status false at the unshifted qa.StartTime.
                            codeResponse.Value.Value.Add(new AlarmStruct
                            {
                                Message = "空数据",
                                VariableName = codeResponse.Key,
                                Status = false,
                                TriggerTime = qa.StartTime
                            });
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Failures are logged, and the responses keep whatever rows were added before the
                // failure.
                LogHelper.Error(exc, "报警数据查询错误");
            }

            // Returns one response per requested variable.
            return responses.Values.ToList();

        }
    }
}
