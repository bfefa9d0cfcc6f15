/*
 * Opens an Entity Framework Core context on a SQLite file whose path is passed in. The connection
 * string is built from that path when the context is configured.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;

namespace Ixvino.IMR.WebApi
{
    public class UserDbContext:DbContext
    {
        private string sfilename;

        public UserDbContext(string sfilename)
        {
            this.sfilename = sfilename;
        }
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder();
            builder.DataSource = sfilename;
            // Foreign-key enforcement is turned off on this connection.
            builder.ForeignKeys = false;
            SqliteConnection sqliteConnection = new SqliteConnection(builder.ConnectionString);
            optionsBuilder.UseSqlite(sqliteConnection);
        }
    }
}
