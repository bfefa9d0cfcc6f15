/*
 * Gives Entity Framework Core access to a SQLite database file whose path is passed to the
 * constructor, with one DbSet for each model table. Each instance builds its own connection when
 * EF Core first configures the context. Foreign key enforcement and connection pooling are both
 * turned off on that connection.
 */
using Ixvino.IMR.Model;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using MySql.Data.MySqlClient;

namespace Ixvino.IMR.WebApi
{
    public class ExportDbContext : DbContext
    {
        /// <summary>
        /// File path used as the SQLite data source. With the default open mode, a file that does
        /// not exist is created when the connection opens.
        /// </summary>
        string sfilename;

        /// <summary>
        /// 初始化工作表
        /// </summary>
        /// <param name="sfilename"></param>
        public ExportDbContext(string sfilename)
        {
            this.sfilename = sfilename;
        }

        /// <summary>
        /// 数据库操作配置
        /// </summary>
        /// <param name="optionsBuilder"></param>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            SqliteConnectionStringBuilder sqlconnbuilder = new SqliteConnectionStringBuilder();
            sqlconnbuilder.DataSource = sfilename;
            // SQLite does not enforce foreign key constraints on this connection, so rows can be
            // inserted into related tables in any order.
            sqlconnbuilder.ForeignKeys = false;
            // Without pooling, closing the connection closes the file instead of keeping it open
            // in a pool.
            sqlconnbuilder.Pooling = false;
            var Connection = new SqliteConnection(sqlconnbuilder.ConnectionString);
            optionsBuilder.UseSqlite(Connection,x=>
            {
            });
        }
        /// <summary>
        /// Unless other configuration overrides it, EF Core names each table after its DbSet
        /// property, so these names should match the tables in the file.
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
        public DbSet<KR_POWER> KR_POWER { get; set; }
        public DbSet<KR_ROLE_POWER> KR_ROLE_POWER { get; set; }
        public DbSet<KR_DEPARTMENT> KR_DEPARTMENT { get; set; }
        public DbSet<KR_PAGE_TEMPLATE> KR_PAGE_TEMPLATE { get; set; }
        public DbSet<KR_PAGE_TEMPLATE_CONTENT> KR_PAGE_TEMPLATE_CONTENT { get; set; }
        public DbSet<KR_PAGE_TEMPLATE_EVENT> KR_PAGE_TEMPLATE_EVENT { get; set; }
    }
}
