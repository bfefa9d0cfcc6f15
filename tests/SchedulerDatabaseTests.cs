using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Ixvino.IMR.Core;
using Ixvino.IMR.Model.Message;
using Ixvino.IMR.Protocol;
using Microsoft.Data.Sqlite;
using MySql.Data.MySqlClient;
using Quartz;
using Quartz.Impl;
using Quartz.Impl.Matchers;
using Xunit;
using static Ixvino.IMR.Tests.UpperFixture;
using static Ixvino.IMR.Tests.WebApiTests;
using static Ixvino.IMR.Tests.ArchiveFixture;

namespace Ixvino.IMR.Tests
{
    /// <summary>Core.Server.alldata and the Quartz scheduler are process-wide: these run alone, after CoreTests.</summary>
    [CollectionDefinition("scheduler", DisableParallelization = true)]
    public class SchedulerCollection { }

    [Collection("scheduler")]
    public class SchedulerDatabaseTests
    {
        const string Upper = "00000000-0000-0000-0000-000000000000";
        /// <summary>
        /// Each MariaDB test creates its own randomly named table in this database.
        /// </summary>
        const string MySqlConn = "Server=127.0.0.1;Database=imr11test;Uid=imr11test;Pwd=imr11test-pw";

        /// <summary>data.sqlite from the checked-in schema.</summary>
        static string MakeDb()
        {
            // A new file for each call, so no two tests share a database.
            var file = Path.Combine(Path.GetTempPath(), "imrsched-" + Guid.NewGuid() + ".sqlite");
            Exec(file, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.sqlite.sql")));
            return file;
        }

        /// <summary>A KR_PROG row (with its KR_PROG_CODE when there is a body); period: type, minute, second, hour, day, week, delay.</summary>
        static void Prog(string db, int n, string code, int stype, string body, params object[] period)
        {
            // The prefix is 35 characters, so n must be one digit, 0 to 9, for pk to be a
            // 36-character GUID string.
            var pk = "22220000-0000-0000-0000-00000000000" + n;
            Exec(db, "INSERT INTO KR_PROG (PK, PK_UPPER_ENTITY, SPROGCODE, BENABLE, STYPE, SPERIODTYPE, SPERIODMINUTE, SPERIODSECOND, SPERIODHOUR, SPERIODDAY, SPERIODWEEK, SWHILEDELAY, SINPUTTIME, DR) " +
                "VALUES ($0, $1, $2, 1, $3, $4, $5, $6, $7, $8, $9, $10, '2026-01-01', 0)", new object[] { pk, Upper, code, stype }.Concat(period).ToArray());
            // A program inserted without a body gets no KR_PROG_CODE row.
            if (body != null)
                Exec(db, "INSERT INTO KR_PROG_CODE (PK, PK_UPPER_ENTITY, SCODE, SINPUTTIME, DR) VALUES ($0, $1, $2, '2026-01-01', 0)", pk, Upper, body);
        }

        /// <summary>
        /// Same one-digit rule for n; type 1 is used with the MariaDB string and 2 with a SQLite
        /// file path.
        /// </summary>
        static void Db(string db, int n, string name, int stype, string connstr) =>
            Exec(db, "INSERT INTO KR_DB (PK, PK_COMPANY, SDBNAME, STYPE, SCONNSTR, SINPUTTIME, DR) VALUES ($0, $1, $2, $3, $4, '2026-01-01', 0)",
                "33330000-0000-0000-0000-00000000000" + n, Upper, name, stype, connstr);

        /// <summary>The scheduler SchedulerCenter made (looked up by its name, QuartzScheduler).</summary>
        static IScheduler Quartz() => new StdSchedulerFactory(new NameValueCollection()).GetScheduler().Result;

        [Fact]
        public void ScriptsRunOnTheirTriggersAndBuildReloadsTheCode()
        {
            // {0} is the multiplier: the first load copies S1 × 10 and the reload S1 × 100.
            const string copy = "Server.alldata[\"S2\"].Value = Convert.ToInt32(Server.alldata[\"S1\"].Value) * {0}; return true;";
            var db = MakeDb();
            // polling every 500 ms (runs every second), a bad script, a program without code, an hourly script
            Prog(db, 1, "copyS1", 8, string.Format(copy, 10), null, null, null, null, null, null, 500);
            Prog(db, 2, "badS", 8, "int x = \"text\"; return true;", null, null, null, null, null, null, 1000);
            Prog(db, 3, "nocodeS", 8, null, null, null, null, null, null, null, 1000);
            // Type 7 with period type 0 (hourly), minute 30 and second 5 becomes the cron "5 30 *
            // * * ?", seconds first.
            Prog(db, 4, "hourlyS", 7, "LogHelper.Info(\"hourly\"); return true;", 0, 30, 5, null, null, null, null);
            // S1 = 4 gives S2 = 40 after the first load and 400 after the reload.
            Server.alldata["S1"] = new PData { FullName = "S1", Value = 4 };
            Server.alldata["S2"] = new PData { FullName = "S2" };

            var output = new StringWriter();
            var console = Console.Out;
            // Compiler errors are written to the console during Start, so it is captured,
            // synchronized for writers on other threads, and restored even if Start throws.
            Console.SetOut(TextWriter.Synchronized(output));
            var scheduler = new Scheduler.Server();
            try
            {
                scheduler.Start(db);
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.True(Until(() => Equals(Server.alldata["S2"].Value, 40)));
            // CS0029 is the C# cannot-implicitly-convert error, raised by assigning a string to an
            // int in badS.
            Assert.Contains("error CS0029", output.ToString());
            // A script that fails to compile gets no job.
            Assert.False(Quartz().CheckExists(new JobKey("badS", "Script")).Result);
            var cron = (ICronTrigger)Quartz().GetTrigger(new TriggerKey("hourlyS", "Script")).Result;
            Assert.Equal("5 30 * * * ?", cron.CronExpressionString);

            // reloaded with new code, copyS1 renamed and hourlyS deleted
            Exec(db, "UPDATE KR_PROG_CODE SET SCODE = $0 WHERE PK = '22220000-0000-0000-0000-000000000001';" +
                "UPDATE KR_PROG SET SPROGCODE = 'copyS1b' WHERE SPROGCODE = 'copyS1'; UPDATE KR_PROG SET DR = 1 WHERE SPROGCODE = 'hourlyS'", string.Format(copy, 100));
            // Reloads the programs from the same file.
            scheduler.ReStartScriptJob();
            Assert.True(Until(() => Equals(Server.alldata["S2"].Value, 400)));
            // Only copyS1b is left in the Script group: copyS1's old name is gone, hourlyS is
            // deleted (DR = 1), and badS and nocodeS still have no job.
            Assert.Equal(new[] { "copyS1b" }, Quartz().GetJobKeys(GroupMatcher<JobKey>.GroupEquals("Script")).Result.Select(k => k.Name));
        }

        [Fact]
        public void CronExpressionsFollowThePeriodFields()
        {
            // SPERIODTYPE 0 hourly, 1 daily, 2 weekly, 3 monthly (99 = last day); columns: type, minute, second, hour, day, week, delay
            var db = MakeDb();
            // Daily (1) with hours "8|20|" and day "1|": the pipe lists become comma lists, giving
            // "0 0 8,20 1 * ?".
            Prog(db, 6, "cronDay", 7, "return true;", 1, 0, 0, "8|20|", "1|", null, null);
            // Weekly (2): minute 45, hour 6 and week "2|6|" fill the day-of-week field and
            // day-of-month becomes "?"; Trim tolerates trailing whitespace in the generated
            // expression.
            Prog(db, 7, "cronWeek", 7, "return true;", 2, 45, 0, "6|", null, "2|6|", null);
            // Monthly (3) with day 99 maps to L, the last day of the month.
            Prog(db, 8, "cronMonth", 7, "return true;", 3, 0, 0, "1|", "99|", null, null);
            new Scheduler.Server().Start(db);

            string Cron(string name) => ((ICronTrigger)Quartz().GetTrigger(new TriggerKey(name, "Script")).Result).CronExpressionString;
            Assert.Equal("0 0 8,20 1 * ?", Cron("cronDay"));
            Assert.Equal("0 45 6 ? * 2,6", Cron("cronWeek").Trim());
            Assert.Equal("0 0 1 L * ?", Cron("cronMonth"));
        }

        [Fact]
        public void SqlSentOverTcpLandsInMariaDbAndSqlite()
        {
            // A random name keeps runs apart in the shared MariaDB database.
            var table = "r" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var sqlite = Path.Combine(Path.GetTempPath(), table + ".db");
            Exec(sqlite, $"CREATE TABLE {table} (id INTEGER PRIMARY KEY, name TEXT)");
            MySql($"CREATE TABLE {table} (id INT AUTO_INCREMENT PRIMARY KEY, name VARCHAR(20))");
            var db = MakeDb();
            // "my" is the MariaDB entry (type 1) and "lite" the SQLite one (type 2); the name
            // before "|" in each statement picks one.
            Db(db, 1, "my", 1, MySqlConn);
            Db(db, 2, "lite", 2, sqlite);
            var port = FreePort(true);
            var server = new Database.Server();
            server.InitDBConnection(db);
            // InitDBConnection reads KR_DB before Start opens the port.
            server.Start(port);

            foreach (var line in new[] { "my|insert into " + table + " (name) values ('a')", "lite|insert into " + table + " (name) values ('a')", "lite|insert into " + table + " (name) values ('b')" })
                Send(port, line);
            // a statement written in two parts, the client ending its side
            Send(port, "lite|insert into " + table + " (name) ", "values ('c')");

            // One insert reached MariaDB and three reached SQLite, the last joined from its two
            // parts.
            Assert.True(Until(() => Convert.ToInt32(MySql($"SELECT COUNT(*) FROM {table}")) == 1));
            Assert.True(Until(() => Count(sqlite, table) == 3));
            MySql($"DROP TABLE {table}");
        }

        /// <summary>Sends one statement to the SQL service in the given parts (then ends its side when there are several).</summary>
        static void Send(int port, params string[] parts)
        {
            // ReceiveTimeout makes the final Read fail rather than hang if the service keeps the
            // connection; NoDelay sends each part at once.
            using (var client = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 5000, NoDelay = true })
            {
                var stream = client.GetStream();
                foreach (var part in parts)
                {
                    stream.Write(Encoding.UTF8.GetBytes(part));
                    // A short pause between parts so they tend to go out as separate segments.
                    Thread.Sleep(2);
                }
                // Only split statements end their side, marking where the text ends.
                if (parts.Length > 1)
                    client.Client.Shutdown(SocketShutdown.Send);
                // the service closes each connection once it has read the statement
                Assert.Equal(0, stream.Read(new byte[1]));
            }
        }

        [Fact]
        public void SqlServiceCommitsOnceAThousandRowsAreWritten()
        {
            var table = "r" + Guid.NewGuid().ToString("N").Substring(0, 8);
            MySql($"CREATE TABLE {table} (id INT AUTO_INCREMENT PRIMARY KEY, name VARCHAR(20))");
            var db = MakeDb();
            // Same one-digit rule as the other KR_DB rows, with its own n.
            Db(db, 4, "my", 1, MySqlConn);
            var port = FreePort(true);
            var server = new Database.Server();
            server.InitDBConnection(db);
            server.Start(port);
            // 1200 rows in one statement between slow ones: seen before the queue is empty
            foreach (var sql in new[] { "do sleep(1)", $"insert into {table} (name) select 'x' from seq_1_to_1200", "do sleep(10)" })
                Send(port, "my|" + sql);
            // seq_1_to_1200 is MariaDB's sequence table of 1 to 1200; the rows must be visible
            // while "do sleep(10)" is still pending, so they were committed once over a thousand
            // rows were written, not when the queue ran empty.
            Assert.True(Until(() => Convert.ToInt32(MySql($"SELECT COUNT(*) FROM {table}")) == 1200, 6));
            MySql($"DROP TABLE {table}");
        }

        [Fact]
        public void SqlCommandSelectsInPagesInsertsUpdatesAndSoftDeletes()
        {
            var table = "r" + Guid.NewGuid().ToString("N").Substring(0, 8);
            MySql($"CREATE TABLE {table} (id INT AUTO_INCREMENT PRIMARY KEY, name VARCHAR(20), DR TINYINT NOT NULL DEFAULT 0)");
            var db = MakeDb();
            Db(db, 3, "my", 1, MySqlConn);

            // Each call builds a new DatabaseSelect on the SQLite config, collects every OnRead
            // reply and returns them; the tests expect exactly one reply per call.
            List<SQLMessage> Run(SQLArgument arg)
            {
                arg.DbName = "my";
                var replies = new List<SQLMessage>();
                var select = new Database.DatabaseSelect(db, arg);
                select.OnRead += (s, m) => replies.Add(m);
                select.Read(out _);
                return replies;
            }

            // For a single insert both ResultCount and Result are the number of affected rows.
            var insert = Run(new SQLArgument { OperationType = OperationTypeEnum.insert, SQL = $"insert into {table} (name) values ('a')" }).Single();
            Assert.Equal(1, insert.ResultCount);
            Assert.Equal(1, Convert.ToInt32(insert.Result));
            // several statements: one answer
            Assert.Equal(2, Run(new SQLArgument { OperationType = OperationTypeEnum.insert, SQL = $"insert into {table} (name) values ('b'); insert into {table} (name) values ('c');" }).Single().ResultCount);
            // The update hits one row, id 2.
            Assert.Equal(1, Run(new SQLArgument { OperationType = OperationTypeEnum.update, SQL = $"update {table} set name = 'B' where id = 2" }).Single().ResultCount);
            Assert.Equal(2, Run(new SQLArgument { OperationType = OperationTypeEnum.update, SQL = $"update {table} set name = 'C' where id = 3; update {table} set name = 'B' where id = 2;" }).Single().ResultCount);

            // Page size 2 with CurrentPage 1 over ids 1, 2, 3 ascending yields only id 3, so pages
            // count from 0; ResultCount is the total 3, not the page length.
            var page = Run(new SQLArgument { OperationType = OperationTypeEnum.select, SQL = $"select id, name from {table} where DR = 0", PageSize = 2, CurrentPage = 1, OrderByColumn = "id", OrderBy = "asc" }).Single();
            Assert.Equal(3, page.ResultCount);
            Assert.Equal(3, (int)((IDictionary<string, object>)((List<object>)page.Result).Single())["id"]);

            // soft delete: DR=1, then the select is answered again without the row
            var left = Run(new SQLArgument { OperationType = OperationTypeEnum.delete, TableName = table, PrimaryKey = "id", DeleteArr = "1,2", SQL = $"select id, name from {table} where DR = 0" }).Single();
            Assert.Equal(3, (int)((IDictionary<string, object>)((List<object>)left.Result).Single())["id"]);
            // All three rows are still physically present: ids 1 and 2 were marked, not removed.
            Assert.Equal(3L, Convert.ToInt64(MySql($"SELECT COUNT(*) FROM {table}")));

            // a delete gives its connection back
            long Connections() => Convert.ToInt64(MySql("SELECT COUNT(*) FROM information_schema.PROCESSLIST WHERE USER = 'imr11test'"));
            var before = Connections();
            for (int id = 1; id <= 3; id++)
                Assert.Equal(1, Run(new SQLArgument { OperationType = OperationTypeEnum.delete, SQL = $"delete from {table} where id = {id}" }).Single().ResultCount);
            // Three deletes may leave at most one more connection open than before.
            Assert.InRange(Connections() - before, 0, 1);
            MySql($"DROP TABLE {table}");
        }

        [Fact]
        public void UpdateDataAddsMissingColumnsAndKeepsTheOldRowsWhenItFails()
        {
            // the old file lacks a nullable column of the model: it is added and the new rows replace the old
            string Old()
            {
                var file = MakeDb();
                // Dropping PK_FOLDER makes an older-style file that lacks a nullable column of the
                // model.
                Exec(file, "ALTER TABLE KR_DB DROP COLUMN PK_FOLDER");
                Db(file, 5, "old", 2, "x");
                return file;
            }
            var newdb = MakeDb();
            Db(newdb, 6, "new", 2, "y");
            // Only KR_DB is updated; DirectoryName is set to the test output folder.
            var command = new Database.DataCommand { DirectoryName = AppContext.BaseDirectory, toUpdateTables = new[] { "KR_DB" } };
            var old = Old();
            // Succeeds: the old file's KR_DB now holds only the new file's row, 'new', and no
            // longer 'old'.
            Assert.True(command.ToUpdateData(newdb, old));
            Assert.Equal(new[] { 0, 1 }, new[] { Count(old, "KR_DB WHERE SDBNAME = 'old'"), Count(old, "KR_DB WHERE SDBNAME = 'new'") });

            // a new file the model cannot read: the old rows stay
            Exec(newdb, "ALTER TABLE KR_DB DROP COLUMN SMEMO");
            // A fresh old file, since the first update changed the previous one.
            old = Old();
            // The failed update reports false and leaves the old row in place.
            Assert.False(command.ToUpdateData(newdb, old));
            Assert.Equal(1, Count(old, "KR_DB WHERE SDBNAME = 'old'"));
        }

        static object MySql(string sql)
        {
            // A new connection for each call; ExecuteScalar returns the first column of the first
            // row.
            using (var conn = new MySqlConnection(MySqlConn))
            {
                conn.Open();
                return new MySqlCommand(sql, conn).ExecuteScalar();
            }
        }

        /// <summary>
        /// table is spliced into the SQL as is, so a caller can append a WHERE clause, as the
        /// update test does.
        /// </summary>
        static int Count(string file, string table)
        {
            using (var conn = new SqliteConnection("Data Source=" + file))
            {
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT COUNT(*) FROM " + table;
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }
    }
}
