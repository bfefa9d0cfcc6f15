using System;
using System.Collections;
using System.IO;
using Ixvino.IMR.Model;
using Ixvino.IMR.UpperLibrary.Manage;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Ixvino.IMR.Tests
{
    public class WebApiTests
    {
        const string Prefix = "Ixvino.IMR.WebApi";

        // As in run/: Ixvino.IMR.WebApi.dll, config.json and data.sqlite (checked-in schema + seed) in the current folder
        internal static readonly string Dir = MakeData(Path.Combine(AppContext.BaseDirectory, "data.sqlite"));

        /// <summary>A data.sqlite of the checked-in schema and seed, then <paramref name="sql"/> with its values as $0, $1, ...; its folder.</summary>
        internal static string MakeData(string file, string sql = null, params object[] values)
        {
            File.Delete(file);
            using (var conn = new SqliteConnection("Data Source=" + file))
            {
                conn.Open();
                foreach (string text in new[] { File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.sqlite.sql")), File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.sql")), sql })
                {
                    if (text == null) continue;
                    var cmd = conn.CreateCommand();
                    cmd.CommandText = text;
                    for (int i = 0; i < values.Length; i++)
                        cmd.Parameters.AddWithValue("$" + i, values[i]);
                    cmd.ExecuteNonQuery();
                }
            }
            SqliteConnection.ClearAllPools();
            return Path.GetDirectoryName(file);
        }

        static IMRController Controller()
        {
            Directory.SetCurrentDirectory(Dir);
            Manage.Server.spath = Dir;
            return new IMRController();
        }

        static ReturnObject Ret(IActionResult result) => (ReturnObject)((JsonResult)result).Value;

        [Fact]
        public void AuthChecksThePasswordAndAuthTokenAnswersALiveSession()
        {
            var c = Controller();
            Assert.Equal("用户名或密码错误", Ret(c.Auth("admin", "wrong")).Exception.Message);
            var user = (LoginUser)Ret(c.Auth("admin", "admin")).Value;
            Assert.Null(user.User.SPASSWORD);
            Assert.Equal("示例公司", user.Company.SCOMPANYNAME);
            Assert.Single(user.Projects);

            Assert.Equal(user.PK, ((LoginUser)Ret(c.Auth(user.PK.ToString())).Value).PK);
            Assert.Equal("登录已失效", Ret(c.Auth(Guid.NewGuid().ToString())).Exception.Message);
        }

        [Fact]
        public void GetDataCallsTheWebApiForALoggedInSessionOnly()
        {
            var c = Controller();
            var user = (LoginUser)Ret(c.Auth("admin", "admin")).Value;
            var companies = (IList)Ret(c.GetData(user.PK, Prefix, "Company", "GetList", null)).Value;
            Assert.Equal("示例公司", ((KR_COMPANY)companies[0]).SCOMPANYNAME);
            Assert.Equal(404, ((StatusCodeResult)c.GetData(user.PK, Prefix, "Nothing", "GetList", null)).StatusCode);

            c.Logout(user.PK);
            Assert.Equal(401, ((StatusCodeResult)c.GetData(user.PK, Prefix, "Company", "GetList", null)).StatusCode);
        }

        [Fact]
        public void GetDataBySqlQueriesTheCompanysSqliteDatabase()
        {
            var c = Controller();
            var user = (LoginUser)Ret(c.Auth("admin", "admin")).Value;
            var pk = Guid.NewGuid().ToString().ToUpper();
            using (var conn = new SqliteConnection("Data Source=" + Path.Combine(Dir, "data.sqlite")))
            {
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = "INSERT INTO KR_DB (PK, PK_COMPANY, SDBNAME, STYPE, SCONNSTR, SINPUTTIME, DR) VALUES ($pk, $company, 'userdb', 2, '', '2026-01-01', 0)";
                cmd.Parameters.AddWithValue("$pk", pk);
                cmd.Parameters.AddWithValue("$company", user.Company.PK.ToString().ToUpper());
                cmd.ExecuteNonQuery();
            }
            Directory.CreateDirectory(Path.Combine(Dir, "database"));
            using (var conn = new SqliteConnection("Data Source=" + Path.Combine(Dir, "database", pk.ToLower() + ".db")))
            {
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = "CREATE TABLE t (a int, b text); INSERT INTO t VALUES (1, 'x'), (2, 'y')";
                cmd.ExecuteNonQuery();
            }
            SqliteConnection.ClearAllPools();
            var rows = (IList)Ret(c.GetData(user.PK, Prefix, "Database", "GetDataBySQL", "{\"sql\":\"select a, b from t where a > 1\",\"sdbname\":\"USERDB\"}")).Value;
            Assert.Equal("y", (string)((dynamic)rows[0]).b);
        }
    }
}
