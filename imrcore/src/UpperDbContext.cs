/*
 * Entity Framework Core context over one SQLite file, exposing a DbSet for each model table. It
 * also carries a once-per-process registration of GuidTypeHandler with Dapper, guarded by a static
 * flag. The connection is built from the stored path when EF Core configures the context, not in
 * the constructor.
 */
using System.Data.Common;
using Dapper;
using Ixvino.IMR.Model;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Ixvino.IMR
{
    public class UpperDbContext : DbContext
    {
        /// <summary>
        /// Public setter: setting it true before InitMapper runs skips the registration.
        /// </summary>
        public static bool IsInitMapper { get; set; }
        public static void InitMapper()
        {
            if (!IsInitMapper)
            {
                // SqlMapper type handlers are global, so this affects every Dapper query in the
                // process.
                SqlMapper.AddTypeHandler(new GuidTypeHandler());
                IsInitMapper = true;
            }
        }
        public UpperDbContext(string sfilename)
        {
            this.sfilename = sfilename;
        }
        private string sfilename;
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // ForeignKeys = false switches off SQLite foreign-key enforcement on this connection.
            var connectionStringBuilder = new SqliteConnectionStringBuilder { DataSource = sfilename, ForeignKeys = false };
            var connection = new SqliteConnection(connectionStringBuilder.ConnectionString);
            optionsBuilder.UseSqlite(connection);
        }
        #region 上位机模型
        /// <summary>
        /// By convention EF Core maps each DbSet to a table named after the property, so renaming
        /// one changes the table it reads.
        /// </summary>
        public DbSet<KR_COMPANY> KR_COMPANY { get; set; }
        public DbSet<KR_USER> KR_USER { get; set; }
        public DbSet<KR_ROLE> KR_ROLE { get; set; }
        public DbSet<KR_PROJECT> KR_PROJECT { get; set; }
        public DbSet<KR_USER_PROJECT> KR_USER_PROJECT { get; set; }
        public DbSet<KR_UPPER> KR_UPPER { get; set; }
        public DbSet<KR_UPPER_ENTITY> KR_UPPER_ENTITY { get; set; }
        public DbSet<KR_FOLDER> KR_FOLDER { get; set; }
        public DbSet<KR_CHANNEL> KR_CHANNEL { get; set; }
        public DbSet<KR_DEVICE> KR_DEVICE { get; set; }
        public DbSet<KR_USER_ROLE> KR_USER_ROLE { get; set; }
        public DbSet<KR_VARIABLE> KR_VARIABLE { get; set; }
        public DbSet<KR_PROTOCOL> KR_PROTOCOL { get; set; }
        public DbSet<KR_PROTOCOL_CONFIG> KR_PROTOCOL_CONFIG { get; set; }
        public DbSet<KR_PAGE> KR_PAGE { get; set; }
        public DbSet<KR_PAGE_CONTENT> KR_PAGE_CONTENT { get; set; }

        public DbSet<KR_PAGE_EVENT> KR_PAGE_EVENT { get; set; }

        public DbSet<KR_DB> KR_DB { get; set; }

        public DbSet<KR_PROG> KR_PROG { get; set; }
        public DbSet<KR_PROG_CODE> KR_PROG_CODE { get; set; }

        public DbSet<KR_ROLE_POWER> KR_ROLE_POWER { get; set; }

        public DbSet<KR_POWER> KR_POWER { get; set; }

        public DbSet<KR_DEPARTMENT> KR_DEPARTMENT { get; set; }
        public DbSet<KR_WIDGET> KR_WIDGET { get; set; }
        #endregion
    }
}
