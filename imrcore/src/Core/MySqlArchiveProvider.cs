/*
 * Archives batches of point values into MySQL, one table per point per day, and writes alarm
 * records for switch-type points into a named alarm table. The constructor opens the connection
 * once as a probe, and a failure there sets a flag that makes every later public call do nothing.
 * Each public call opens the shared connection, makes sure its target table exists through an
 * INFORMATION_SCHEMA count, writes rows, and closes the connection in a finally block. In
 * BatchArchive the day suffix must be set first, because CreateTable, FirstLoad and
 * BatchArchiveData all build the table name from it. On a point's first batch FirstLoad reads a
 * value back from today's table before the inserts run.
 */
using Ixvino.IMR.Helper;
using Ixvino.IMR.Model;
using MongoDB.Bson;
using MongoDB.Driver;
using MySql.Data.MySqlClient;
using Ixvino.IMR.Protocol;
using System;
using System.Data;
using System.Linq;

namespace Ixvino.IMR.Core
{
    public class MySqlArchiveProvider : IArchiveProvider
    {
        /// <summary>
        /// Supplies the connection string SCONNSTR, and SDBNAME and STYPE for the open-failure log
        /// message.
        /// </summary>
        private KR_DB krdb;
        /// <summary>
        /// One connection shared by every method; it is opened on demand and closed again at the
        /// end of each public call.
        /// </summary>
        private MySqlConnection conn = null;
        /// <summary>
        /// Day suffix in the form yyyy_MM_dd; with PFullName "Line1" and PDataPK 7 the table is
        /// `Line1_&lt;suffix&gt;_7`.
        /// </summary>
        private string sdate;
        private DateTime archivetime;
        /// <summary>
        /// 上次归档的最后一个值
        /// </summary>
        private double preValue = 0d;
        /// <summary>
        /// Set only by the constructor when the probe open fails; it is never reset, so this
        /// instance then skips all archiving and alarm writes.
        /// </summary>
        private bool haserror;

        /// <summary>
        /// Opens and immediately closes the connection only to test it; any exception is logged and
        /// sets haserror instead of propagating.
        /// </summary>
        public MySqlArchiveProvider(KR_DB krdb)
        {
            this.krdb = krdb;
            conn = new MySqlConnection(this.krdb.SCONNSTR);
            try
            {
                conn.Open();

            }
            catch (Exception e)
            {
                LogHelper.Error(e, "数据库 {0} 打开错误，数据库类型为 {1}", krdb.SDBNAME, krdb.STYPE);
                haserror = true;
            }
            finally
            {
                if (conn.State == ConnectionState.Open)
                    conn.Close();
            }
        }

        /// <summary>
        /// Every exception is logged and swallowed, so callers get no failure signal except through
        /// baModel.
        /// </summary>
        public void BatchArchive(BatchArchiveModel baModel)
        {
            if (!haserror)
            {
                try
                {
                    if (conn.State == ConnectionState.Closed)
                        conn.Open();
                    // Taken from the local clock at call time, not from the data timestamps, so a
                    // batch written just after midnight goes into the new day's table.
                    sdate = DateTime.Now.ToString("yyyy_MM_dd");
                    // Must run before FirstLoad, so that the table FirstLoad queries exists even
                    // on the first call of a day.
                    CreateTable(baModel);
                    if (baModel.IsFirst)
                    {
                        //第一次归档，取上次归档最后一个结果
                        FirstLoad(baModel);
                    }
                    BatchArchiveData(baModel);
                    // Reached even when the inserts rolled back, since BatchArchiveData catches
                    // its own errors; an exception from CreateTable skips it.
                    baModel.IsFirst = false;
                }
                catch (Exception e)
                {
                    LogHelper.Error(e);
                }
                finally
                {
                    if (conn.State == ConnectionState.Open)
                        conn.Close();
                }
            }
        }

        /// <summary>
        /// Inserts every waiting row inside one transaction, so a batch is either stored in full or
        /// not at all.
        /// </summary>
        private void BatchArchiveData(BatchArchiveModel baModel)
        {
            // Needed because FirstLoad closes the connection in its finally block.
            if (conn.State == ConnectionState.Closed)
                conn.Open();
            IDbCommand cmd = conn.CreateCommand();
            IDbTransaction trans = conn.BeginTransaction();
            cmd.Transaction = trans;
            try
            {
                for (int j = 0; j < baModel.WaitBatchDatas.Count; j++)
                {
                    // Only the two values are bound as parameters; the table name is built by
                    // string formatting.
                    cmd.CommandText = string.Format("insert into `{0}_{1}_{2}` (VTS,  VVALC) values (@VTS, @VVALC)", baModel.PFullName, sdate, baModel.PDataPK);
                    cmd.Parameters.Clear();
                    // Timestamp is the batch base plus each row's offset "d": base 1000 and d 250
                    // give 1250, which DateTimeHelper.ConvertDateTime turns into the stored
                    // datetime.
                    cmd.Parameters.Add(new MySqlParameter("VTS", DateTimeHelper.ConvertDateTime(baModel.MinTimeStamp + (long)baModel.WaitBatchDatas[j]["d"])));
                    // Values that don't parse for the point's type are stored as NULL, or as false
                    // for Bit.
                    cmd.Parameters.Add(new MySqlParameter("VVALC", ConvertValue(baModel.PType, baModel.WaitBatchDatas[j]["v"])));
                    // VTS is the primary key, so a repeated timestamp throws here and the whole
                    // batch rolls back.
                    cmd.ExecuteNonQuery();
                }
                trans.Commit();
                // Waiting data is cleared only after a successful commit.
                baModel.ClearWaitDatas();
            }
            catch (Exception e)
            {
                // The rows are not cleared on failure; baModel.Fail is called instead.
                baModel.Fail();
                trans.Rollback();
                LogHelper.Error(e);
            }
        }
   
