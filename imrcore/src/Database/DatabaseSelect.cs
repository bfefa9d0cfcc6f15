/*
 * Runs one SQL request, described by an SQLArgument, against a database picked by name from a
 * configuration store, and delivers the results through the OnRead event instead of return values.
 * Read dispatches on the operation type to insert, delete, update, select or a default
 * pass-through query. Each of these builds its connection through GetConnection, which also fills
 * the _dbmodel field that later steps read to choose SQLite- or MySQL-specific SQL. Callers
 * subscribe to OnRead before calling Read; messages carry the request's MessageGuid. The out count
 * of Read is a total row count only for paged selects, otherwise -1.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.Sqlite;
using MySql.Data.MySqlClient;
using Ixvino.IMR.Model.Message;
using System.Dynamic;
using Ixvino.IMR.Model;

namespace Ixvino.IMR.Database
{
    /// <summary>
    /// Each instance is bound to one configuration store path and one SQLArgument, and _dbmodel
    /// stays null until a connection has been requested.
    /// </summary>
    public class DatabaseSelect
    {
        /// <summary>
        /// Request description; the empty-result path of SelectAction writes a parsed table name
        /// back into its TableName.
        /// </summary>
        private SQLArgument _sqlargs;
        /// <summary>
        /// Path handed to UpperDbContext to look up the connection record.
        /// </summary>
        private string _sdbfile;
        /// <summary>
        /// Connection record matched by DbName, reassigned on each GetConnection call; InsertAction
        /// and SelectAction read it only after requesting a connection.
        /// </summary>
        private KR_DB _dbmodel;
        /// <summary>
        /// Fires once per request, or once per row when FetchType is not Once; it does not fire
        /// when no connection could be built.
        /// </summary>
        public event OnReadEventHandler OnRead;


        public DatabaseSelect(string sdbfile, SQLArgument sqlargs)
        {
            _sdbfile = sdbfile;
            _sqlargs = sqlargs;
        }

        /// <summary>
        /// allcount is -1 for insert and update, -1 for a plain delete, and for paged selects, or a
        /// soft delete that re-queries, it is the total from the count query.
        /// </summary>
        public void Read(out int allcount)
        {
            switch (_sqlargs.OperationType)
            {
                case OperationTypeEnum.Insert:
                    allcount = -1;
                    InsertAction();
                    break;
                case OperationTypeEnum.Delete:
                    DeleteAction(out allcount);
                    break;
                case OperationTypeEnum.Update:
                    allcount = -1;
                    UpdateAction();
                    break;
                case OperationTypeEnum.Select:
                    SelectAction(out allcount);
                    break;
                // Any other operation type runs the SQL verbatim, with no search filter, ordering
                // or paging.
                default:
                    UnlimitedAction(out allcount);
                    break;
            }
        }

        /// <summary>
        /// 新增操作
        /// </summary>
        private void InsertAction()
        {
            // A null connection (empty connection string, or SQLite under Mono) returns without
            // raising OnRead, so a caller waiting for the event receives nothing.
            IDbConnection connection = GetConnection();
            if (connection == null)
            {
                return;
            }
            connection.Open();
            var command = connection.CreateCommand();
            command.CommandType = System.Data.CommandType.Text;
            string sql = _sqlargs.SQL;
            SQLMessage message = new SQLMessage();
            message.Guid = _sqlargs.MessageGuid;

            // More than one semicolon marks a batch: "insert a; insert b;" has two and is run in
            // one transaction, while a single statement with one trailing semicolon has one and
            // takes the single-statement path.
            if (sql.Count(s => s.Equals(';')) > 1)
            {
                //如果包含多条Insert语句
                string[] sqls = sql.Split(';');
                using (IDbTransaction tran = connection.BeginTransaction())
                {
                    command.Transaction = tran;
                    try
                    {
                        // count is the number of non-empty statements executed, not rows affected:
                        // "insert a; insert b;" splits into three pieces, the last empty, giving
                        // 2.
                        int count = 0;
                        for (int i = 0; i < sqls.Length; i++)
                        {
                            if (!sqls[i].Trim().Equals(""))
                            {
                                command.CommandText = sqls[i];
                                command.ExecuteNonQuery();
                                count++;
                            }
                        }
                        tran.Commit();
                        message.ResultCount = count;
                        message.Result = count;
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error(ex); 
                        message.Ex = new Exception($"SQL操作错误，错误信息===>{ex.Message}");
                        // Rolling back undoes the statements already run, so a failure in the
                        // second insert leaves no rows from the first.
                        tran.Rollback();
                    }
                }
            }
            else
            {
                //如果只有一条Insert语句
                string identity = _dbmodel.STYPE == KR_DB_STYPE.SQLite ? "select changes(),last_insert_rowid()" : "select ROW_COUNT(),@@IDENTITY";
                // Avoids a doubled separator: "insert ...;" gets " select ..." appended, while
                // "insert ..." gets "; select ...".
                if (sql.Trim().Last().Equals(';'))
                {
                    sql += " " + identity;
                }
                else
                {
                    sql += "; " + identity;
                }
                try
                {
                    command.CommandText = sql;
                    IDataReader reader = command.ExecuteReader(CommandBehavior.CloseConnection);
                    while (reader.Read())
                    {
                        // Column 0 of the appended select is the affected count and column 1 the
                        // new key, which becomes Result.
                        message.ResultCount = Convert.ToInt32(reader[0]);
                        message.Result = reader[1];
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error(ex);
                    message.Ex = new Exception($"SQL操作错误，错误信息===>{ex.Message}");
                }
            }
            // Cleanup and the event run after either path, so a failed insert still reports
            // through OnRead with Ex set.
            command.Dispose();
            connection.Close();
            OnRead?.Invoke(this, message);
        }

        /// <summary>
        /// 删除操作
        /// </summary>
        private void DeleteAction(out int allcount)
        {
            SQLMessage message = new SQLMessage();
            // DeleteSQL yields either the caller's SQL or a soft-delete update built from
            // DeleteArr.
            string sql = DeleteSQL();
            IDbConnection connection = GetConnection();
            if (connection == null)
            {
                allcount = -1;
                return;
            }
            else
            {
                IDbCommand cmd = connection.CreateCommand();
                cmd.CommandText = sql;
                cmd.CommandType = CommandType.Text;
                connection.Open();
                // This statement is outside any try, so a database error propagates to the caller
                // of Read instead of arriving in OnRead.
                int count = cmd.ExecuteNonQuery();
                if (count > 0)
                {
                    if (_sqlargs.DeleteArr == null || _sqlargs.DeleteArr == "")
                    {
                        allcount = -1;
                        message.ResultCount = count;
                        message.Guid = _sqlargs.MessageGuid;
                        OnRead?.Invoke(this, message);
                    }
                    else
                    {
                        // After a soft delete, SelectAction re-runs the query in _sqlargs on its
                        // own connection, so the subscriber receives the refreshed rows and
                        // allcount instead of a delete count.
                        SelectAction(out allcount);
                    }
                }
                else
                {
                    // Zero affected rows is reported as an error in Ex with ResultCount 0.
                    allcount = -1;
                    message.ResultCount = 0;
                    message.Ex = new Exception("删除失败，受影响行数为0");
                    message.Guid = _sqlargs.MessageGuid;
                    OnRead?.Invoke(this, message);
                }
                cmd.Dispose();
                connection.Close();
            }
        }

        /// <summary>
        /// 更新操作
        /// </summary>
        private void UpdateAction()
        {
            SQLMessage message = new SQLMessage();
            message.Guid = _sqlargs.MessageGuid;
            string sql = _sqlargs.SQL;
            IDbConnection connection = GetConnection();
            if (connection == null)
            {
                return;
            }
            connection.Open();
            var command = connection.CreateCommand();
            command.CommandType = System.Data.CommandType.Text;
            // Same batch rule as InsertAction: several statements run in one transaction and count
            // the statements executed.
            if (sql.Count(s => s.Equals(';')) > 1)
            {
                using (IDbTransaction tran = connection.BeginTransaction())
                {
                    command.Transaction = tran;
                    try
                    {
                        string[] sqls = sql.Split(';');
                        int count = 0;
                        for (int i = 0; i < sqls.Length; i++)
                        {
                            if (!sqls[i].Trim().Equals(""))
                            {
                                command.CommandText = sqls[i];
                                command.ExecuteNonQuery();
                                count++;
                            }
                        }
                        tran.Commit();
                        message.ResultCount = count;
                        message.Result = count;
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error(ex);
                        message.Ex = new Exception($"SQL操作错误，错误信息===>{ex.Message}");
                        tran.Rollback();
                    }
                }
            }
            else
            {
                try
                {
                    // A single statement reports rows affected in ResultCount and leaves Result
                    // unset.
                    command.CommandText = sql;
                    int count = command.ExecuteNonQuery();
                    message.ResultCount = count;
                }
                catch (Exception ex)
                {
                    LogHelper.Error(ex);
                    message.Ex = new Exception($"SQL操作错误，错误信息===>{ex.Message}");
                }
            }
            command.Dispose();
            connection.Close();
            OnRead?.Invoke(this, message);
        }

        /// <summary>
        /// Select查询操作
        /// </summary>
        private void SelectAction(out int allcount)
        {
            SQLMessage message = new SQLMessage();
            message.Guid = _sqlargs.MessageGuid;
            string sqlcount = "";
            // GetSQL adds search, ordering and paging; sqlcount is non-empty only when PageSize is
            // set.
            string sql = GetSQL(out sqlcount);

            allcount = -1;

            IDbConnection connection = GetConnection();
            if (connection==null)
            {
                return ;
            }
            // The count query runs first and opens the connection, which the page query then
            // reuses; with PageSize 20, allcount is the total matching rows before the limit.
            if (!string.IsNullOrEmpty(sqlcount))
            {
                IDbCommand commandcount = connection.CreateCommand();
                commandcount.CommandText = sqlcount;
                commandcount.CommandType = CommandType.Text;
                connection.Open();
                object count = commandcount.ExecuteScalar();
                allcount = Convert.ToInt32(count);
                message.ResultCount = allcount;
                commandcount.Dispose();
            }

            var command = connection.CreateCommand();
            command.CommandType = System.Data.CommandType.Text;
            command.CommandText = sql;
            // Opens only if the count query did not already open the connection.
            if (connection.State != ConnectionState.Open) connection.Open();
            IDataReader datareader = command.ExecuteReader(CommandBehavior.CloseConnection);
            // Once collects every row into one list and raises a single event.
            if (_sqlargs.FetchType == FetchTypeEnum.Once)
            {
                List<object> datas = new List<object>();
                while (datareader.Read())
                {
                    // Each row becomes an ExpandoObject keyed by column name; two result columns
                    // with the same name make Add throw.
                    dynamic data = new ExpandoObject();
                    for (var i = 0; i < datareader.FieldCount; i++)
                    {
                        ((IDictionary<string, object>)data).Add(datareader.GetName(i), datareader[i]);
                    }
                    datas.Add(data);
                }
                message.Result = datas;

                // With no rows, a single placeholder row listing every column of the queried table
                // with empty-string values is returned, so consumers still see the column names.
                if (datas.Count == 0)
                {
                    // The table name is the text after the first from or FROM, cut before where,
                    // order or group: "select * from t_user where id=1" gives " t_user ", trimmed
                    // below.
                    _sqlargs.TableName = sql.Split(new string[] { "from","FROM" }, StringSplitOptions.RemoveEmptyEntries)[1].Split(new string[] { "where", "WHERE" }, StringSplitOptions.RemoveEmptyEntries)[0].Split(new string[] { "order", "ORDER" }, StringSplitOptions.RemoveEmptyEntries)[0].Split(new string[] { "group", "GROUP" }, StringSplitOptions.RemoveEmptyEntries)[0];
                    // MySQL path reads column names from information_schema for the connection's
                    // current database, with backticks and quotes stripped from the name.
                    string columnsSql = "select COLUMN_NAME from information_schema.columns where table_schema='" + connection.Database + "' and table_name='" + _sqlargs.TableName.Replace("`", "").Replace("'", "").Trim() + "';";

                    // The data reader and connection are closed before the same connection object
                    // is reused for the column query.
                    datareader.Close();
                    connection.Close();
                    IDbCommand columnsCommand = connection.CreateCommand();
                    columnsCommand.CommandType = System.Data.CommandType.Text;
                    if (_dbmodel.STYPE == KR_DB_STYPE.SQLite)
                    {
                        columnsSql = "select name from pragma_table_info($table);";
                        columnsCommand.Parameters.Add(new SqliteParameter("$table", _sqlargs.TableName.Replace("`", "").Replace("'", "").Trim()));
                    }
                    columnsCommand.CommandText = columnsSql;
                    if (connection.State != ConnectionState.Open) connection.Open();
                    IDataReader columnsReader = columnsCommand.ExecuteReader(CommandBehavior.CloseConnection);
                    dynamic emptyRow = new ExpandoObject();
                    while (columnsReader.Read())
                    {
                        ((IDictionary<string, object>)emptyRow).Add(columnsReader[0].ToString(),"");
                    }
                    columnsReader.Close();
                    // Result becomes a one-element list holding the placeholder row; ResultCount
                    // keeps the count query's value, if any.
                    datas.Add(emptyRow);
                    message.Result = datas;
                }

                OnRead?.Invoke(this, message);
            }
            else
            {
                // Streaming reuses one message and one list for every row, so a subscriber has to
                // copy the row before returning, because Clear empties the very list it was
                // handed.
                List<object> datas = new List<object>();
                while (datareader.Read())
                {
                    dynamic data = new ExpandoObject();
                    for (var i = 0; i < datareader.FieldCount; i++)
                    {
                        ((IDictionary<string, object>)data).Add(datareader.GetName(i), datareader[i]);
                    }
                    datas.Add(data);
                    message.Result = datas;
                    OnRead?.Invoke(this, message);
                    //流式读多行数据时，clear一下集合，避免集合越来越大
                    datas.Clear();
                }
            }
            // Closing the reader also closes the connection because of CloseConnection; the
            // explicit Close and Dispose calls follow.
            datareader.Close();
            datareader.Dispose();
            command.Dispose();
            connection.Close();
            connection.Dispose();
        }

        /// <summary>
        /// 非限制性查询
        /// </summary>
        private void UnlimitedAction(out int allcount)
        {
            SQLMessage message = new SQLMessage();
            message.Guid = _sqlargs.MessageGuid;
            // sqlcount is never assigned here, so the count block below is skipped and allcount
            // stays -1.
            string sqlcount = "";
            string sql = _sqlargs.SQL;

            allcount = -1;

            IDbConnection connection = GetConnection();
            if (connection == null)
            {
                return;
            }
            if (!string.IsNullOrEmpty(sqlcount))
            {
                IDbCommand commandcount = connection.CreateCommand();
                commandcount.CommandText = sqlcount;
                commandcount.CommandType = CommandType.Text;
                connection.Open();
                object count = commandcount.ExecuteScalar();
                allcount = Convert.ToInt32(count);
                message.ResultCount = allcount;
                commandcount.Dispose();
            }

            var command = connection.CreateCommand();
            command.CommandType = System.Data.CommandType.Text;
            command.CommandText = sql;
            if (connection.State != ConnectionState.Open) connection.Open();
            IDataReader datareader = command.ExecuteReader(CommandBehavior.CloseConnection);
            // Same Once and streaming behaviour as SelectAction, but an empty result gives an
            // empty list with no placeholder row.
            if (_sqlargs.FetchType == FetchTypeEnum.Once)
            {
                List<object> datas = new List<object>();
                while (datareader.Read())
                {
                    dynamic data = new ExpandoObject();
                    for (var i = 0; i < datareader.FieldCount; i++)
                    {
                        ((IDictionary<string, object>)data).Add(datareader.GetName(i), datareader[i]);
                    }
                    datas.Add(data);
                }
                message.Result = datas;
                OnRead?.Invoke(this, message);
            }
            else
            {
                List<object> datas = new List<object>();
                while (datareader.Read())
                {
                    dynamic data = new ExpandoObject();
                    for (var i = 0; i < datareader.FieldCount; i++)
                    {
                        ((IDictionary<string, object>)data).Add(datareader.GetName(i), datareader[i]);
                    }
                    datas.Add(data);
                    message.Result = datas;
                    OnRead?.Invoke(this, message);
                    //流式读多行数据时，clear一下集合，避免集合越来越大
                    datas.Clear();
                }
            }
            datareader.Close();
            datareader.Dispose();
            command.Dispose();
            connection.Close();
            connection.Dispose();
        }

        /// <summary>
        /// 获取删除的sql
        /// </summary>
        private string DeleteSQL()
        {
            //把删除语句转化为更新语句
            //如果传过来的语句含where，则直接以传过来的语句为准
            if (_sqlargs.DeleteArr == null || _sqlargs.DeleteArr == "")
            {
                // Without DeleteArr the caller's SQL is executed unchanged.
                return _sqlargs.SQL;
            }
            else
            {
                // Soft delete marks rows with DR=1: TableName "orders", PrimaryKey "id" and
                // DeleteArr "3,7" give "update orders set DR=1 where id in (3,7)"; DeleteArr must
                // already be a comma-separated SQL list.
                string sql = "update ";
                sql += _sqlargs.TableName + " set DR=1 where " + _sqlargs.PrimaryKey + " in (" + _sqlargs.DeleteArr + ")";
                return sql;
            }
        }

        /// <summary>
        /// 获取完整查询语句
        /// </summary>
        private string GetSQL(out string sqlcount)
        {
            string sql = _sqlargs.SQL;
            sqlcount = "";
            // The search filter is added only when both SearchColumn and SearchWord are non-empty.
            if (!string.IsNullOrEmpty(_sqlargs.SearchColumn))
            {
                string[] columns = _sqlargs.SearchColumn.Split(',', '|', ';'); //字段支持 逗号 竖线 分号 分割
                if (!string.IsNullOrEmpty(_sqlargs.SearchWord))
                {
                    // Adds " where " when the lowercased SQL has none, otherwise " and " unless
                    // the SQL already ends with where: "select * from t where a=1" becomes "...
                    // where a=1 and (...)".
                    if (sql.ToLower().IndexOf(" where ") < 0) sql += " where ";
                    else
                    {
                        if (!(sql.ToLower().TrimEnd().LastIndexOf("where") == (sql.ToLower().TrimEnd().Length - "where".Length)))
                        {
                            sql += " and ";
                        }
                    }

                    if (columns.Length > 0)
                    {
                        // Doubling single quotes keeps the search word inside its string literal.
                        string searchWord = _sqlargs.SearchWord.Replace("'", "''");
                        sql += "(";
                        foreach (string column in columns)
                        {
                            // Each column contributes "col like '%w%' or "; the trailing " or " is
                            // four characters, removed next, so "name|code" with "ab" gives "(name
                            // like '%ab%' or code like '%ab%')".
                            sql += $"{column.Trim()} like '%{searchWord}%' or ";
                        }
                        sql = sql.Substring(0, sql.Length - 4); ;
                        sql += ")";
                    }
                }
            }

            if (!string.IsNullOrEmpty(_sqlargs.OrderByColumn))
            {
                // OrderBy, typically asc or desc, follows the column verbatim.
                sql += " order by " + _sqlargs.OrderByColumn + " " + _sqlargs.OrderBy;
            }

            // CurrentPage is zero-based: CurrentPage 2 and PageSize 20 give " limit 40,20", rows
            // 41 to 60, while the count query wraps the filtered, ordered SQL before the limit to
            // get the total.
            if (_sqlargs.PageSize != null)
            {
                string sqlLimit = $" limit {_sqlargs.CurrentPage * _sqlargs.PageSize},{_sqlargs.PageSize}";
                sqlcount = "select count(1) from (" + sql + ") as a";
                sql += sqlLimit;
            }

            return sql;
        }

        /// <summary>
        /// 获取连接
        /// </summary>
        /// <returns></returns>
        private IDbConnection GetConnection()
        {
            // Single throws unless exactly one configuration record has SDBNAME equal to DbName.
            using (UpperDbContext dbContext = new UpperDbContext(_sdbfile))
            {
                string sdbname = _sqlargs.DbName;
                _dbmodel = dbContext.KR_DB.Single(row => row.SDBNAME == sdbname);


                string sconnstr = "";

                IDbConnection con = null;
                // A SQLite record stores a file path, turned into a connection string; other types
                // store a full connection string.
                if (_dbmodel.STYPE == KR_DB_STYPE.SQLite) //sqlite 数据库
                {
                    sconnstr = "Data Source=" + _dbmodel.SCONNSTR;
                }
                else
                {
                    sconnstr = _dbmodel.SCONNSTR;
                }
                if (!string.IsNullOrEmpty(sconnstr))
                {
                    switch (_dbmodel.STYPE)
                    {
                        case KR_DB_STYPE.MySql:
                            con = new MySqlConnection(sconnstr);
                            break;
                        case KR_DB_STYPE.SQLite:
                            // Under Mono no SQLite connection is created, so null is returned and
                            // every action returns without raising OnRead.
                            if (Env.IsRunningOnMono()) //mono环境下
                            {
                                //连接方式没有兼容mono
                            }
                            else//window 环境下
                            {
                                con = new SqliteConnection(sconnstr);
                            }
                            break;
                        case KR_DB_STYPE.Oracle:
                            con = new Oracle.ManagedDataAccess.Client.OracleConnection(sconnstr);
                            break;
                        case KR_DB_STYPE.SqlServer:
                            con = new System.Data.SqlClient.SqlConnection(sconnstr);
                            break;
                    }
                }
                // The connection is returned unopened; each action opens and closes it, and
                // disposing the configuration context does not affect it.
                return con;
            }
        }
    }
}
