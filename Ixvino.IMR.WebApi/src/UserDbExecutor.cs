/*
 * Configures a DbExecutor for a client database from a database type and a connection string given
 * at construction. OnConfiguring passes the string through and picks the ADO.NET connection class
 * by type.
 */
using System.Data.Common;
using Ixvino.IMR.Model;

namespace Ixvino.IMR.WebApi
{
    /// <summary>
    /// 客户端数据库执行类
    /// </summary>
    public class UserDbExecutor:DbExecutor
    {
        KR_DB_STYPE dbtype;

        string sconnstr;

        public UserDbExecutor(KR_DB_STYPE dbtype, string sconnstr)
        {
            this.dbtype = dbtype;
            this.sconnstr = sconnstr;
        }

        protected override void OnConfiguring(DbExecutorOptions options)
        {
            options.Bufferd = false;
            options.ConnectionString = sconnstr;

            // Types other than MySql and Sqlite leave ConnectionType as the options already hold
            // it.
            switch (this.dbtype)
            {
                //MySql
                case KR_DB_STYPE.MySql:
                    options.ConnectionType = typeof(MySql.Data.MySqlClient.MySqlConnection);
                    break;
                case KR_DB_STYPE.Sqlite:
                    // When running on Mono, the Sqlite case sets no connection class.
                    if(!Env.IsRunningOnMono())
                    {
                        options.ConnectionType = typeof(Microsoft.Data.Sqlite.SqliteConnection);
                    }
                    break;
            }
        }
      
        
    }
}