        /// <summary>
        /// Reads one aggregate of VVALC from today's table into preValue and closes the connection
        /// afterwards.
        /// </summary>
        private void FirstLoad(BatchArchiveModel baModel)
        {
            try
            {
                string tableName = string.Format("{0}_{1}_{2}", baModel.PFullName, sdate, baModel.PDataPK);
                // sum() with no GROUP BY returns a single row, so ORDER BY and LIMIT don't change
                // the result.
                string commandText = string.Format("select sum(VVALC) from `{0}` where VVALC is not null order by  VTS desc LIMIT 1", tableName);
                if (conn.State == ConnectionState.Closed)
                    conn.Open();
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = commandText;
                    cmd.CommandType = CommandType.Text;
                    IDataReader dataReader = cmd.ExecuteReader();
                    object ret = null;
                    // Keeps the last row read; ret stays null if no row comes back.
                    while (dataReader.Read())
                    {
                        ret = dataReader[0];
                    }
                    dataReader.Dispose();
                    // On an empty table sum() yields NULL, whose text is empty, so TryParse fails
                    // and sets preValue to 0.
                    double.TryParse(ret?.ToString(), out this.preValue);
                }
            }
            catch (Exception e)
            {
                LogHelper.Error(e);
            }
            finally
            {
                if (conn.State == ConnectionState.Open)
                    conn.Close();
            }
        }

        /// <summary>
        /// Turns a raw value into the CLR type that matches the column CreateTable makes for the
        /// same point type; unmatched types give DBNull.
        /// </summary>
        private object ConvertValue(ValueTypeEnum type, object val)
        {
            // 1:int, 2:real, 3:float, 4:date, 5:char , 6:bit, 0:smallint            
            object result = DBNull.Value;
            // "12.5" fails int.TryParse and "40000" overflows short, so for Int and SmallInt both
            // become NULL.
            switch (type)
            {
                case ValueTypeEnum.Bit:
                    bool boolValue = false;
                    // Only text such as "True" or "false" parses; anything else, including "1",
                    // becomes false.
                    if (bool.TryParse(val.ToString(), out boolValue))
                    {
                        result = boolValue;
                    }
                    else
                        result = false;
                    break;
                case ValueTypeEnum.Date:
                    DateTime dateValue;
                    if (DateTime.TryParse(val.ToString(), out dateValue))
                    {
                        result = dateValue;
                    }

                    break;
                case ValueTypeEnum.Int:
                    int intValue;
                    if (int.TryParse(val.ToString(), out intValue))
                    {
                        result = intValue;
                    }
                    break;
                case ValueTypeEnum.SmallInt:
                    short shortValue;
                    if (short.TryParse(val.ToString(), out shortValue))
                    {
                        result = shortValue;
                    }
                    break;
                case ValueTypeEnum.Real:
                    float floatValue;
                    if (float.TryParse(val.ToString(), out floatValue))
                    {
                        result = floatValue;
                    }

                    break;
                case ValueTypeEnum.DOUBLE:
                    double doubleValue;
                    if (double.TryParse(val.ToString(), out doubleValue))
                    {
                        result = doubleValue;
                    }

                    break;
                case ValueTypeEnum.Char:
                    result = val.ToString();
                    break;
                default:
                    break;
            }
            return result;
        }

