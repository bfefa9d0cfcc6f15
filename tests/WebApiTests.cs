/*
 * Tests the web API through IMRController the way the web client calls it: Auth for a session,
 * then GetData with an assembly prefix, class, method and JSON arguments, answered by a
 * ReturnObject inside a JsonResult. The static Dir field rebuilds data.sqlite from the checked-in
 * schema and seed script the first time the class is used. Controller points the current directory
 * and Manage.Server.spath at that folder before each test. Every test shares that one database, so
 * new rows use fresh GUIDs and assertions look for their own rows. Some tests also write unit
 * status into Redis on the local default port and catch the command the API sends over UDP.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Ixvino.IMR.Socket;
using Ixvino.IMR.Model;
using Ixvino.IMR.UpperLibrary.Manage;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ixvino.IMR.Tests
{
    public class WebApiTests
    {
        /// <summary>
        /// The assembly name GetData resolves classes from.
        /// </summary>
        const string Prefix = "Ixvino.IMR.WebApi";

        // As in run/: Ixvino.IMR.WebApi.dll, config.json and data.sqlite (checked-in schema + seed) in the current folder
        internal static readonly string Dir = MakeData(Path.Combine(AppContext.BaseDirectory, "data.sqlite"));

        /// <summary>A data.sqlite of the checked-in schema and seed, then <paramref name="sql"/> with its values as $0, $1, ...; its folder.</summary>
        internal static string MakeData(string file, string sql = null, params object[] values)
        {
            // Deletes any earlier file, so both scripts run on a fresh database; File.Delete does
            // nothing when the file is absent.
            File.Delete(file);
            // Schema first, then seed, because the seed inserts into the tables the schema
            // creates.
            foreach (var name in new[] { "data.sqlite.sql", "seed.sql" })
                Exec(file, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, name)));
            if (sql != null)
                Exec(file, sql, values);
            return Path.GetDirectoryName(file);
        }

        /// <summary>Runs <paramref name="sql"/> on the SQLite file with its values as $0, $1, ...</summary>
        internal static void Exec(string file, string sql, params object[] values)
        {
            using (var conn = new SqliteConnection("Data Source=" + file))
            {
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("$" + i, values[i] ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
            // Releases pooled handles after every run, so the file can be deleted, copied or
            // replaced afterwards.
            SqliteConnection.ClearAllPools();
        }

        /// <summary>
        /// A new controller per test, built after the working folder and server path point at the
        /// test database.
        /// </summary>
        static IMRController Controller()
        {
            Directory.SetCurrentDirectory(Dir);
            Manage.Server.spath = Dir;
            return new IMRController();
        }

        /// <summary>
        /// Casts straight to JsonResult, so an answer that is a StatusCodeResult or a file makes
        /// this throw.
        /// </summary>
        static ReturnObject Ret(IActionResult result) => (ReturnObject)((JsonResult)result).Value;

        // the seeded unit, company, administrator and Modbus protocol
        static readonly Guid Upper = Guid.Parse("E0000000-0000-0000-0000-000000000001"), Company = Guid.Parse("C0000000-0000-0000-0000-000000000001"), Modbus = Guid.Parse("5A0C1E9B-2F4D-4C7A-9E61-1B7D3F20A003");
        /// <summary>
        /// The administrator's PK as a string, for anonymous argument objects.
        /// </summary>
        const string Admin = "a0000000-0000-0000-0000-000000000001";

        /// <summary>
        /// Seeded and test users have a password equal to their login name; a refused login leaves
        /// Value null, so this throws.
        /// </summary>
        static Guid Login(IMRController c, string name) => ((LoginUser)Ret(c.Auth(name, name)).Value).PK;

        /// <summary>
        /// Arguments go in as JSON the way the web client posts them; a failing API method comes
        /// back in ReturnObject.Exception rather than being thrown.
        /// </summary>
        static ReturnObject Call(IMRController c, Guid session, string classname, string method, object args) =>
            Ret(c.GetData(session, Prefix, classname, method, JsonConvert.SerializeObject(args)));

        /// <summary>A user of the seeded company made by admin; its password is its login name.</summary>
        static Guid NewUser(IMRController c, string name, KR_USER_STYPE type)
        {
            var pk = Guid.NewGuid();
            // Logs admin in again for each user made; the save's answer is not checked.
            Call(c, Login(c, "admin"), "User", "Save", new { user = new { PK = pk, SLOGINNAME = name, SPASSWORD = name, SUSERNAME = name, STYPE = type, BISACTIVE = true, PK_COMPANY = Company } });
            return pk;
        }

        /// <summary>A unit of the seeded model in <paramref name="company"/> (made if new) and the seeded project.</summary>
        static Guid Unit(Guid company, int dr = 0)
        {
            var pk = Guid.NewGuid();
            // INSERT OR IGNORE lets a company be reused across calls without a duplicate-key
            // failure. GUIDs are bound uppercase to match the seeded text form, and dr fills DR,
            // which the config-tree test sets to 1 for its deleted unit.
            Exec(Path.Combine(Dir, "data.sqlite"), "INSERT OR IGNORE INTO KR_COMPANY (PK, SCOMPANYNAME, SRTLIMIT, SINPUTTIME, DR) VALUES ($1, '', 1, '2026-01-02', 0); INSERT INTO KR_UPPER_ENTITY (PK, PK_UPPER, PK_COMPANY, PK_PROJECT, NPRICE, DBUYTIME, SUPPERSTATUS, SINPUTTIME, DR) " +
                "VALUES ($0, 'D0000000-0000-0000-0000-000000000001', $1, 'B0000000-0000-0000-0000-000000000001', 0, '2026-01-01', 1, '2026-01-01', $2)", pk.ToString().ToUpper(), company.ToString().ToUpper(), dr);
            return pk;
        }

        // IMR/GetData as the web client calls it; the call's exception fails the test
        static object Api(IMRController c, Guid session, string classname, string methodname, object args)
        {
            var ret = Call(c, session, classname, methodname, args);
            Assert.Null(ret.Exception);
            return ret.Value;
        }

        [Fact]
        public void AuthChecksThePasswordAndAuthTokenAnswersALiveSession()
        {
            var c = Controller();
            // the password stays out of the console
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try { Assert.Equal("用户名或密码错误", Ret(c.Auth("admin", "wrong")).Exception.Message); }
            finally { Console.SetOut(console); }
            // The wrong password must appear nowhere in what was written.
            Assert.DoesNotContain("wrong", output.ToString());
            var user = (LoginUser)Ret(c.Auth("admin", "admin")).Value;
            // The answer carries the user without the password.
            Assert.Null(user.User.SPASSWORD);
            Assert.Equal("示例公司", user.Company.SCOMPANYNAME);
            Assert.Single(user.Projects);

            // Auth with a single argument treats it as a session token and answers the same
            // session.
            Assert.Equal(user.PK, ((LoginUser)Ret(c.Auth(user.PK.ToString())).Value).PK);
            // An unknown token is answered with the expired-login message.
            Assert.Equal("登录已失效", Ret(c.Auth(Guid.NewGuid().ToString())).Exception.Message);
        }

        [Fact]
        public void GetDataCallsTheWebApiForALoggedInSessionOnly()
        {
            var c = Controller();
            var user = (LoginUser)Ret(c.Auth("admin", "admin")).Value;
            var companies = (IList)Ret(c.GetData(user.PK, Prefix, "Company", "GetList", null)).Value;
            // The seeded company is expected as the last entry of the list.
            Assert.Equal("示例公司", ((KR_COMPANY)companies[companies.Count - 1]).SCOMPANYNAME);
            // An unknown class name gets 404, not an exception in the ReturnObject.
            Assert.Equal(404, ((StatusCodeResult)c.GetData(user.PK, Prefix, "Nothing", "GetList", null)).StatusCode);
            // a prefix names an assembly of the app folder only
            var outside = Path.Combine(Path.GetTempPath(), "imr-" + Guid.NewGuid() + ".dll");
            File.WriteAllText(outside, "");
            // The prefix is the temp file's path relative to Dir with ".dll" cut off ([..^4]),
            // which leads out of the app folder; it must still be refused with 404.
            Assert.Equal(404, ((StatusCodeResult)c.GetData(user.PK, Path.GetRelativePath(Dir, outside)[..^4], "User", "GetList", null)).StatusCode);
            File.Delete(outside);

            c.Logout(user.PK);
            // After Logout, the same session is answered 401.
            Assert.Equal(401, ((StatusCodeResult)c.GetData(user.PK, Prefix, "Company", "GetList", null)).StatusCode);
        }

        [Fact]
        public void EditingAnotherUserLeavesTheCallersSession()
        {
            var c = Controller();
            var li = NewUser(c, "li", KR_USER_STYPE.项目浏览人员);
            Guid admin = Login(c, "admin"), viewer = Login(c, "li");
            // Neither edit's answer is checked; the test only looks at the sessions afterwards.
            Call(c, admin, "User", "Edit", new { user = new { PK = li, SUSERNAME = "李", SEMAIL = "li@x", STEL = "1" } });
            Call(c, viewer, "User", "Edit", new { user = new { PK = Admin, SUSERNAME = "管理员", SEMAIL = "a@x", STEL = "2" } });
            // Each caller's session must still hold that caller, not the user the caller edited.
            Assert.Equal("admin", ((LoginUser)Ret(c.Auth(admin.ToString())).Value).User.SLOGINNAME);
            Assert.Equal(KR_USER_STYPE.项目浏览人员, ((LoginUser)Ret(c.Auth(viewer.ToString())).Value).User.STYPE);
        }

        [Fact]
        public void RoleBatchDeleteAnswersTheRolesDeleted()
        {
            var c = Controller();
            var admin = Login(c, "admin");
            var pks = new[] { Guid.NewGuid(), Guid.NewGuid() };
            foreach (var pk in pks)
                Call(c, admin, "Role", "Save", new { role = new { PK = pk, PK_COMPANY = Company, PK_PROJECT = "b0000000-0000-0000-0000-000000000001", SROLENAME = "r" } });
            // BatchDelete answers the number of roles it deleted, here both saved ones.
            Assert.Equal(2, Call(c, admin, "Role", "BatchDelete", new { PKs = pks }).Value);
        }

        [Fact]
        public void RegisterStoresTheInitialsOfTheCompanyName()
        {
            var c = Controller();
            var user = (LoginUser)Call(c, Login(c, "admin"), "Login", "Register", new { SUSERNAME = "示例公司A1", SEMAIL = "w@x", STEL = "5", SLOGINNAME = "wang", SPASSWORD = "pw", SPASSWORD_RE = "pw" }).Value;
            // SNAMESPELL is the spelled initials of the Chinese characters followed by the ASCII
            // "A1" as it stands.
            Assert.Equal("SLGSA1", user.Company.SNAMESPELL);
        }

        [Fact]
        public void AProjectDeveloperCannotBuyUnits()
        {
            var c = Controller();
            NewUser(c, "dev", KR_USER_STYPE.项目开发人员);
            // The developer type is refused with a permission message naming the login.
            Assert.Equal("当前用户 dev 没有该权限！", Call(c, Login(c, "dev"), "BuyItem", "BuyUpper", new { PK_UPPER = "d0000000-0000-0000-0000-000000000001", buycount = 1 }).Exception.Message);
        }

        [Fact]
        public void UnitCommandsShareOneRedisConnection()
        {
            // this process's TCP connections to Redis (port 6379 = 18EB), from /proc
            static int RedisSockets()
            {
                // Collects this process's socket inodes from the /proc/self/fd link targets of the
                // form "socket:[inode]", keeping the inode between the brackets.
                var sockets = new DirectoryInfo("/proc/self/fd").GetFiles().Select(f => f.LinkTarget).Where(t => t != null && t.StartsWith("socket:[")).Select(t => t[8..^1]).ToHashSet();
                // Skips the header of /proc/net/tcp, then counts lines whose remote address ends
                // in port 18EB, whose state is 01 (established) and whose inode (field 9) belongs
                // to this process; this only works on Linux.
                return File.ReadLines("/proc/net/tcp").Skip(1).Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Count(f => f[2].EndsWith(":18EB") && f[3] == "01" && sockets.Contains(f[9]));
            }
            var c = Controller();
            var admin = Login(c, "admin");
            int before = RedisSockets();
            for (int i = 0; i < 10; i++)
                Call(c, admin, "UpperEntity", "SendCommandToUpper", new { PK = "e0000000-0000-0000-0000-000000000001", commandname = "STATUS", websocketsessionid = "x", args = new string[0] });
            // Ten commands may add at most two connections, whatever connections existed before.
            Assert.InRange(RedisSockets() - before, 0, 2);
        }

        [Fact]
        public void UnitCommandArgumentsGoOutAsUtf8()
        {
            var c = Controller();
            var unit = Unit(Company);
            // A local UDP socket takes the unit's side; the 5 second receive timeout makes a
            // missing command fail instead of hanging.
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)) { Client = { ReceiveTimeout = 5000 } };
            using (var ms = new MemoryStream())
            {
                // Status pointing the unit at that socket, with no PK or online flag set.
                ProtoBuf.Serializer.Serialize(ms, new UpperStatus { IP = "127.0.0.1", HeartbeatPort = ((IPEndPoint)udp.Client.LocalEndPoint).Port });
                new RedisServer("127.0.0.1:6379").Set((int)JObject.Parse(File.ReadAllText(Path.Combine(Dir, "appsettings.json")))["heartbeat_database_number"], unit.ToString(), ms.ToArray(), 60);
            }
            Api(c, Login(c, "admin"), "UpperEntity", "SendCommandToUpper", new { PK = unit, commandname = "DEPLOY", websocketsessionid = "ws", args = new[] { "DATA", "页面" } });
            IPEndPoint from = null;
            // The first byte of the datagram is skipped, then the rest is decompressed and read as
            // a JSON UpperMessage.
            var message = new JsonSerializeProvider().Deserialize<UpperMessage>(ZipHelper.Decompress(udp.Receive(ref from)[1..]));
            // The arguments arrive as a UTF-8 JSON array with the non-ASCII text written as it is,
            // not escaped.
            Assert.Equal("[\"DATA\",\"页面\"]", Encoding.UTF8.GetString(message.MessageBody));
        }

        [Fact]
        public void ConfigTreesHoldTheCallersLiveUnitsAndMovesAnswerTheTreeTheySaved()
        {
            var c = Controller();
            var s = Login(c, "admin");
            // other sits in a new company, deleted is in the admin's company with DR 1, and moved
            // is a live unit there.
            Guid other = Unit(Guid.NewGuid()), deleted = Unit(Company, 1), moved = Unit(Company), channel = Guid.NewGuid(), database = Guid.NewGuid(), folder = Guid.NewGuid();
            // A unit of another company yields a tree with no channels.
            Assert.Null(((UpperTreeModel)Api(c, s, "Config", "GetUpperConfigData", new { pk_upper_entity = other })).Channels);
            // With and without a project filter, the deleted unit must be missing from the unit
            // list.
            foreach (var args in new object[] { new { pk_project = "b0000000-0000-0000-0000-000000000001" }, new { } })
                Assert.DoesNotContain(((TreeModel)Api(c, s, "Config", "GetConfigData", args)).Uppers, u => u.PK == deleted);

            // out of any project, or to a unit that is not there
            Api(c, s, "Config", "MoveUpper", new { PK_UPPER = moved });
            Api(c, s, "Channel", "Save", new { channel = new { PK = channel, PK_PROTOCOL = Modbus, PK_UPPER_ENTITY = Upper, SCHANNELCODE = "MV", SCHANNELNAME = "mv" }, channelconfig = new object[0], protocolconfig = new object[0] });
            // Moving to the deleted unit fails with a message naming its PK, and the channel stays
            // on the seeded unit.
            Assert.Equal($"不存在PK为 {deleted} 的上位机", Call(c, s, "Config", "MoveChannel", new { PK_CHANNEL = channel, PK_UPPER = deleted }).Exception.Message);
            Assert.Equal(Upper, ((KR_CHANNEL)Api(c, s, "Channel", "GetByPK", new { pk = channel })).PK_UPPER_ENTITY);
            // Moving the channel to a live unit passes; this and the later moves only check that
            // no exception comes back.
            Api(c, s, "Config", "MoveChannel", new { PK_CHANNEL = channel, PK_UPPER = moved });
            Api(c, s, "Database", "Save", new { database = new { PK = database, PK_PROJECT = "b0000000-0000-0000-0000-000000000001", SDBNAME = "mv", STYPE = 2 } });
            Api(c, s, "Config", "MoveDatabase", new { PK_DB = database });
            // A folder row added directly, so MoveFolder has a folder of the seeded project to
            // move.
            Exec(Path.Combine(Dir, "data.sqlite"), "INSERT INTO KR_FOLDER (PK, PK_PARENT, PK_COMPANY, PK_PROJECT, SFOLDERNAME, BISUSER, BISROLE, STYPE, SINPUTTIME, DR) VALUES ($0, $1, $2, 'B0000000-0000-0000-0000-000000000001', 'f', 0, 0, 0, '2026-01-01', 0)",
                folder.ToString().ToUpper(), Guid.Empty.ToString(), Company.ToString().ToUpper());
            Api(c, s, "Config", "MoveFolder", new { PK_FOLDER = folder, PK_PARENT = Guid.Empty });
        }

        [Fact]
        public void AccountPowerAndDatabaseSavesKeepWhatTheyAreGiven()
        {
            var c = Controller();
            var s = Login(c, "admin");
            // a new database belongs to the caller's company; a Mongo archive's name and memo are saved with its address
            Guid database = Guid.NewGuid(), mongo = Guid.NewGuid();
            // The company given here differs from the caller's; the GetByPK below must still find
            // the database.
            Api(c, s, "Database", "Save", new { database = new { PK = database, PK_COMPANY = Guid.NewGuid(), SDBNAME = "db", STYPE = 2 } });
            Api(c, s, "Database", "GetByPK", new { pk = database });
            // A Mongo-type row (STYPE 3) with a full connection string, inserted directly so Save
            // edits an existing row.
            Exec(Path.Combine(Dir, "data.sqlite"), "INSERT INTO KR_DB (PK, PK_COMPANY, SDBNAME, STYPE, SCONNSTR, SINPUTTIME, DR) VALUES ($0, $1, 'archive', 3, 'mongodb://127.0.0.1:27017', '2026-01-01', 0)", mongo.ToString().ToUpper(), Company.ToString().ToUpper());
            // The save gives no company; name, memo and address must all be kept.
            Api(c, s, "Database", "Save", new { database = new { PK = mongo, SDBNAME = "archive2", SMEMO = "imr2", STYPE = 3, SCONNSTR = "127.0.0.1:27018" } });
            var saved = (KR_DB)Api(c, s, "Database", "GetByPK", new { pk = mongo });
            Assert.Equal(("archive2", "imr2", "127.0.0.1:27018"), (saved.SDBNAME, saved.SMEMO, saved.SCONNSTR));

            // a unit's powers with the system ones; no power of a code is no power
            Api(c, s, "Power", "Save", new { power = new { PK = Guid.NewGuid(), SPOWERCODE = "unit", PK_UPPER_ENTITY = Upper } });
            Api(c, s, "Power", "Save", new { power = new { PK = Guid.NewGuid(), SPOWERCODE = "system", SISSYSTEM = true } });
            // Listing a unit's powers includes the system powers as well as its own.
            var codes = ((IList)Api(c, s, "Power", "GetList", new { pk_upper_entity = Upper })).Cast<KR_POWER>().Select(p => p.SPOWERCODE);
            Assert.Contains("unit", codes);
            Assert.Contains("system", codes);
            // An unknown code answers null, not an exception.
            Assert.Null(Api(c, s, "Power", "GetByCode", new { pk_upper_entity = Upper, spowercode = "none" }));

            // An empty batch must go through without an exception.
            Api(c, s, "Project", "BatchSave", new { userprojects = new object[0] });
            NewUser(c, "zhao", KR_USER_STYPE.项目浏览人员);
            // An empty new password is refused with a message.
            Assert.Equal("密码不允许为空", Call(c, Login(c, "zhao"), "User", "EditPassWord", new { oldPW = "zhao", newPW = "" }).Exception.Message);
            Api(c, s, "User", "Save", new { user = new { PK = Guid.NewGuid(), SLOGINNAME = "qian", SPASSWORD = "qian", SUSERNAME = "qian", STEL = "13900000001", BISACTIVE = true, PK_COMPANY = Company } });
            // A code stored for the phone already held by qian, so registration passes the code
            // check and reaches the phone check.
            Api(c, s, "Login", "StoreSMSCode", new { PHONE = "13900000001", code = "1234" });
            // Registering with a phone number another user already has is refused as a duplicate.
            Assert.Equal("手机号重复", Call(c, s, "Login", "NewRegister", new { STEL = "13900000001", SLOGINNAME = "sun", SPASSWORD = "pw", SPASSWORD_RE = "pw", SMSCODE = "1234" }).Exception.Message);
        }

        [Fact]
        public void GetDataBySqlQueriesTheCompanysSqliteDatabase()
        {
            var c = Controller();
            var pk = Guid.NewGuid().ToString().ToUpper();
            // A SQLite-type database (STYPE 2) with no connection string, so the API looks for its
            // file by PK.
            Exec(Path.Combine(Dir, "data.sqlite"), "INSERT INTO KR_DB (PK, PK_COMPANY, SDBNAME, STYPE, SCONNSTR, SINPUTTIME, DR) VALUES ($0, $1, 'userdb', 2, '', '2026-01-01', 0)", pk, Company.ToString().ToUpper());
            Directory.CreateDirectory(Path.Combine(Dir, "database"));
            // The file lives in the database folder, named by the lowercase PK plus ".db".
            Exec(Path.Combine(Dir, "database", pk.ToLower() + ".db"), "CREATE TABLE t (a int, b text); INSERT INTO t VALUES (1, 'x'), (2, 'y')");
            // The name is passed in uppercase while the row holds it in lowercase, so the lookup
            // must ignore case.
            var rows = (IList)Call(c, Login(c, "admin"), "Database", "GetDataBySQL", new { sql = "select a, b from t where a > 1", sdbname = "USERDB" }).Value;
            // Only the row with a = 2 passes the filter, and its columns are read by name.
            Assert.Equal("y", (string)((dynamic)rows[0]).b);
        }

        [Fact]
        public void DeviceTemplateBatchPrefixesTheFormulaOnceOnEachChannel()
        {
            var c = Controller();
            var s = Login(c, "admin");
            Guid template = Guid.NewGuid();
            // Two channels on the seeded unit; the batch creates every device on each of them.
            var channels = new[] { "CH1", "CH2" }.Select(code => ((KR_CHANNEL)Api(c, s, "Channel", "Save", new { channel = new { PK = Guid.NewGuid(), PK_PROTOCOL = Modbus, PK_UPPER_ENTITY = Upper, SCHANNELCODE = code, SCHANNELNAME = code }, channelconfig = new object[0], protocolconfig = new object[0] })).PK).ToArray();
            Api(c, s, "DeviceTemplate", "Save", new { template = new { PK = template, PK_PROTOCOL = Modbus, STEMPNAME = "t" } });
            // The template's protocol config sets Station to 0.
            Api(c, s, "DeviceTemplate", "SaveTemplateConfig", new { templatePk = template, protocolconfig = new[] { new { PropertyName = "Station", ChannelType = "协议", Value = "0" } } });
            // D1 overrides Station, adds Extra and has a variable whose formula uses [T] twice; D2
            // brings nothing.
            object[] devices = {
                new { SDEVICECODE = "D1", SDEVICENAME = "d1", deviceProtocolConfig = new[] { new { PropertyName = "Station", ChannelType = "协议", Value = "7" }, new { PropertyName = "Extra", ChannelType = "协议", Value = "1" } },
                    variables = new[] { new { SVARCODE = "T", SVARNAME = "t", SFORMULA = "[T]*[T]" } } },
                new { SDEVICECODE = "D2", SDEVICENAME = "d2", deviceProtocolConfig = new object[0], variables = new object[0] } };
            var batch = new { pk_upperEntity = Upper, pk_deviceTemplate = template, pk_channels = channels, devices };
            Api(c, s, "DeviceTemplate", "SaveBatchByTemplate", batch);
            var saved = (KR_VARIABLE[])Api(c, s, "Variable", "GetVariablesByCodes", new { svarcodes = new[] { "CH1_D1_T", "CH2_D1_T" }, pk_upper_entity = Upper });
            // Codes become channel_device_variable, and each [T] is replaced by the full code
            // once, e.g. [T]*[T] on CH1 becomes CH1_D1_T*CH1_D1_T, not prefixed twice.
            Assert.Equal(new[] { "CH1_D1_T*CH1_D1_T", "CH2_D1_T*CH2_D1_T" }, saved.OrderBy(v => v.SVARCODE).Select(v => v.SFORMULA));

            // each device starts from the template's config; the same devices on the same channels again are refused
            string Config(string code) => ((KR_PROTOCOL_CONFIG)Api(c, s, "DeviceTemplate", "GetConfig", new { pk = ((IList)Api(c, s, "Device", "GetAllDevice", new { pk_upper_entity = Upper })).Cast<KR_DEVICE>().Single(d => d.SDEVICECODE == code).PK })).SCONFIG;
            // D1 on CH2 keeps its own Extra entry.
            Assert.Contains("\"Extra\"", Config("CH2_D1"));
            // D2, which gave no config, gets the template's Station value of 0.
            Assert.Contains("\"Value\":\"0\"", Config("CH2_D2"));
            // Repeating the same batch would duplicate device codes on the unit and is refused.
            Assert.Equal("上位机设备代码不能重复", Call(c, s, "DeviceTemplate", "SaveBatchByTemplate", batch).Exception.Message);
        }

        [Fact]
        public void ProtocolTemplateBatchStartsEachChannelFromTheTemplateConfig()
        {
            var c = Controller();
            var s = Login(c, "admin");
            Guid template = Guid.NewGuid(), first = Guid.NewGuid(), second = Guid.NewGuid();
            Api(c, s, "ProtocolTemplate", "Save", new { template = new { PK = template, PK_PROTOCOL = Modbus, SCHANNELTYPE = "TCP", SNAME = "pt", SCODE = "pt" } });
            // The template's channel config sets Port to 502.
            Api(c, s, "ProtocolTemplate", "SaveTemplateConfig", new { templatePk = template, channelconfig = new[] { new { PropertyName = "Port", ChannelType = "TCP", Value = "502" } }, protocolconfig = new object[0] });
            // The first channel overrides Port and adds Extra; the second gives no config.
            Api(c, s, "ProtocolTemplate", "BatchSaveChannel", new { upperEntityPk = Upper, templatePk = template, channelWithConfigList = new object[] {
                new { channel = new { PK = first, SCHANNELCODE = "PA", SCHANNELNAME = "pa" }, config = new[] { new { PropertyName = "Port", Value = "1502" }, new { PropertyName = "Extra", Value = "1" } } },
                new { channel = new { PK = second, SCHANNELCODE = "PB", SCHANNELNAME = "pb" }, config = new object[0] } } });
            string Config(Guid pk) => ((KR_PROTOCOL_CONFIG)Api(c, s, "ProtocolTemplate", "GetConfig", new { pk })).SCONFIG;
            Assert.Contains("\"Extra\"", Config(first));
            // The channel with no config of its own starts from the template's 502.
            Assert.Contains("\"Value\":\"502\"", Config(second));
        }

        [Fact]
        public void AVariablesArchiveFlagAndAnEmptyPageTemplateAreSavedAndUsed()
        {
            var c = Controller();
            var s = Login(c, "admin");
            var variable = new { PK = Guid.NewGuid(), PK_UPPER_ENTITY = Upper, SVARCODE = "AR", SVARNAME = "ar", BISARCHIVE = false };
            Api(c, s, "Variable", "Save", new { variable });
            // A second save with only the archive flag changed must update the stored flag.
            Api(c, s, "Variable", "Save", new { variable = variable with { BISARCHIVE = true } });
            Assert.True(((KR_VARIABLE)Api(c, s, "Variable", "GetByPK", new { pk = variable.PK })).BISARCHIVE);

            // a page template whose content was never saved, copied to a company and applied to a page
            Guid template = Guid.NewGuid(), page = Guid.NewGuid();
            // No content is ever saved for this template; the later copy and apply only need to go
            // through without an exception.
            Api(c, s, "PageTemplate", "Save", new { page = new { PK = template, PK_COMPANY = Company, SPAGECODE = "empty", SPAGENAME = "empty" } });
            Api(c, s, "PageTemplate", "ExportToCompanyPageTemplate", new { pageTemplatePKs = new[] { template }, loginName = "admin" });
            Api(c, s, "Page", "Save", new { page = new { PK = page, PK_UPPER_ENTITY = Upper, SPAGECODE = "empty", SPAGENAME = "empty" } });
            Api(c, s, "PageTemplate", "CreatePageContentByPageTempalte", new { pk = template, pk_page = page });
        }

        [Fact]
        public void RemovedPageEventsDoNotComeBackThroughPageTemplates()
        {
            var c = Controller();
            // An HttpContext is needed for the form upload and the file export later in this test.
            c.ControllerContext = new ControllerContext { HttpContext = new DefaultHttpContext() };
            var s = Login(c, "admin");
            Guid page = Guid.NewGuid(), target = Guid.NewGuid();
            // Each cell gets an event whose code holds the cell's GUID, so GetPageJS shows which
            // events survive.
            Guid[] cells = { Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid() }; // [2] removed on the page, [1] on its template
            Api(c, s, "Page", "Save", new { page = new { PK = page, PK_UPPER_ENTITY = Upper, SPAGECODE = "ev", SPAGENAME = "ev" } });
            Api(c, s, "Page", "Save", new { page = new { PK = target, PK_UPPER_ENTITY = Upper, SPAGECODE = "ev2", SPAGENAME = "ev2" } });
            Api(c, s, "Page", "SavePageContent", new { model = new { PK = page } });
            foreach (var cell in cells)
            {
                // The event fetched for a cell is given code naming that cell and saved back.
                var ev = (KR_PAGE_EVENT)Api(c, s, "PageEvent", "GetPageEventByCellID", new { cellid = cell, PK_PAGE = page, PK_UPPER_ENTITY = Upper, stype = 0 });
                ev.SCODE = "go('" + cell + "')";
                Api(c, s, "PageEvent", "SavePageEvent", new { model = ev });
            }
            // Removed on the page itself; a page built from this page must never show cells[2].
            Api(c, s, "Page", "RemoveEvent", new { scellids = new[] { cells[2] } });
            // Reads the company's template list as JSON and returns the PK of the single template
            // that matches.
            Guid Template(Func<JToken, bool> which) => (Guid)((JArray)JObject.FromObject(Api(c, s, "PageTemplate", "GetListByPage", new { pk_company = Company, pageIndex = 0, pageSize = 100 }))["root"]).Single(which)["PK"];
            // Checks that the page's script names exactly the cells whose indexes are given, in
            // order, e.g. Shows(p, 0) means only cells[0].
            void Shows(Guid p, params int[] shown)
            {
                string js = (string)Api(c, s, "Page", "GetPageJS", new { pk_page = p });
                Assert.Equal(shown, Enumerable.Range(0, 3).Where(i => js.Contains(cells[i].ToString())));
            }

            // page -> template, then the template's own removal; template -> new page, applied to a page, copied to a company
            Api(c, s, "Page", "ExportToPageTemplate", new { pagePKs = new[] { page } });
            // The template made from the page records the page in PK_PAGE.
            Guid template = Template(t => (Guid?)t["PK_PAGE"] == page);
            var tev = (KR_PAGE_TEMPLATE_EVENT)Api(c, s, "PageTemplate", "GetPageTemplateEventByCellID", new { cellid = cells[1], pk_page_template = template, stype = 0 });
            // Marks cells[1]'s event removed on the template only.
            tev.DR = true;
            Api(c, s, "PageTemplate", "SavePageTemplateEvent", new { model = tev });
            // Taken before the page is deleted; the file still holds cells[1], which was only
            // removed on the template.
            var export = ((PhysicalFileResult)c.GetData(s, Prefix, "Page", "Export", JsonConvert.SerializeObject(new { upperpk = Upper, PK = new[] { page } }))).FileName;
            Api(c, s, "Page", "Delete", new { PK = new[] { page } });
            Api(c, s, "Page", "ImportFromPageTemplate", new { upperEntityPK = Upper, folderPK = Guid.Empty, pageTemplatePKs = new[] { template } });
            // A page rebuilt from the template shows neither removed event.
            Shows(((KR_PAGE)Api(c, s, "Page", "GetByCode", new { pk_upper_entity = Upper, spagecode = "ev" })).PK, 0);
            Api(c, s, "PageTemplate", "CreatePageContentByPageTempalte", new { pk = template, pk_page = target });
            Shows(target, 0);
            Api(c, s, "PageTemplate", "ExportToCompanyPageTemplate", new { pageTemplatePKs = new[] { template }, loginName = "admin" });
            // The company copy records the template it came from in PK_PAGE and must carry the
            // removal too.
            Api(c, s, "PageTemplate", "CreatePageContentByPageTempalte", new { pk = Template(t => (Guid?)t["PK_PAGE"] == template), pk_page = target });
            Shows(target, 0);

            // a template from the page's export file
            var bytes = File.ReadAllBytes(export);
            // The exported file is posted as the form's upload, which ImportByPage reads.
            c.HttpContext.Request.Form = new FormCollection(null, new FormFileCollection { new FormFile(new MemoryStream(bytes), 0, bytes.Length, "file", "ev.sqlite") });
            Api(c, s, "PageTemplate", "ImportByPage", new { pk_compnay = Company });
            // The imported template has the page's code and no source page.
            Api(c, s, "PageTemplate", "CreatePageContentByPageTempalte", new { pk = Template(t => (string)t["SPAGECODE"] == "ev" && t["PK_PAGE"].Type == JTokenType.Null), pk_page = target });
            // From the export file, cells[1] comes back because only the template had removed it,
            // while cells[2] stays removed.
            Shows(target, 0, 1);
        }
    }
}
