using Ixvino.IMR.Model;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace Ixvino.IMR.WebApi
{
    public class Database : BaseApi
    {
        /// <summary>
        /// Returns an unsaved record already stamped with the caller's company and input user and
        /// time; nothing reaches the context until Save.
        /// </summary>
        public KR_DB GetNew()
        {
            var database = new KR_DB();
            database.PK_COMPANY = LoginUser.Company.PK;
            database.SINPUTTIME = DateTime.Now;
            database.SINPUTUSER = LoginUser.User.SLOGINNAME;
            return database;
        }
        public KR_DB GetByPK(Guid pk)
        {
            // Single throws when no live row of this company has the key.
            var o = db.KR_DB.Single(row => row.PK == pk && row.PK_COMPANY == this.LoginUser.Company.PK && !row.DR);

            if (o.STYPE == KR_DB_STYPE.MongoDB)
            {
                o.SCONNSTR = o.SCONNSTR.Replace("mongodb://", "");
            }
            return o;
        }
        public KR_DB Save(KR_DB database)
        {
            var o = db.KR_DB.SingleOrDefault(row => row.PK == database.PK && row.PK_COMPANY == this.LoginUser.Company.PK);

            if (o == null)
            {
                // New MongoDB records are rejected with an exception, so that type can only be set
                // by editing an existing record.
                if (database.STYPE == KR_DB_STYPE.MongoDB)
                {
                    throw new Exception("不支持的数据库类型");
                }

                // Any company key sent by the client is overwritten with the caller's.
                database.PK_COMPANY = this.LoginUser.Company.PK;
                db.KR_DB.Add(database);

                o = database;
            }
            else
            {
                if (database.STYPE == KR_DB_STYPE.MongoDB)
                {
                    o.SDBNAME = database.SDBNAME;
                    o.SMEMO = database.SMEMO;
                    o.STYPE = database.STYPE;
                    o.SCONNSTR = "mongodb://" + database.SCONNSTR;
                    o.SLASTTIME = DateTime.Now;
                    o.SLASTUSER = LoginUser.User.SLOGINNAME;
                }
                else
                {
                    o.SDBNAME = database.SDBNAME;
                    o.SMEMO = database.SMEMO;
                    o.STYPE = database.STYPE;
                    o.SCONNSTR = database.SCONNSTR;
                    o.SLASTTIME = DateTime.Now;
                    o.SLASTUSER = LoginUser.User.SLOGINNAME;
                }
            }

            var result = db.SaveChanges();

            return o;
        }

        public int Delete(Guid PK)
        {
            // Single throws if the key is not in this company; the return value is the SaveChanges
            // count.
            var o = db.KR_DB.Single(row => row.PK == PK && row.PK_COMPANY == this.LoginUser.Company.PK);

            o.DR = true;
            o.SLASTTIME = DateTime.Now;
            o.SLASTUSER = LoginUser.User.SLOGINNAME;

            var result = db.SaveChanges();

            return result;
        }

        public IList GetDataBySQL(string sql, string sdbname)
        {
            IList data = null;
            // The name is matched case-insensitively, and Single throws unless exactly one live
            // record has it.
            var dataRow = db.KR_DB.Single(row => row.PK_COMPANY == this.LoginUser.Company.PK && row.SDBNAME.ToUpper() == sdbname.ToUpper() && !row.DR);

            var connectionString = dataRow.SCONNSTR;
            if (dataRow.STYPE == KR_DB_STYPE.SQLite)
            {
                // SQLite ignores the stored string and uses database/<PK>.db under the working
                // directory; if the file is missing, null is returned before any executor is
                // created.
                var sqlitePath = Path.Combine(Directory.GetCurrentDirectory(), "database", dataRow.PK.ToString() + ".db");
                if (File.Exists(sqlitePath))
                    connectionString = "data source=" + sqlitePath + ";";
                else
                    return null;
            }

            using (var executor = new UserDbExecutor(dataRow.STYPE, connectionString))
            {
                var result = executor.Query(sql, null);
                // ToList reads the rows before the executor is disposed.
                data = result.ToList();
            }

            return data;
        }

        private IDbConnection CreateConnection(KR_DB_STYPE dbtype)
        {
            IDbConnection conn = null;

            // Only MySql yields a connection; any other type returns null.
            switch (dbtype)
            {
                case KR_DB_STYPE.MySql:
                    conn = new MySql.Data.MySqlClient.MySqlConnection();
                    break;
            }

            return conn;
        }
    }
}
