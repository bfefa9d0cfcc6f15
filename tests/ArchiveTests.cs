/*
 * Runs the archive end to end. ArchiveFixture empties a MariaDB database and writes one row of
 * yesterday's day table. It seeds a SQLite configuration with two archive databases and the
 * variables, starts the core as its own dotnet process on a hard-linked copy of the test output,
 * and writes starting values over a websocket. The tests query ARCHIVEDATA and ALARMDATA through
 * Ask, which repeats a query until a predicate holds, and read MariaDB and MongoDB directly to see
 * what was stored. The last tests call MongoArchiver, the memory-mapped queues and
 * BatchArchiveModel in-process, without the fixture's process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using IMR.Archive;
using Ixvino.IMR.Core;
using Ixvino.IMR.Model.Message;
using Ixvino.IMR.Protocol;
using Ixvino.IMR.Stubs;
using MongoDB.Bson;
using MongoDB.Driver;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ixvino.IMR.Tests
{
    /// <summary>
    /// An imrcore process of its own (its archive state is static) started as a user starts it, on a hard-linked copy of the
    /// test output with a config.json without web, database and self ports. Its archive database is the MongoDB stand-in;
    /// internal variables V1 (every second), VB (bool, every second, at the unit's root), VT (text, every second), VM (every minute), VS (own database MariaDB), VG (own
    /// database MongoDB); alarm variables A1, AS (MariaDB), AG (MongoDB) with V1 &gt; 50, AL with LinearCalc(V1,2,0,0) &gt; 100,
    /// and A2 without a formula.
    /// </summary>
    public class ArchiveFixture : IDisposable
    {
        /// <summary>
        /// Used by Sql and also seeded into KR_DB as the 'maria' database ($1), so the tests and
        /// the archive read the same tables.
        /// </summary>
        public const string MariaDb = "Server=127.0.0.1;Database=imrtest;Uid=imrtest;Pwd=imrtest";
        /// <summary>
        /// Its Port is read after Start to build every mongodb URL of this class.
        /// </summary>
        public readonly MongoServer Mongo = new MongoServer(0);
        public readonly int WsPort;
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "imrarchive-" + Guid.NewGuid());
        internal readonly CoreClient Client;
        /// <summary>
        /// Thirty seconds before today's midnight, so a query starting here spans yesterday's and
        /// today's day tables.
        /// </summary>
        public readonly DateTime Yesterday = DateTime.Today.AddSeconds(-30);
        readonly Process core;

        public ArchiveFixture()
        {
            Mongo.Start();
            // Creates the database and user only if absent, so repeated runs succeed; it needs a
            // local mariadb client allowed to create users.
            Process.Start("mariadb", new[] { "-e", "CREATE DATABASE IF NOT EXISTS imrtest; CREATE USER IF NOT EXISTS 'imrtest'@'127.0.0.1' IDENTIFIED BY 'imrtest'; GRANT ALL ON imrtest.* TO 'imrtest'@'127.0.0.1';" }).WaitForExit();
            // Drops every table left by earlier runs, so old day tables and alarmTable rows cannot
            // satisfy the assertions.
            foreach (var table in Sql("select table_name from information_schema.tables where table_schema='imrtest'"))
                Sql("drop table `" + table + "`");
            // a row of yesterday's day table of VS, as the archive wrote it
            var yesterdaytable = "VS_" + Yesterday.ToString("yyyy_MM_dd") + "_11111111-0000-0000-0000-000000000005";
            // The name is VS, the date and VS's PK (the seed row with suffix 05); its one value,
            // 11, is the first hour's MaxValue in
            // MariaDbHoldsTheDayTableAndAlarmTableAndAQueryJoinsTheDays.
            Sql("create table `" + yesterdaytable + "` (VTS datetime(6), VVALC int, primary key (VTS))");
            Sql("insert into `" + yesterdaytable + "` values (@t, 11)", Yesterday);

            // Null leaves the copy without a web port.
            CopyRun(Dir, null);
            // In the seeded VALUES, column1 completes the PK, column2 the folder and column8
            // PK_DB. In SQLite a NULL concatenated with || gives NULL, so VB gets no folder and
            // rows with NULL in column8 get no own database. For example, row '05' gets PK_DB
            // ending in 2, the 'maria' entry, and row '06' gets PK_DB ending in 1, the 'mongo'
            // entry.
            WebApiTests.Exec(Path.Combine(Dir, "archive.sqlite"), File.ReadAllText(Path.Combine(Dir, "data.sqlite.sql")) + @"
INSERT INTO KR_DB (PK, PK_COMPANY, SDBNAME, STYPE, SCONNSTR, SMEMO, SINPUTTIME, DR) VALUES
('33333333-0000-0000-0000-000000000001', '00000000-0000-0000-0000-000000000000', 'mongo', 3, $0, 'imr', '2026-01-01 00:00:00', 0),
('33333333-0000-0000-0000-000000000002', '00000000-0000-0000-0000-000000000000', 'maria', 1, $1, NULL, '2026-01-01 00:00:00', 0);
INSERT INTO KR_VARIABLE (PK, PK_UPPER_ENTITY, PK_FOLDER, SVARTYPE, SVARCATEGORY, SVARCODE, SFORMULA, BISARCHIVE, PK_DB, IARCHIVEPERIOD_VALUE, SARCHIVEPERIOD_TYPE, SARCHIVEMODE, SALARM, SRELIEVE, IUPDATEPERIOD, SINPUTTIME, DR)
SELECT '11111111-0000-0000-0000-0000000000' || column1, '00000000-0000-0000-0000-000000000000', '22222222-0000-0000-0000-00000000000' || column2, column3, column4, column5, column6, column7,
'33333333-0000-0000-0000-00000000000' || column8, column9, column10, 0, 'hot', 'cool', 0, '2026-01-01 00:00:00', 0 FROM (VALUES
('01', 1, 9, 2, 'V1', NULL, 1, NULL, 1, 0), ('02', NULL, 6, 2, 'VB', NULL, 1, NULL, 1, 0), ('03', 1, 9, 2, 'VM', NULL, 1, NULL, 1, 1), ('04', 1, 5, 2, 'VT', NULL, 1, NULL, 1, 0),
('05', 2, 9, 2, 'VS', NULL, 0, 2, 1, 0), ('06', 2, 9, 2, 'VG', NULL, 0, 1, 1, 0), ('07', NULL, 6, 3, 'A1', 'V1 > 50', 0, NULL, NULL, 0),
('08', NULL, 6, 3, 'AS', 'V1 > 50', 0, 2, NULL, 0), ('09', NULL, 6, 3, 'AG', 'V1 > 50', 0, 1, NULL, 0), ('10', NULL, 6, 3, 'A2', NULL, 0, NULL, NULL, 0),
('11', NULL, 6, 3, 'AL', 'LinearCalc(V1,2,0,0) > 100', 0, NULL, NULL, 0));", "mongodb://127.0.0.1:" + Mongo.Port, MariaDb);

            WsPort = UpperFixture.FreePort(true);
            // Returns only once the websocket port accepts connections, so the client below can
            // connect.
            core = StartCore(Dir, "archive.sqlite", WsPort);
            // Blocks on the async connect because an xunit fixture constructor is synchronous.
            Client = CoreClient.ConnectAsync(WsPort).GetAwaiter().GetResult();
            // V1 = 77 makes every V1 > 50 alarm true, and LinearCalc(V1,2,0,0) > 100 is expected
            // to hold for AL too. VS and VG get the values 33 and 44 that later tests look for,
            // and VT gets a text that is no number. The answers are not awaited.
            Client.SendAsync("BATCHWRITE", new BatchWriteArgument { VariableCodes = new[] { "V1", "VB", "VS", "VG", "VT" }, VariableValues = new[] { "77", "true", "33", "44", "abc" } }).Wait();
        }

        /// <summary>A hard-linked copy of the test output in <paramref name="dir"/>, without its data folder, whose config.json has no
        /// database and self ports and the given web port (none when null).</summary>
        public static void CopyRun(string dir, int? webport)
        {
            // cp -al links files instead of copying them; dir must not exist yet, so the copy
            // becomes dir itself.
            Process.Start("cp", new[] { "-al", AppContext.BaseDirectory.TrimEnd('/'), dir }).WaitForExit();
            // Removes only the links of the data folder, so queue files of other runs are not
            // loaded by this core.
            if (Directory.Exists(Path.Combine(dir, "data")))
                Directory.Delete(Path.Combine(dir, "data"), true);
            var config = JObject.Parse(File.ReadAllText(Path.Combine(dir, "config.json")));
            // Setting null and then removing the key leaves no webport at all when none is given.
            config["webport"] = webport;
            if (webport == null)
                config.Remove("webport");
            config.Remove("databaseport");
            config.Remove("selfport");
            // Deleting first breaks the hard link; writing into the linked file would change the
            // test output's config.json too.
            File.Delete(Path.Combine(dir, "config.json"));
            File.WriteAllText(Path.Combine(dir, "config.json"), config.ToString());
        }

        /// <summary>imrcore started in <paramref name="dir"/> as a user starts it, once its websocket port answers.</summary>
        public static Process StartCore(string dir, string db, int wsport)
        {
            // Passes the database file, the websocket port and this test process's id as the
            // arguments.
            var start = new ProcessStartInfo("dotnet", new[] { "imrcore.dll", db, wsport.ToString(), Environment.ProcessId.ToString() })
            { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
            var core = Process.Start(start);
            // Both pipes are read and discarded, so the child never blocks on a full output
            // buffer.
            core.OutputDataReceived += (s, e) => { };
            core.ErrorDataReceived += (s, e) => { };
            core.BeginOutputReadLine();
            core.BeginErrorReadLine();
            // Waits at most 60 seconds; the result is ignored, so a core that never listens fails
            // later at the connect.
            Until(() => Listening(wsport), 60);
            return core;
        }

        /// <summary>
        /// Runs one statement on a fresh connection and returns the first column of each row, an
        /// empty list for statements without rows.
        /// </summary>
        public static List<object> Sql(string sql, params object[] values)
        {
            using var conn = new MySqlConnection(MariaDb);
            conn.Open();
            var cmd = new MySqlCommand(sql, conn);
            for (int i = 0; i < values.Length; i++)
                cmd.Parameters.AddWithValue("@" + (char)('t' + i), values[i]);
            using var reader = cmd.ExecuteReader();
            var rows = new List<object>();
            while (reader.Read())
                rows.Add(reader[0]);
            return rows;
        }

        /// <summary>Asks until <paramref name="match"/> holds for an answer or the seconds are over; the last answer.</summary>
        public JObject Ask(string name, ArchiveDataArgument argument, Func<JObject, bool> match, int seconds = 15)
        {
            JObject answer = null;
            var end = DateTime.Now.AddSeconds(seconds);
            do
            {
                // Moved five seconds ahead on every round, so values archived since the last round
                // fall inside the range.
                argument.EndTime = DateTime.Now.AddSeconds(5);
                Client.SendAsync(name, argument).Wait();
                // Next returns only matching answers, so answer stays null until one matches; Ask
                // returns that answer, or null when the time runs out.
                answer = Client.Next(name, match, 5) ?? answer;
            } while ((answer == null || !match(answer)) && DateTime.Now < end);
            return answer;
        }

        /// <summary>Whether <paramref name="done"/> holds within the seconds, asked every 100 ms.</summary>
        public static bool Until(Func<bool> done, int seconds = 15)
        {
            // Checks done before each 100 ms sleep, so a condition that already holds returns true
            // at once.
            for (var end = DateTime.Now.AddSeconds(seconds); !done(); Thread.Sleep(100))
                if (DateTime.Now > end)
                    return false;
            return true;
        }

        public static bool Listening(int port)
        {
            // A completed TCP connect means something listens on the port.
            try { new TcpClient("127.0.0.1", port).Dispose(); return true; }
            catch (SocketException) { return false; }
        }

        public void Dispose()
        {
            Client.Dispose();
            // Kills the whole process tree before deleting the copy, whose files are only links.
            core.Kill(true);
            core.WaitForExit();
            Directory.Delete(Dir, true);
        }
    }

    public class ArchiveTests : IClassFixture<ArchiveFixture>
    {
        readonly ArchiveFixture core;
        public ArchiveTests(ArchiveFixture core) => this.core = core;

        /// <summary>
        /// A two-minute range grouped by minute; Ask overwrites EndTime on each round.
        /// </summary>
        static ArchiveDataArgument Query(ArchiveMethod method, params string[] codes) =>
            new ArchiveDataArgument { Variables = codes, Method = method, StartTime = DateTime.Now.AddMinutes(-2), Type = TimeType.minute };

        [Fact]
        public void ArchiveDataAnswersTheLiveValuesOfEachSecondButNotBeforeAMinutePeriod()
        {
            // A1 is no archived variable: the others are still answered; a boolean is archived as 1
            Func<JObject, int> live = a => a["Result"][0]["Value"].Count(v => ((string)v["Value"]).Split(',').OrderBy(x => x).SequenceEqual(new[] { "1", "77" }));
            // live counts the entries whose comma-joined Value holds 1 and 77 in any order; three
            // of them mean three archived seconds of V1 and VB together.
            var answer = core.Ask("ARCHIVEDATA", Query(ArchiveMethod.归档数据查询, "V1", "VB", "A1"), a => live(a) >= 3);
            // SVARCODE joins the codes that were answered, so A1 must be missing from it.
            Assert.Equal(new[] { "V1", "VB" }, ((string)answer["Result"][0]["SVARCODE"]).Split(',').OrderBy(x => x));
            Assert.True(live(answer) >= 3);

            // A predicate that always holds takes the first answer.
            var minute = core.Ask("ARCHIVEDATA", Query(ArchiveMethod.归档数据查询, "VM"), a => true);
            // VM is seeded with archive period type 1; the test expects no value of it in the
            // range yet.
            Assert.Empty(minute["Result"][0]["Value"]);
            // a text that is no number is not archived as 0
            Assert.Null(core.Ask("ARCHIVEDATA", Query(ArchiveMethod.归档数据查询, "VT"), a => a["Result"][0]["Value"].Any(v => (string)v["Value"] == "0"), 5));
        }

        [Fact]
        public void AlarmDataAnswersTheFormulaAlarmsWithMessageAndTime()
        {
            // Waits until each of the five alarms has a record and each one but A2 has one with
            // its SALARM message 'hot'.
            var answer = core.Ask("ALARMDATA", Query(ArchiveMethod.报警记录查询, "A1", "AS", "AG", "AL", "A2"),
                a => a["Result"].All(r => r["Value"].Any()) && a["Result"].Where(r => (string)r["SVARCODE"] != "A2").All(r => r["Value"].Any(v => (string)v["Message"] == "hot")));
            var result = answer["Result"].ToDictionary(r => (string)r["SVARCODE"], r => r["Value"]);
            foreach (var code in new[] { "A1", "AS", "AG", "AL" })
            {
                var hot = result[code].First(v => (string)v["Message"] == "hot");
                Assert.True((bool)hot["Status"]);
                // The trigger time must lie between two minutes ago and nine hours ahead.
                Assert.InRange(((DateTimeOffset)hot["TriggerTime"]).DateTime, DateTime.Now.AddMinutes(-2), DateTime.Now.AddHours(9));
            }
            // each change of AG (own MongoDB) comes back once: no two records in a row with one state
            var ag = result["AG"].OrderBy(v => (DateTimeOffset)v["TriggerTime"]).Select(v => (bool)v["Status"]).ToList();
            // Zip with Skip(1) pairs each record with the next: true, false, true passes, while
            // true, true fails.
            Assert.DoesNotContain(ag.Zip(ag.Skip(1)), p => p.First == p.Second);
            // A2 has no record in the range: the placeholder answers it
            Assert.Equal("空数据", (string)result["A2"].Single()["Message"]);
        }

        [Fact]
        public void AlarmDataAnswersTheAlarmsFlushedToMongoDb()
        {
            // ten cached alarms go to the archive database; the newest one there is still answered
            var archive = new MongoClient("mongodb://127.0.0.1:" + core.Mongo.Port).GetDatabase("archive").GetCollection<BsonDocument>("alarmTable_" + DateTime.Now.Year + "_" + DateTime.Now.Month);
            Func<BsonDocument> newest = () => archive.Find(new BsonDocument("name", "A1")).Sort(new BsonDocument("t", -1)).FirstOrDefault();
            // Toggles V1 between 10 and 77, and with it A1, at most eight times, until a record of
            // A1 reaches the collection.
            for (int i = 0; newest() == null && i < 8; i++)
            {
                core.Client.SendAsync("WRITE", new WriteArgument { VariableCode = "V1", VariableValue = i % 2 == 0 ? "10" : "77" }).Wait();
                ArchiveFixture.Until(() => newest() != null, 3);
            }
            // Restores V1 to 77, which the other tests of this class expect.
            core.Client.SendAsync("WRITE", new WriteArgument { VariableCode = "V1", VariableValue = "77" }).Wait();
            var t = newest()["t"].ToUniversalTime();
            var arg = Query(ArchiveMethod.报警记录查询, "A1");
            arg.StartTime = DateTime.Now.AddMinutes(-10);
            // Compares in UTC, so the answer must hold the very time of the newest stored record.
            Assert.NotNull(core.Ask("ALARMDATA", arg, a => a["Result"][0]["Value"].Any(v => ((DateTimeOffset)v["TriggerTime"]).UtcDateTime == t)));
        }

        [Fact]
        public void MariaDbHoldsTheDayTableAndAlarmTableAndAQueryJoinsTheDays()
        {
            var arg = Query(ArchiveMethod.归档数据查询, "VS");
            // the range crosses midnight: yesterday's and today's day tables are both read
            arg.StartTime = core.Yesterday;
            // Hour groups: the first comes from yesterday's table (11), the last from today's
            // (33).
            arg.Type = TimeType.hour;
            // The null-conditional chain lets the predicate be tried on answers without any Result
            // yet.
            var answer = core.Ask("ARCHIVEDATA", arg, a => (double?)a["Result"]?[0]?["Value"]?.Last()?["MaxValue"] == 33);
            var hours = answer["Result"][0]["Value"];
            Assert.Equal(11, (double)hours.First()["MaxValue"]);
            Assert.Equal(33, (double)hours.Last()["MaxValue"]);

            var today = "VS_" + DateTime.Now.ToString("yyyy_MM_dd") + "_11111111-0000-0000-0000-000000000005";
            // Today's table starts after midnight, so today's values were not written into
            // yesterday's table.
            Assert.True(Convert.ToDateTime(ArchiveFixture.Sql("select min(VTS) from `" + today + "`")[0]) > DateTime.Today);

            // each change of AS is a row, not only the first
            Func<List<string>> alarms = () => ArchiveFixture.Sql("select VMSG from alarmTable where VNAME='AS' order by VTS").Cast<string>().ToList();
            ArchiveFixture.Until(() => alarms().Contains("hot"));
            core.Client.SendAsync("WRITE", new WriteArgument { VariableCode = "V1", VariableValue = "10" }).Wait();
            // A 'cool' row after the 'hot' one shows the second change was stored as a row of its
            // own.
            ArchiveFixture.Until(() => alarms().SkipWhile(m => m != "hot").Contains("cool"));
            // Restores V1 to 77 for the other tests.
            core.Client.SendAsync("WRITE", new WriteArgument { VariableCode = "V1", VariableValue = "77" }).Wait();
            Assert.Contains("cool", alarms().SkipWhile(m => m != "hot"));
        }

        [Fact]
        public void ArchiveDataAnswersTheValuesInTheVariablesOwnMongoDb()
        {
            // Waits up to 30 seconds for VG's value 44 from its own MongoDB.
            Assert.NotNull(core.Ask("ARCHIVEDATA", Query(ArchiveMethod.归档数据查询, "VG"), a => a["Result"][0]["Value"].Any(v => (double?)v["MaxValue"] == 44), 30));
        }

        [Fact]
        public async Task MongoArchiverQueriesEachMonthsCollection()
        {
            // Its own MongoDB server, so the fixture's archive data cannot mix in.
            var server = new MongoServer(0);
            server.Start();
            var url = "mongodb://127.0.0.1:" + server.Port;
            var archiver = new MongoArchiver(url);
            var pk = Guid.NewGuid().ToString();
            var now = DateTime.Now;
            var last = now.AddMonths(-1);
            // Current month: samples 5 and 6 at offsets 0 and 1000 ms from StartTimeStamp.
            await archiver.InsertProtocolRecord(new DequeueArchiveData { PK = pk, StartTimeStamp = new DateTimeOffset(now).ToUnixTimeMilliseconds(), LastTimeStamp = new DateTimeOffset(now).ToUnixTimeMilliseconds() + 1000, Count = 2, Data = { new QueueEntityData(0, 5), new QueueEntityData(1000, 6) } });
            long lastms = new DateTimeOffset(last).ToUnixTimeMilliseconds();
            // One record written directly into the previous month's collection, named year_month.
            await new MongoClient(url).GetDatabase("archive").GetCollection<BsonDocument>(last.Year + "_" + last.Month).InsertOneAsync(new BsonDocument
                { { "PK", pk }, { "Average", 4.0 }, { "Max", 4.0 }, { "Min", 4.0 }, { "StartTimeStamp", lastms }, { "LastTimeStamp", lastms }, { "Count", 1 }, { "Data", new BsonArray { new BsonDocument { { "s", 0 }, { "v", 4.0 } } } } });
            // and one in the first hour of this month
            long firstms = new DateTimeOffset(new DateTime(now.Year, now.Month, 1, 0, 30, 0)).ToUnixTimeMilliseconds();
            await new MongoClient(url).GetDatabase("archive").GetCollection<BsonDocument>(now.Year + "_" + now.Month).InsertOneAsync(new BsonDocument
                { { "PK", pk }, { "Average", 3.0 }, { "Max", 3.0 }, { "Min", 3.0 }, { "StartTimeStamp", firstms }, { "LastTimeStamp", firstms }, { "Count", 1 }, { "Data", new BsonArray { new BsonDocument { { "s", 0 }, { "v", 3.0 } } } } });

            List<SearchArchiveModel> found = null;
            // Retries up to 20 times, 100 ms apart, until three records come back.
            for (int i = 0; i < 20 && (found == null || found.Count < 3); i++, Thread.Sleep(100))
                found = await archiver.SearchProtocol(new List<string> { pk }, last.AddMinutes(-1), now.AddHours(1));
            // The range reaches from a minute before last month's record to an hour ahead, so all
            // four samples, 3, 4, 5 and 6, come back from both collections.
            Assert.Equal(new object[] { 3.0, 4.0, 5.0, 6.0 }, found.SelectMany(f => f.Data).Select(d => Convert.ToDouble(d.v)).OrderBy(v => v).Cast<object>());
        }

        [Fact]
        public void MappedFileQueuesKeepWhatWasQueued()
        {
            // the core's queue: empty, then wrapped round its four slots (three hold data)
            var pk = Guid.NewGuid();
            // The core's queue type, created fresh under a unique name.
            var queue = new Ixvino.IMR.Core.MemoryMappedFileQueues("test-" + pk, FileMode.Create, 1, 4);
            queue.AddQueue(pk);
            Assert.Equal(0, queue.Count(pk));
            Assert.Empty(queue.BatchPeek(pk));
            Assert.Null(queue.Dequeue(pk));
            // Five values into four slots of which three hold data: 1 and 2 are overwritten,
            // leaving 3, 4 and 5.
            for (int i = 1; i <= 5; i++)
                queue.Enqueue(pk, new Ixvino.IMR.Core.QueueDataObject(i, i));
            Assert.Equal(3, queue.Count(pk));
            Assert.Equal(new[] { 3.0, 4.0, 5.0 }, queue.BatchPeek(pk).Select(d => d.Value));

            // the archive's file, started again with fewer variables, still holds the data of one in a higher slot
            Guid a = Guid.NewGuid(), b = Guid.NewGuid();
            // The archive's queue type: a file for a and b, with a value written for b only.
            new global::IMR.Archive.MemoryMappedFileQueues("test-" + a, new List<Guid> { a, b }, 10).Enqueue(b, new global::IMR.Archive.QueueData(DateTimeOffset.Now.ToUnixTimeMilliseconds(), 5f));
            // Opened again with only b, and b's value is still read.
            Assert.Equal(5f, new global::IMR.Archive.MemoryMappedFileQueues("test-" + a, new List<Guid> { b }, 10).GetAllData(b).Data.Single().Value);
            // The queue files lie in the data folder of the current directory.
            foreach (var name in new[] { pk, a })
                File.Delete(Path.Combine("data", "test-" + name + ".data"));
        }

        [Fact]
        public void AccumulatedModeArchivesTheDifferenceToThePreviousValue()
        {
            // Every value is a DOUBLE in the 累计 archive mode.
            PData Value(double v) => new PData { PK = Guid.NewGuid(), FullName = "C", Type = ValueTypeEnum.DOUBLE, SARCHIVEMODE = ArchiveModeEnum.累计, Quality = ReturnQualityEnum.GOOD, Value = v, CalcValue = v };
            var now = DateTime.Now;
            var model = new BatchArchiveModel(Value(10), now);
            model.ChanageWaitDatas(Value(15), now.AddSeconds(1));
            model.ChanageWaitDatas(Value(22), now.AddSeconds(2));
            // 10, 15 and 22 are archived as 10, then 15 − 10 = 5, then 22 − 15 = 7.
            Assert.Equal(new[] { 10.0, 5.0, 7.0 }, model.WaitBatchDatas.Select(d => d["v"].ToDouble()));
            // d is the offset in milliseconds from the model's first time.
            Assert.Equal(new[] { 0L, 1000L, 2000L }, model.WaitBatchDatas.Select(d => d["d"].ToInt64()));
        }
    }
}