        /// <summary>
        /// Picks the value column type with the same type mapping as ConvertValue; for an unmapped
        /// type no table is created.
        /// </summary>
        private void CreateTable(BatchArchiveModel baModel)
        {
            string columnTypeString = null;
            switch (baModel.PType)
            {
                case ValueTypeEnum.Bit:
                    columnTypeString = "bool";
                    break;
                case ValueTypeEnum.Date:
                    columnTypeString = "datetime";
                    break;
                case ValueTypeEnum.Int:
                    columnTypeString = "int";
                    break;
                case ValueTypeEnum.SmallInt:
                    columnTypeString = "smallint";
                    break;
                case ValueTypeEnum.Real:
                    columnTypeString = "float";
                    break;
                case ValueTypeEnum.DOUBLE:
                    columnTypeString = "double";
                    break;
                case ValueTypeEnum.Char:
                    columnTypeString = "national varchar(50)";
                    break;
                default:
                    break;
            }
            if (!string.IsNullOrEmpty(columnTypeString))
            {
                // datetime(6) keeps microseconds, which lets rows within the same second have
                // distinct primary keys.
                string commandText = string.Format(@"create table `{0}_{1}_{2}`
                    (
                        VTS                  datetime(6),
                        VVALC                {3},
                        primary key (VTS)
                    )", baModel.PFullName, sdate, baModel.PDataPK, columnTypeString);
                string checkTableExistsText = @"select count(1) from INFORMATION_SCHEMA.TABLES where TABLE_SCHEMA=@schema and table_name=@name;";
                if (conn.State == ConnectionState.Closed)
                    conn.Open();
                IDbCommand check = conn.CreateCommand();
                check.CommandText = checkTableExistsText;
                check.CommandType = CommandType.Text;
                check.Parameters.Add(new MySqlParameter("schema", conn.Database));
                check.Parameters.Add(new MySqlParameter("name", string.Format("{0}_{1}_{2}", baModel.PFullName, sdate, baModel.PDataPK)));
                // Count of tables with this name in the connection's current database; the create
                // statement runs only when it is 0.
                int ret = Convert.ToInt32(check.ExecuteScalar());
                if (ret == 0)
                {
                    IDbCommand cmd = conn.CreateCommand();
                    cmd.CommandText = commandText;
                    cmd.CommandType = CommandType.Text;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Opens the connection without checking its state, then ensures the alarm table exists
        /// before inserting into it.
        /// </summary>
        public void AlarmRecord(PData pdata, DateTime alarmtime, string tableName)
        {
            if (!haserror)
            {
                try
                {
                    conn.Open();
                    CreateAlarmTable(tableName);
                    AlarmRecordData(pdata, alarmtime, tableName);
                }
                catch (Exception e)
                {
                    LogHelper.Error(e);
                }
                finally
                {
                    if (conn.State == ConnectionState.Open)
                        conn.Close();
                }
            }
        }

        /// <summary>
        /// Only Bit points produce a record; for any other type the call writes nothing.
        /// </summary>
        private void AlarmRecordData(PData pdata, DateTime alarmtime, string tableName)
        {
            // 如果是开关量，则记录进报警记录表
            if (pdata.Type == ValueTypeEnum.Bit)
            {
                if (conn.State == ConnectionState.Closed)
                    conn.Open();
                {
                    using (IDbCommand cmd = conn.CreateCommand())
                    {
                        // The stored Bit value chooses the text: true takes AlarmMessage, false
                        // takes RelieveMessage.
                        string message = (bool)pdata.Value ? pdata.AlarmMessage : pdata.RelieveMessage;
                        cmd.CommandText = string.Format("insert into `{0}` (VTS, VNAME, VVAL, VMSG) values (@VTS, @VNAME, @VVAL, @VMSG)", tableName);
                        cmd.Parameters.Add(new MySqlParameter("VTS", alarmtime));
                        cmd.Parameters.Add(new MySqlParameter("VNAME", pdata.FullName));
                        // The bool goes into the tinyint VVAL column.
                        cmd.Parameters.Add(new MySqlParameter("VVAL", pdata.Value));
                        cmd.Parameters.Add(new MySqlParameter("VMSG", message));
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Creates the alarm table only when a name is given and it is not yet in the current
        /// database.
        /// </summary>
        private void CreateAlarmTable(string tableName)
        {
            if (!string.IsNullOrEmpty(tableName))
            {
                // VTS is the primary key, so a second alarm with the same alarmtime in this table
                // is rejected, and the error is logged by AlarmRecord.
                string commandText = string.Format(@"create table `{0}`
                    (
                        VTS                  datetime(6),
                        VNAME                 national varchar(50),
                        VVAL                tinyint,
                        VMSG                 national varchar(200),
                        primary key (VTS)
                    )", tableName);
                string checkTableExistsText = @"select count(1) from INFORMATION_SCHEMA.TABLES where TABLE_SCHEMA=@schema and table_name=@name;";
                if (conn.State == ConnectionState.Closed)
                    conn.Open();
                IDbCommand check = conn.CreateCommand();
                check.CommandText = checkTableExistsText;
                check.CommandType = CommandType.Text;
                check.Parameters.Add(new MySqlParameter("schema", conn.Database));
                check.Parameters.Add(new MySqlParameter("name", tableName));
                int ret = Convert.ToInt32(check.ExecuteScalar());
                if (ret == 0)
                {
                    IDbCommand cmd = conn.CreateCommand();
                    cmd.CommandText = commandText;
                    cmd.CommandType = CommandType.Text;
                    cmd.ExecuteNonQuery();
                }
            }

        }
    }
}
