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
        static readonly string dir = MakeData();

        static string MakeData()
        {
            string dir = AppContext.BaseDirectory;
            string file = Path.Combine(dir, "data.sqlite");
            File.Delete(file);
            using (var conn = new SqliteConnection("Data Source=" + file))
            {
                conn.Open();
                foreach (string sql in new[] { "data.sqlite.sql", "seed.sql" })
                {
                    var cmd = conn.CreateCommand();
                    cmd.CommandText = File.ReadAllText(Path.Combine(dir, sql));
                    cmd.ExecuteNonQuery();
                }
            }
            SqliteConnection.ClearAllPools();
            return dir;
        }

        static IMRController Controller()
        {
            Directory.SetCurrentDirectory(dir);
            Manage.Server.spath = dir;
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
    }
}
