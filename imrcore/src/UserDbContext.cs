/*
 * Opens a user database described by a KR_DB row. The constructor loads the row with the matching
 * SDBNAME from the main SQLite file. OnConfiguring then gives the DbExecutor base that row's
 * connection string and connection type.
 */
using System;
using System.Linq;
using Ixvino.IMR.Model;
using System.IO;
using Dapper;
using Microsoft.EntityFrameworkCore;

using Ixvino.IMR.Helper;

namespace Ixvino.IMR
{
    public class UserDbContext : DbExecutor
    {
        private KR_DB dbmodel = null;

        public UserDbContext(string maindbfilepath, string sdbname)
        {
            using (var db = new UpperDbContext(maindbfilepath))
            {
                // Single throws when no row, or more than one row, has this name, so construction
                // fails in either case.
                dbmodel = db.KR_DB.Single(row => row.SDBNAME == sdbname);
            }

        }


        protected override void OnConfiguring(DbExecutorOptions options)
        {
            options.Bufferd = false;
            options.ConnectionString = dbmodel.SCONNSTR;
            if (dbmodel.STYPE == KR_DB_STYPE.SQLite)
            {
                // SQLite databases ignore SCONNSTR and use the file database/<PK>.db under the
                // working directory, e.g. database/abc.db for PK abc; if that file is missing, the
                // connection string is set to empty.
                var sfilename = Path.Combine(Directory.GetCurrentDirectory(), "database", dbmodel.PK+".db");

                if(System.IO.File.Exists(sfilename))
                    options.ConnectionString = "data source=" + sfilename + ";";
                else
                    options.ConnectionString = "";
            }

            // Only MySql and SQLite set ConnectionType, and SQLite does so only when not running
            // on Mono.
            switch (dbmodel.STYPE)
            {
                case KR_DB_STYPE.MySql:
                    options.ConnectionType = typeof(MySql.Data.MySqlClient.MySqlConnection);
                    break;
                case KR_DB_STYPE.SQLite:
                    if (Env.IsRunningOnMono())
                    {
                    }
                    else
                    {
                        options.ConnectionType = typeof(Microsoft.Data.Sqlite.SqliteConnection);
                    }
                    break;
            }


        }
    }
}
