/*
 * Reads archived history and alarm records for one variable from a MySQL store, and defines the
 * document shapes used for MongoDB archives and alarms. OperationArchiveData hands out one
 * IOperationArchive per variable key: it finds the variable's database record, picks a MySQL or
 * MongoDB implementation, and caches the result in a shared dictionary under a lock. For archive
 * queries, MySqlOperationArchive.GetArchive finds the per-day tables that exist, reads all their
 * rows into memory and groups them into time intervals. For alarm queries, it reads one alarm
 * table filtered by variable code. Each query opens its own connection from the stored connection
 * string.
 */
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Ixvino.IMR.Model;
using Ixvino.IMR.Model.Message;
using Ixvino.IMR.Helper;

namespace Ixvino.IMR.Core
{
    public class MySqlOperationArchive : IOperationArchive
    {
        /// <summary>
        /// Stays empty until the constructor copies SCONNSTR; GetArchive treats an empty value as
        /// having no store.
        /// </summary>
        private string connstr = "";    
        public MySqlOperationArchive(KR_DB krdb)
        {
            this.connstr = krdb.SCONNSTR;
        }

        /// <summary>
        /// Returns an empty list when no connection string is set or the method is neither Archive
        /// nor Alarm; otherwise it returns the matching reader's list cast to List&lt;T&gt;.
        /// </summary>
        public List<T> GetArchive<T>(KR_VARIABLE variable, ArchiveDataArgument query)
        {
            List<T> list = new List<T>();
            if (String.IsNullOrEmpty(connstr)) return list;
            if (query.Method == ArchiveMethod.Archive)
            {
               list=GetArchiveToArchiveStruct(variable, query) as List<T>;
               
            }
            else if (query.Method == ArchiveMethod.Alarm)
            {
                // Overwrites AlarmTable on the caller's query object, so any table name the caller
                // set is replaced before GetAlarm runs.
                query.AlarmTable = "alarmTable";
               list =  GetAlarm(variable,query) as List<T>;
                  
            }
            return  list;
        }
        /// <summary>
        /// Builds one AlarmStruct per alarm row for this variable, ordered by VTS, within the
        /// inclusive StartTime to EndTime range.
        /// </summary>
        private List<AlarmStruct> GetAlarm(
             KR_VARIABLE variable,
             ArchiveDataArgument qa)
        {
            var alarms = new List<AlarmStruct>();
            // Variables of any other category get an empty list without touching the database.
            if (variable.SVARCATEGORY == KR_VARIABLE_SVARCATEGORY.报警)
            {
                try
                {
                    StringBuilder sb = new StringBuilder();
                    // The table name goes into the SQL text inside backticks, while the time range
                    // and variable code are bound as parameters.
                    sb.AppendFormat("select VTS, VNAME, VVAL, VMSG from `{0}` ", qa.AlarmTable);
                    sb.Append(" where VTS BETWEEN @StartTime AND @EndTime and VNAME=@VarName ");
                    sb.Append(" order by VTS ");
                    using (MySql.Data.MySqlClient.MySqlConnection conn = new MySql.Data.MySqlClient.MySqlConnection(connstr))
                    {
                        conn.Open();
                        using (MySql.Data.MySqlClient.MySqlCommand cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = sb.ToString();
                            cmd.CommandType = CommandType.Text;
                            cmd.Parameters.AddWithValue("@StartTime", qa.StartTime);
                            cmd.Parameters.AddWithValue("@EndTime", qa.EndTime);
                            cmd.Parameters.AddWithValue("@VarName", variable.SVARCODE);
                            IDataReader reader = cmd.ExecuteReader();

                            while (reader.Read())
                            {
                                // VMSG is read by column index 3 for the null check and falls back
                                // to an empty string; VVAL is converted to a bool status.
                                AlarmStruct row = new AlarmStruct()
                                {
                                    Message = (reader.IsDBNull(3) ? "" : reader["VMSG"].ToString()),
                                    VariableName = reader["VNAME"].ToString(),
                                    Status = Convert.ToBoolean(reader["VVAL"]),
                                    TriggerTime = Convert.ToDateTime(reader["VTS"])
                                };
                                alarms.Add(row);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure is logged with the variable code rather than thrown, and the rows
                    // read before the failure are still returned.
                    LogHelper.Error(ex, "报警数据查询错误，查询变量：" + variable.SVARCODE);
                }
            }
            return alarms;
        }
        /// <summary>
        /// Reads every row in the query range from each day table, then produces one ArchiveStruct
        /// per interval. Numeric types get min, max, sum and average; other types keep the first
        /// value. Database errors here are not caught and reach the caller.
        /// </summary>
        private List<ArchiveStruct> GetArchiveToArchiveStruct(
            KR_VARIABLE variable,
            ArchiveDataArgument query)
        {
            List<ArchiveStruct> archives = new List<ArchiveStruct>();
            var rows = new List<ArchiveModel>();
            bool isComputable = IsComputable(variable.SVARTYPE);
            // A missing IntervalValue defaults to 1. A fractional value is rounded by
            // Convert.ToInt32, so 2.5 becomes 2 and 3.5 becomes 4.
            QueryArgument intervalQuery = new QueryArgument(query.Type, query.IntervalValue.HasValue ? Convert.ToInt32(query.IntervalValue.Value) : 1, query.StartTime,query.EndTime);
            // Only day tables that already exist are queried, so missing days just contribute no
            // rows.
            List<string> tablenames = GetTableNames(intervalQuery, variable.SVARCODE,variable.PK);
            foreach (var table in tablenames)
            {   
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("select VVALC,VTS from `{0}` ", table);
                sb.Append(" where VTS BETWEEN @StartTime AND @EndTime ");
                sb.Append(" order by VTS ");
                using (MySql.Data.MySqlClient.MySqlConnection conn = new MySql.Data.MySqlClient.MySqlConnection(connstr))
                {
                    conn.Open();
                    using (MySql.Data.MySqlClient.MySqlCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = sb.ToString();
                        cmd.CommandType = CommandType.Text;
                        cmd.Parameters.AddWithValue("@StartTime", query.StartTime);
                        cmd.Parameters.AddWithValue("@EndTime", query.EndTime);
                        IDataReader reader = cmd.ExecuteReader();

                        while (reader.Read())
                        { 
                            // Rows are appended in day-table order and VTS order within each
                            // table; a NULL VVALC is kept as a null value.
                            rows.Add(new ArchiveModel() { v = reader.IsDBNull(0) ? null : reader[0], ts = reader.GetDateTime(1) });
                        }
                    }
                }
            }

            // With no rows at all, no intervals are produced and the result is empty.
            if(rows.Count>0)
            {
                var intervals = DateTimeHelper.TakeTimeInterval(intervalQuery);
                foreach(var interval in intervals)
                {
                    // Both bounds are inclusive, so a row whose timestamp equals one interval's
                    // end and the next one's start is counted in both.
                    var inInterval = rows.Where(v => v.ts >= interval.StartTime && v.ts <= interval.EndTime)?.ToList();
                    if(inInterval != null)
                    {
                        var archive = new ArchiveStruct();
                        // An interval with no rows is still added, carrying only its start and end
                        // times.
                        if (inInterval.Count > 0)
                        {
                            if (isComputable)
                            {
                                archive.MinValue = inInterval.Min(v => Convert.ToDouble(v.v));
                                archive.MaxValue = inInterval.Max(v => Convert.ToDouble(v.v));
                                archive.SumValue = inInterval.Sum(v => (double)Convert.ToDouble(v.v));
                                archive.AverageValue = inInterval.Average(v => (double)Convert.ToDouble(v.v));
                            }
                            else
                            {
                                // For non-numeric types the first row in the interval is taken,
                                // which is the earliest when the rows come from one table.
                                archive.Value= inInterval.First().v;

                            }
                        }
                        archive.StartTime = interval.StartTime;
                        archive.EndTime = interval.EndTime;
                        archives.Add(archive);

                    }
                }
            }

            return archives;
        }

        /// <summary>
        /// Returns the names fullName_yyyy_MM_dd_pk for each calendar day from the start date to
        /// the end date that exist in the connection's schema. For example, 23:00 one day to 01:00
        /// the next differs by one day, so two names are checked.
        /// </summary>
        private List<string> GetTableNames(QueryArgument query,string fullName,Guid pk)
        {
            List<string> tableNames = new List<string>();
            var dateSubValue = (query.EndTime.Date).Subtract(query.StartTime.Date);
            for (int dayIndex = 0; dayIndex < dateSubValue.Days + 1; dayIndex++)
            {
                var day = query.StartTime.AddDays(dayIndex).ToString("yyyy_MM_dd");
                string tableName = string.Format("{0}_{1}_{2}", fullName, day,pk);
                using (MySql.Data.MySqlClient.MySqlConnection conn = new MySql.Data.MySqlClient.MySqlConnection(connstr))
                {
                    string checkExistSql = "select count(1) from INFORMATION_SCHEMA.TABLES where TABLE_SCHEMA=@Schema and table_name=@TableName;";
                    // The schema name is read from the connection string before Open, so it is the
                    // database named there.
                    string schema = conn.Database;
                    conn.Open();
                    using (conn)
                    {
                        MySql.Data.MySqlClient.MySqlCommand cmd = conn.CreateCommand();
                        cmd.CommandText = checkExistSql;
                        cmd.CommandType = CommandType.Text;
                        cmd.Parameters.AddWithValue("@Schema", schema);
                        cmd.Parameters.AddWithValue("@TableName", tableName);
                        int count = Convert.ToInt32(cmd.ExecuteScalar());
                        if (count > 0)
                        {
                            tableNames.Add(tableName);
                        }
                    }
                }
            }
            return tableNames;
        }

        /// <summary>
        /// Only byte变量, 整数, 四字节实数 and 时间 count as numeric; bool变量, String, 错误性质 and any unlisted
        /// type return false.
        /// </summary>
        private bool IsComputable(KR_VARIABLE_SVARTYPE type)
        {
            bool isComputable = false;
            switch (type)
            {
                case KR_VARIABLE_SVARTYPE.bool变量:
                    {
                        break;
                    }
                case KR_VARIABLE_SVARTYPE.String:
                    {
                        break;
                    }
                case KR_VARIABLE_SVARTYPE.byte变量:
                case KR_VARIABLE_SVARTYPE.整数:
                case KR_VARIABLE_SVARTYPE.四字节实数:
                case KR_VARIABLE_SVARTYPE.时间:
                    {
                        isComputable = true;
                        break;
                    }
                case KR_VARIABLE_SVARTYPE.错误性质:
                    {
                        break;
                    }
            }

            return isComputable;

        }
    }

    /// <summary>
    /// Keeps a process-wide cache of archive readers keyed by variable PK, so each variable keeps
    /// the reader built on its first request.
    /// </summary>
    public class OperationArchiveData
    {
        static object diclock = new object();
        public static Dictionary<Guid, IOperationArchive> dic;
        public static IOperationArchive GetOperationArchive(KR_VARIABLE variable, string dbFilePath)
        {
            lock (diclock)
            {
                // The dictionary is created lazily inside the lock, so concurrent first calls do
                // not race on it.
                if (dic == null) dic = new Dictionary<Guid, IOperationArchive>();
                if (dic.ContainsKey(variable.PK))
                {
                    return dic[variable.PK];
                }
                // The database file is opened only on a cache miss; later calls for the same PK
                // ignore dbFilePath.
                UpperDbContext db = new UpperDbContext(dbFilePath);
                var krdb = db.KR_DB.FirstOrDefault(row => row.PK == variable.PK_DB);
                IOperationArchive archive = null;
                if (krdb != null)
                {
                    switch (krdb.STYPE)
                    {
                        case KR_DB_STYPE.MySql:
                            {
                                archive = new MySqlOperationArchive(krdb);
                                break;
                            }
                        // Oracle and SqlServer leave archive null, so null is returned and nothing
                        // is cached, and the next call for that variable reads the database again.
                        case KR_DB_STYPE.Oracle:
                            {
                                break;
                            }
                        case KR_DB_STYPE.SqlServer:
                            {
                                break;
                            }
                        case KR_DB_STYPE.MongoDB:
                            {
                                archive = new MongoDBOperationArchive(krdb);
                                break;
                            }
                    }
                }
                else
                {
                    // A variable with no matching database record still gets a MongoDB reader,
                    // built with a null record.
                    archive = new MongoDBOperationArchive(null);
                }

                if (archive != null)
                {                  
                    dic.Add(variable.PK, archive);
                    return archive;
                }
                return null;
            }
           

        }
    }

    /// <summary>
    /// Fields stored in a document but not declared here are skipped during deserialization instead
    /// of causing an error.
    /// </summary>
    [BsonIgnoreExtraElementsAttribute]
    public class ArchiveCollectionModel
    {
        public MongoDB.Bson.ObjectId _id { get; set; }
        public int Count { get; set; }
        public Nullable<double> Total_Value { get; set; }
        public Nullable<double> Pre_Value { get; set; }
        public long Max_TimeStamp { get; set; }
        public long Min_TimeStamp { get; set; }
        public List<ArchiveModel> Value { get; set; }
    }


    [BsonIgnoreExtraElementsAttribute]
    public class ArchiveModel
    {
        public DateTime ts { get; set; }

        /// <summary>
        /// The property s is mapped to the BSON element named d.
        /// </summary>
        [BsonElement("d")]
        public Int64 s { get; set; }

        /// <summary>
        /// Declared as dynamic because stored values can be numbers, text or null; the MySQL reader
        /// fills it straight from the data reader.
        /// </summary>
        public dynamic v { get; set; }
    }


    public class AlarmCollectionModel
    {
        public MongoDB.Bson.ObjectId _id { get; set; }
        /// <summary>
        /// 变量名称
        /// </summary>
        public string name { get; set; }
        /// <summary>
        /// 时间戳
        /// </summary>
        public DateTime t { get; set; }
        /// <summary>
        /// 变量值
        /// </summary>
        public bool v { get; set; }
        /// <summary>
        /// 变量报警消息
        /// </summary>
        public string m { get; set; }
    }
}
