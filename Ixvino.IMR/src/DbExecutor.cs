/*
 * Runs Dapper queries over a connection that a subclass describes. On first use the connection is
 * created lazily: OnConfiguring is called on fresh options, the configured connection type is
 * instantiated and the connection string is assigned.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dapper;

namespace Ixvino.IMR
{
    /// <summary>
    /// 数据库执行配置：连接类型、连接字符串、是否缓冲结果
    /// </summary>
    public class DbExecutorOptions
    {
        public bool Bufferd { get; set; } = true;

        public string ConnectionString { get; set; }

        public Type ConnectionType { get; set; }
    }

    /// <summary>
    /// 基于 Dapper 的数据库执行基类，子类在 OnConfiguring 中给出连接
    /// </summary>
    public abstract class DbExecutor : IDisposable
    {
        private DbExecutorOptions options;

        private IDbConnection connection;

        protected abstract void OnConfiguring(DbExecutorOptions options);

        private IDbConnection Connection
        {
            get
            {
                // OnConfiguring runs only once per instance, on the first access to Connection.
                if (connection == null)
                {
                    options = new DbExecutorOptions();
                    OnConfiguring(options);
                    connection = (IDbConnection)Activator.CreateInstance(options.ConnectionType);
                    connection.ConnectionString = options.ConnectionString;
                }
                return connection;
            }
        }

        public IEnumerable<dynamic> Query(string sql, object param)
        {
            // Connection is evaluated before options.Bufferd, so options is already filled when it
            // is read.
            return Connection.Query(sql, param, buffered: options.Bufferd);
        }

        public void Dispose()
        {
            // Does nothing if no query ever ran, since the connection is not created before first
            // use.
            connection?.Dispose();
        }
    }
}
