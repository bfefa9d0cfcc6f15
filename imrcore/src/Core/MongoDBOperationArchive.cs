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
    public class MongoDBOperationArchive : IOperationArchive
    {
        private MongoClient client;
        private IMongoDatabase database;

        private KR_DB Krdb;//归档数据库信息

        public MongoDBOperationArchive(KR_DB krdb = null)
        {
            if (krdb != null)
            {
                var connnectionString = krdb.SCONNSTR;
                var url = new MongoUrl(connnectionString);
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
            var result_list = new List<ArchiveStruct>();
            try
            {
                string collectionName = $"{variable.SVARCODE}_{variable.PK}";
                database = client.GetDatabase(Krdb.SMEMO + qa.StartTime.Year.ToString());
                var collection = database.GetCollection<ArchiveCollectionModel>(collectionName);
                long starttimeStamp = DateTimeHelper.ConvertTimeStamp(qa.StartTime); //开始时间时间戳
                long endtimeStamp = DateTimeHelper.ConvertTimeStamp(qa.EndTime);//结束时间戳
                bool IsComputed = IsComputable(variable.SVARTYPE);
                var rows = collection.AsQueryable().Where(e => starttimeStamp <= e.Min_TimeStamp && e.Min_TimeStamp <= endtimeStamp || starttimeStamp >= e.Min_TimeStamp && e.Max_TimeStamp >= endtimeStamp || e.Max_TimeStamp >= starttimeStamp && e.Max_TimeStamp <= endtimeStamp).OrderByDescending(e => e.Min_TimeStamp);
                int ReceivedSize = rows.Count();
                int row_num = 0;
                foreach (var row in rows)
                {
                    if (row_num == 0 || row_num == ReceivedSize - 1)
                    {
                        long startdiff = starttimeStamp - row.Min_TimeStamp;
                        long enddiff = endtimeStamp - row.Min_TimeStamp;
                        archive.AddRange(row.Value.Where(v => v.s >= startdiff && v.s <= enddiff).Select(v => { v.s += row.Min_TimeStamp; return v; }));
                    }
                    else
                    {
                        archive.AddRange(row.Value.Select(v => { v.s += row.Min_TimeStamp; return v; }));
                    }
                }
                if (qa.Type == TimeType.NONE)
                {
                    foreach (var row in archive)
                    {
                        var item = new ArchiveStruct();
                        item.Value = row.v;
                        row.ts= DateTimeHelper.ConvertDateTime(row.s);
                        item.StartTime = row.ts;
                        item.EndTime = row.ts;
                        result_list.Add(item);
                    }
                    return result_list;
                }
                if (archive.Count>0)
                {
                    QueryArgument args= new QueryArgument(qa.Type, qa.IntervalValue,qa.StartTime,qa.EndTime);
                    if (args.IntervalValue == 0)
                    {
                        foreach (var row in archive)
                        {
                            var item = new ArchiveStruct();
                            if (IsComputed)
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
                            result_list.Add(item);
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
                                    if (IsComputed)
                                    {
                                        item.MinValue = intervalList.Min(v => Convert.ToDouble(v.v));
                                        item.MaxValue = intervalList.Max(v => Convert.ToDouble(v.v));
                                        item.SumValue = intervalList.Sum(v => (double)Convert.ToDouble(v.v));
                                        item.AverageValue = intervalList.Average(v => (double)Convert.ToDouble(v.v));
                                    }
                                    else
                                    {
                                        item.Value = intervalList.First().v;
                                    }
                                }
                                item.StartTime = interval.StartTime;
                                item.EndTime = interval.EndTime;
                                result_list.Add(item);
                            }
                        }
                    }
                }

            }
            catch (System.Exception exc)
            {
                LogHelper.Error(exc, "归档数据查询错误，查询变量：" + variable.SVARCODE);
            }
            return result_list;
            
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
            var result_list = new List<ArchiveStruct>();
            var filelist = new List<QueueDataObject>();
            long startTimeStamp = new DateTimeOffset(qa.StartTime).ToUnixTimeMilliseconds(); //开始时间时间戳
            long endTimeStamp = new DateTimeOffset(qa.EndTime).ToUnixTimeMilliseconds();//结束时间戳
            int FromYear=qa.StartTime.Year;
            int ToYear=qa.EndTime.Year;
            if (FromYear!=ToYear)
            {
                if (FromYear<ToYear)
                {
                    qa.EndTime =new DateTimeOffset(FromYear,12,31,23,59,59,TimeSpan.FromHours(8)).DateTime;
                }
            }

            try
            {
                string collectionName = $"{variable.PK}";
                bool IsComputed = IsComputable(variable.SVARTYPE);
                int i = 0;
                while (true)
                {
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
                    var project_1= new BsonDocument{

                            {"$project",new BsonDocument{
                                {"data","$Data"},
                                {"minT","$StartTimeStamp"}
                            }}

                    };
                    var unwind=new BsonDocument{
                        {"$unwind","$data"}
                    };
                    var project_2=new BsonDocument{
                            {"$project",new BsonDocument{
                                {"v","$data.v"},
                                {"s",new BsonDocument{
                                    {"$add",new BsonArray{"$data.s","$minT" }}
                                }}
                            }}

                    };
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
                    var sort= new BsonDocument{
                        {"$sort",new BsonDocument{
                             {"s",1}
                        }}
                    };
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
                    stages.Add(new BsonDocumentPipelineStageDefinition<BsonDocument, ArchiveModel>(limit));
                    var pipelines = new PipelineStagePipelineDefinition<BsonDocument, ArchiveModel>(stages);

                    if (Krdb != null)
                    {
                        database = client.GetDatabase(Krdb.SMEMO+FromYear.ToString());
                        var collection = database.GetCollection<BsonDocument>(collectionName);
                        var list = collection.Aggregate(pipelines).ToList();

                        if (list.Count > 0)
                        {
                            archive.AddRange(list);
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
                        break;
                    }
                }

                if (qa.Type == TimeType.NONE)
                {
                    //实时库模块
                    string ModelName = null;
                    int count = 0;
                    foreach (KeyValuePair<string, ConcurrentBag<KR_VARIABLE>> model in Archive.dicVariableGroup)
                    {
                        foreach (KR_VARIABLE modelVariable in model.Value)
                        {
                            if (modelVariable.PK == variable.PK)
                            {
                                ModelName = model.Key;
                                count = model.Value.Count();
                                break;
                            }
                        }
                    }
                    if (ModelName != null)
                    {
                        Archive.dicMemoryMappedFile.TryGetValue(ModelName, out MemoryMappedFileQueues memoryMappedFileQueues);
                        filelist = memoryMappedFileQueues.BatchPeek(variable.PK);
                    }
                    LogHelper.Info(filelist.Count().ToString());
                    if (filelist.Count > 0)
                    {
                        foreach (QueueDataObject OneFile in filelist)
                        {
                            if (startTimeStamp <= OneFile.TimeStamp && OneFile.TimeStamp <= endTimeStamp)
                            {
                                ArchiveModel model = new ArchiveModel();
                                model.s = OneFile.TimeStamp;
                                model.v = OneFile.Value;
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
                        result_list.Add(item);
                    }
                    return result_list;
                }

               if (archive.Count>0)
                {
                    QueryArgument args = new QueryArgument(qa.Type, qa.IntervalValue, qa.StartTime, qa.EndTime);
                    if (args.IntervalValue == 0)
                    {
                        foreach (var row in archive)
                        {
                            var item = new ArchiveStruct();
                            if (IsComputed)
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
                            result_list.Add(item);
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
                                    if (IsComputed)
                                    {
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
                                result_list.Add(item);
                            }
                        }
                    }
                }

            }
            catch (System.Exception exc)
            {
                LogHelper.Error(exc, "归档数据查询错误，查询变量：" + variable.SVARCODE);
            }
            return result_list;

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
            List<T> arch_struct_list = new List<T>();
            switch (qa.Method)
            {
                case ArchiveMethod.MONGO:
                    TimeSpan ts = qa.EndTime.Subtract(qa.StartTime);
                    arch_struct_list = GetSmallArchive(variable, qa) as List<T>;
                    break;
                case ArchiveMethod.ALARM:
                    qa.AlarmTable = "alarmTable";
                    arch_struct_list = GetAlarm(variable, qa) as List<T>;
                    break;
            }
            return arch_struct_list;
        }

        /// <summary>
        /// 判断变量数据类型是否为数值类型
        /// </summary>
        /// <param name="Type"></param>
        /// <returns></returns>
        private bool IsComputable(KR_VARIABLE_SVARTYPE Type)
        {
            bool ret = false;
            switch (Type)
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


            var result_list = new List<AlarmStruct>();
            if (variable.SVARCATEGORY == KR_VARIABLE_SVARCATEGORY.ALARM)
            {
                var startTime = qa.StartTime.AddHours(8);
                var endTime = qa.EndTime.AddHours(8);
                try
                {
                    int FromYear = qa.StartTime.Year;
                    int ToYear = qa.EndTime.Year;
                    if (FromYear != ToYear)
                    {
                        if (FromYear < ToYear)
                        {
                            qa.EndTime = new DateTimeOffset(FromYear, 12, 31, 23, 59, 59, TimeSpan.FromHours(8)).DateTime;
                        }
                    }
                    var fromQueue = Archive.AlarmCachedQueue
                        .AsQueryable()
                        .Where(e => startTime <= e.TriggerTime && e.TriggerTime <= endTime && e.VariableName.Equals(variable.SVARCODE))
                        .OrderByDescending(e => e.TriggerTime);
                    if (Krdb == null)
                        result_list.AddRange(fromQueue.ToList());

                    if (Krdb != null)
                    {
                        database = client.GetDatabase(Krdb.SMEMO + FromYear.ToString());
                        string collectionName = qa.AlarmTable;
                        var collection = database.GetCollection<AlarmCollectionModel>(collectionName);
                        var rows = collection.AsQueryable().Where(e => startTime <= e.t && e.t <= endTime && e.name.Equals(variable.SVARCODE)).OrderByDescending(e => e.t);
                        foreach (var row in rows)
                        {
                            result_list.Add(
                                new AlarmStruct
                                {
                                    Message = row.m,
                                    VariableName = row.name,
                                    Status = row.v,
                                    TriggerTime = row.t
                                });

                        }
                        result_list = result_list.OrderByDescending(row => row.TriggerTime).ToList();
                        if (result_list.Count == 0 || result_list.Count > 0 && !result_list[result_list.Count - 1].TriggerTime.Equals(startTime))
                        {
                            var lastRow = collection.AsQueryable().Where(e => e.t < startTime && e.name.Equals(variable.SVARCODE)).OrderByDescending(e => e.t).FirstOrDefault();
                            if (lastRow != null && !string.IsNullOrEmpty(lastRow.name))
                            {
                                result_list.Insert(result_list.Count(), new AlarmStruct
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
                    if (result_list.Count == 0)
                    {
                        var fromqueue = Archive.AlarmCachedQueue
                        .AsQueryable()
                        .Where(e => e.TriggerTime < startTime && e.VariableName.Equals(variable.SVARCODE))
                        .OrderByDescending(e => e.TriggerTime).FirstOrDefault();
                        if (fromqueue != null)
                        {
                            result_list.Add(new AlarmStruct
                            {
                                Message = fromqueue.Message,
                                VariableName = fromqueue.VariableName,
                                Status = fromqueue.Status,
                                TriggerTime = fromqueue.TriggerTime
                            });
                        }
                    }

                    if (result_list.Count == 0)
                    {
                        result_list.Add(new AlarmStruct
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
                    LogHelper.Error(exc, "报警数据查询错误，查询变量：" + variable.SVARCODE);
                }
            }
            return result_list;

        }

        /// <summary>
        /// 获取时间段报警记录
        /// </summary>
        /// <param name="variables"></param>
        /// <param name="qa"></param>
        /// <returns></returns>
        public List<ResponseArchive<AlarmStruct>> GetAlarmInTimeSlot(List<KR_VARIABLE> variables, ArchiveDataArgument qa)
        {

           Console.WriteLine($"使用新报警变量查询：=============》共有报警变量{variables.Count()}");
            var result_list = new List<AlarmStruct>();
            List<string> variableCodes = new List<string>();
            var result_ = new Dictionary<string, ResponseArchive<AlarmStruct>>();
            foreach (var variable in variables)
            {
                variableCodes.Add(variable.SVARCODE);
                var Adata = new ResponseArchive<AlarmStruct>();
                Adata.PK = variable.PK;
                Adata.SVARCODE = variable.SVARCODE;
                Adata.Value = new List<AlarmStruct>();
                result_.Add(variable.SVARCODE, Adata);
            }



            try
            {
                var startTime = qa.StartTime.AddHours(8);
                var endTime = qa.EndTime.AddHours(8);
                Console.WriteLine($"查询时间：=============》开始{startTime}");
                Console.WriteLine($"查询时间：=============》结束{endTime}");
                int FromYear = qa.StartTime.Year;
                int ToYear = qa.EndTime.Year;
                if (FromYear != ToYear)
                {
                    if (FromYear < ToYear)
                    {
                        qa.EndTime = new DateTimeOffset(FromYear, 12, 31, 23, 59, 59, TimeSpan.FromHours(8)).DateTime;
                    }
                }
               Console.WriteLine($"内存队列中：=============》共有缓存报警变量{ Archive.AlarmCachedQueue.Count}");
                if (startTime == endTime)
                {
                    Console.WriteLine($"取最新报警记录内容：=============》变量数：{variableCodes.Count()}");
                    var service = new Server();
                    foreach (var code in variableCodes)
                    {
                        var result = Server.alldata.Values.ToList().Find(p => p.FullName == code);
                        result_.TryGetValue(code, out var item);
                        if (result != null && result.CalcValue != null)
                        {
                            item.Value.Add(new AlarmStruct()
                            {
                                Message = Convert.ToBoolean(result.CalcValue) ? result.AlarmMessage : result.RelieveMessage,
                                VariableName = result.FullName,
                                Status= Convert.ToBoolean(result.CalcValue),
                                TriggerTime= result.Timestamp.Value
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
                        result_.TryGetValue(row.VariableName, out var item);
                        item.Value.Add(row);

                    }

                    if (Krdb != null)
                    {
                        database = client.GetDatabase(Krdb.SMEMO + FromYear.ToString());
                        string collectionName = "alarmTable";
                        var collection = database.GetCollection<AlarmCollectionModel>(collectionName);
                        var rows = collection.AsQueryable().Where(e => startTime <= e.t && e.t <= endTime && variableCodes.Contains(e.name)).OrderByDescending(e => e.t);
                       Console.WriteLine($"IMR时序库中查询报警变量个数：=============》{rows.Count()}");
                        foreach (var row in rows)
                        {
                            result_.TryGetValue(row.name, out var item);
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


                    foreach (var code_ReturnValue in result_)
                    {
                        code_ReturnValue.Value.Value = code_ReturnValue.Value.Value.OrderByDescending(r => r.TriggerTime).ToList();
                        if (code_ReturnValue.Value.Value.Count == 0)
                        {
                            //buffer Archive.AlarmCachedQueue
                            var fromqeueu = Archive.AlarmCachedQueue
                           .AsQueryable()
                           .Where(e => e.TriggerTime < startTime && e.VariableName.Equals(code_ReturnValue.Key))
                           .OrderByDescending(e => e.TriggerTime).FirstOrDefault();

                            if (fromqeueu != null)
                            {
                                code_ReturnValue.Value.Value.Add(new AlarmStruct
                                {
                                    Message = fromqeueu.Message,
                                    VariableName = fromqeueu.VariableName,
                                    Status = fromqeueu.Status,
                                    TriggerTime = fromqeueu.TriggerTime
                                });
                            }
                        }

                        if (code_ReturnValue.Value.Value.Count == 0)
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
            catch (Exception exc)
            {
                LogHelper.Error(exc, "报警数据查询错误");
            }

            var _result = result_.Values.ToList();
            return _result;

        }
    }
}
