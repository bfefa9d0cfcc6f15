/*
 * Runs a localhost TCP listener that accepts "dbname|sql" messages and queues each statement per
 * database, plus a background writer that executes the queued statements on that database's
 * connection. InitDBConnection must run before Start: it reads the non-deleted KR_DB rows from the
 * UpperDbContext file and sets up one connection, reusable command, transaction slot, row counter
 * and queue per SDBNAME. Writes go into a transaction that is committed once 1000 affected rows
 * accumulate or when the queue runs empty, at which point the connection is also closed. Messages
 * for names not registered at initialization are dropped. ValidateConnection is a separate static
 * check that tries to open a given KR_DB's connection.
 */
using Ixvino.IMR.Model;
using Microsoft.Data.Sqlite;
using MongoDB.Driver;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Ixvino.IMR.Database
{
    public class Server
    {
        #region 变量
        /// <summary>
        /// Keyed by SDBNAME; all five dictionaries share the same keys, which are added together in
        /// CreateConnection.
        /// </summary>
        private Dictionary<string, System.Data.IDbConnection> dicconn;
        /// <summary>
        /// Guards only Enqueue and Dequeue on the queues, which the listener task and the writer
        /// task touch concurrently.
        /// </summary>
        private object connlock = new object();
        /// <summary>
        /// The open transaction for each database, or null when none is active.
        /// </summary>
        private Dictionary<string, System.Data.IDbTransaction> dictrans;
        /// <summary>
        /// One command per database, reused for every statement by overwriting its CommandText.
        /// </summary>
        private Dictionary<string, System.Data.IDbCommand> diccmd;
        /// <summary>
        /// 语句执行数
        /// </summary>
        private Dictionary<string, int> dicret;
        /// <summary>
        /// Pending SQL per database, filled by the listener and drained one statement at a time by
        /// the writer.
        /// </summary>
        private Dictionary<string, Queue<string>> dicqueue;
        private string sdbfile;
        /// <summary>
        /// The KR_DB rows loaded at initialization; only rows with DR false are kept.
        /// </summary>
        private List<KR_DB> dbs;
        #endregion
        #region 事件
        /// <summary>
        /// Raised once from Start, after the writer task is launched and before the listener task
        /// begins accepting clients.
        /// </summary>
        public event EventHandler Started;
        #endregion
        #region 方法
        /// <summary>
        /// Builds fresh dictionaries and then fills them; Start depends on this having run because
        /// both of its tasks read dicqueue.
        /// </summary>
        public void InitDBConnection(string sdbfile)
        {
            this.sdbfile = sdbfile;
            dicconn = new Dictionary<string, System.Data.IDbConnection>();
            dictrans = new Dictionary<string, System.Data.IDbTransaction>();
            diccmd = new Dictionary<string, System.Data.IDbCommand>();
            dicret = new Dictionary<string, int>();
            dicqueue = new Dictionary<string, Queue<string>>();
            this.CreateConnection();
        }

        public void Start(int port)
        {
            var socket = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Binding to the loopback address limits senders to local processes; Bind throws
            // before either task starts if the port is taken.
            socket.Bind(new IPEndPoint(IPAddress.Parse("127.0.0.1"), port));
            socket.Listen(100);
            Task.Factory.StartNew(new Action(() =>
            {
                // Each pass takes at most one statement from every queue in turn, so databases
                // interleave. An empty queue commits, closes and then sleeps 1 s, so with three
                // idle databases a pass lasts about 3 s.
                while (true)
                {
                    try
                    {
                        //写入
                        foreach (var queue in dicqueue)
                        {
                            if (queue.Value.Count > 0)
                            {
                                string sql;
                                lock (connlock)
                                {
                                    sql = queue.Value.Dequeue();
                                }
                                // Executed outside the lock so the listener can keep enqueuing
                                // while the SQL runs; a failed statement is not retried.
                                Execute(queue.Key, sql);
                            }
                            else
                            {
                                CloseDatabase(queue.Key);
                                System.Threading.Thread.Sleep(1000);
                            }
                        }
                        // Only when no database is registered; the 5 s sleep keeps the loop from
                        // spinning.
                        if (dicqueue.Count <= 0)
                            System.Threading.Thread.Sleep(5000);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error(ex, "imrcore.exe, Database.Server, 处理队列错误");
                    }
                }
            }));
            Started?.Invoke(this, EventArgs.Empty);
            Task.Factory.StartNew(new Action(() =>
            {
                // Each message is read in 32-byte chunks appended to ms.
                byte[] buffer = new byte[32];
                MemoryStream ms = new MemoryStream();
                while (true)
                {
                    try
                    {
                        //接收本地连接消息
                        using var client = socket.Accept();
                        // Reading ends when the client shuts down its sending side and Receive
                        // returns 0, or after a 10 ms gap once at least one byte has arrived. A
                        // timeout before any data falls through to the outer catch and is logged.
                        client.ReceiveTimeout = 10;
                        ms.SetLength(0);
                        try
                        {
                            //读到客户端关闭发送或 10ms 内再无数据为止
                            int size;
                            while ((size = client.Receive(buffer)) > 0)
                                ms.Write(buffer, 0, size);
                        }
                        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut && ms.Length > 0) { }
                        client.Close();
                        var message = Encoding.UTF8.GetString(ms.ToArray());
                        ms.Dispose();
                        ms = new MemoryStream();
                        // The payload is split at the first '|': "main|insert into t values(1)"
                        // gives dbname "main" and sql "insert into t values(1)", so the SQL itself
                        // may contain '|'. A message without '|' is ignored.
                        var index = message.IndexOf('|');
                        if (index < 0) continue;
                        var dbname = message.Substring(0, index);
                        var sql = message.Substring(index + 1);
                        if (dicqueue.ContainsKey(dbname))
                        {
                            lock (connlock)
                            {
                                dicqueue[dbname].Enqueue(sql);
                            }
                            // Count is read outside the lock and only feeds the console line.
                            Console.WriteLine(message + ", " + dicqueue[dbname].Count);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error(ex, "imrcore.exe Database.Server, 接收本地连接错误");
                    }
                }
            }));
        }

        /// <summary>
        /// Commits any open transaction and closes an open connection; a failed commit is logged
        /// and the slot is cleared anyway. dicret is not reset here, so its count carries into the
        /// next transaction.
        /// </summary>
        private void CloseDatabase(string sdbname)
        {
            if (dictrans[sdbname] != null)
            {
                try
                {
                    dictrans[sdbname].Commit();
                }
                catch (InvalidOperationException ex) { LogHelper.Error(ex); }
                catch (Exception ex) { LogHelper.Error(ex); }
                dictrans[sdbname] = null;
                Console.WriteLine("commit " + sdbname);
            }
            if (dicconn[sdbname].State == ConnectionState.Open)
            {
                try
                {
                    dicconn[sdbname].Close();
                }
                catch (Exception ex) { LogHelper.Error(ex); }

                Console.WriteLine("close " + sdbname);
            }
        }
        /// <summary>
        /// Opens the connection lazily and begins a transaction on the first statement after a
        /// close. Returns the affected-row count, or -1 on any exception, which is printed to the
        /// console rather than logged.
        /// </summary>
        private int Execute(string sdbname, string ssql)
        {
            try
            {
                var cmd = diccmd[sdbname];
                if (dicconn[sdbname].State != ConnectionState.Open)
                {
                    dicconn[sdbname].Open();
                    //激活事务
                    var trans = dicconn[sdbname].BeginTransaction();
                    cmd.Transaction = trans;
                    dictrans[sdbname] = trans;
                }
                if (cmd != null)
                {
                    cmd.CommandText = ssql;
                    var ret = cmd.ExecuteNonQuery();
                    // Accumulates affected rows, not statements: statements affecting 400, 400 and
                    // 300 rows reach 1100 on the third, which commits, starts a new transaction on
                    // the same connection and resets the count to 0.
                    dicret[sdbname] += ret;
                    if (dicret[sdbname] >= 1000)
                    {
                        try
                        {
                            cmd.Transaction.Commit();
                        }
                        catch (InvalidOperationException) { }
                        cmd.Transaction = cmd.Connection.BeginTransaction();
                        dictrans[sdbname] = cmd.Transaction;
                        dicret[sdbname] = 0;
                    }
                    return ret;
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                return -1;
            }
        }

        /// <summary>
        /// Returns true only if a connection of the row's STYPE opens. For SQLite, SCONNSTR is a
        /// file path that must exist, and on Mono no SQLite connection is made, so the result is
        /// false. MongoDB is delegated, and any other STYPE gives false.
        /// </summary>
        public static bool ValidateConnection(KR_DB krdb)
        {
            System.Data.IDbConnection conn = null;
            try
            {
                if (!string.IsNullOrEmpty(krdb.SCONNSTR))
                {
                    switch (krdb.STYPE)
                    {
                        case KR_DB_STYPE.MySql:
                            conn = new MySqlConnection(krdb.SCONNSTR);
                            break;
                        case KR_DB_STYPE.SQLite:
                            {
                                var file = krdb.SCONNSTR;
                                if (File.Exists(file))
                                {
                                    if (!Env.IsRunningOnMono())
                                    {
                                        conn = new SqliteConnection("Data Source=" + file);
                                    }
                                }
                                else return false;
                            }
                            break;
                        case KR_DB_STYPE.MongoDB:
                            return MongoDBValidate(krdb);
                        case KR_DB_STYPE.SQlServer:
                            conn = new System.Data.SqlClient.SqlConnection(krdb.SCONNSTR);
                            break;
                    }
                    if (conn != null)
                    {
                        conn.Open();
                        if (conn.State == System.Data.ConnectionState.Open)
                        {
                            conn.Close();
                            conn.Dispose();
                            return true;
                        }
                        else return false;
                    }
                    else return false;
                }
                else return false;
            }
            catch (Exception ex) { LogHelper.Error(ex); return false; }

        }
        /// <summary>
        /// SMEMO is used as the database name. The result is true only if listing its collections
        /// returns at least one, so an empty database counts as invalid, and any exception yields
        /// false without logging.
        /// </summary>
        private static bool MongoDBValidate(KR_DB krdb)
        {
            try
            {
                var client = new MongoClient(krdb.SCONNSTR);
                if (client != null)
                {
                    var database = client.GetDatabase(krdb.SMEMO);
                    var list = database.ListCollections().ToList();
                    if (list != null && list.Count > 0)
                    {
                        return true;
                    }
                    else return false;
                }
                return false;
            }
            catch (Exception) { return false; }
        }
        private void CreateConnection()
        {
            var dbcontext = new UpperDbContext(this.sdbfile);
            // The configuration context is disposed right after loading the rows, so the file is
            // not held open while the server runs.
            dbs = dbcontext.KR_DB.Where(r => !r.DR).ToList();
            dbcontext.Dispose();
            GC.Collect();

            // Registers each row with a non-empty SCONNSTR and a supported STYPE: MySql, SQL
            // Server, or SQLite when not on Mono. No connection is opened here. MongoDB rows get
            // no entry, so messages for them are dropped.
            foreach (var db in dbs)
            {
                System.Data.IDbConnection connection = null;
                try
                {
                    if (!string.IsNullOrEmpty(db.SCONNSTR))
                    {
                        switch (db.STYPE)
                        {
                            case KR_DB_STYPE.MySql:
                                connection = new MySqlConnection(db.SCONNSTR);
                                break;
                            case KR_DB_STYPE.SQLite:
                                if (!Env.IsRunningOnMono())
                                {
                                    connection = new SqliteConnection("Data Source=" + db.SCONNSTR);
                                }
                                break;
                            case KR_DB_STYPE.SQlServer:
                                connection = new System.Data.SqlClient.SqlConnection(db.SCONNSTR);
                                break;
                        }
                        if (connection != null)
                        {
                            // A duplicate or null SDBNAME makes this Add throw before any other
                            // dictionary is touched; the error is logged and that row is skipped.
                            this.dicconn.Add(db.SDBNAME, connection);
                            var cmd = connection.CreateCommand();
                            cmd.CommandType = System.Data.CommandType.Text;
                            diccmd.Add(db.SDBNAME, cmd);
                            dictrans.Add(db.SDBNAME, null);
                            dicret.Add(db.SDBNAME, 0);
                            dicqueue.Add(db.SDBNAME, new Queue<string>());
                        }
                    }
                }
                catch (Exception ex) { LogHelper.Error(ex); }
            }
        }
        #endregion
    }
}
