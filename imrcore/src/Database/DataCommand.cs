using Ixvino.IMR.Model;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Ixvino.IMR.Database
{
    /// <summary>
    /// 数据命令
    /// </summary>
    public class DataCommand
    {
        /// <summary>
        /// 更新表数组
        /// </summary>
        public string[] toUpdateTables { get; set; }
        /// <summary>
        /// 动态程序集路径
        /// </summary>
        public string DirectoryName { get; set; }
        /// <summary>
        /// 更新数据
        /// </summary>
        /// <param name="newsdbfilename">新</param>
        /// <param name="oldsdbfilename">老</param>
        /// <returns></returns>
        public bool ToUpdateData(string newsdbfilename, string oldsdbfilename)
        {
            var success = false;
            // A null or empty table list returns false without opening either file or loading the
            // assembly.
            if (toUpdateTables == null) return success;
            if (toUpdateTables.Length == 0) return success;
            UpperDbContext oldcontext = null, newcontext = null;
            //动态找到程序集
            var assembly = AssemblyFactory.GetAssembly(@"Ixvino.IMR.Model.dll", DirectoryName, true);
            try
            {
                oldcontext = new UpperDbContext(oldsdbfilename);
                newcontext = new UpperDbContext(newsdbfilename);
                //删除、加列与保存在同一事务中，任一步失败则原数据不变
                var transaction = oldcontext.Database.BeginTransaction();
                foreach (var item in toUpdateTables)
                {
                    var tableName = item.Trim();
                    // The trimmed name must equal a property name on UpperDbContext exactly, e.g.
                    // " KR_DB " becomes "KR_DB"; names with no such property are skipped silently.
                    var prop = typeof(UpperDbContext).GetProperty(tableName);
                    if (prop != null)
                    {
                        //删除原有
                        oldcontext.Database.ExecuteSqlRaw("delete from " + tableName);
                        //获取表中所有的列
                        List<string> cols = new List<string>();
                        using (var command = oldcontext.Database.GetDbConnection().CreateCommand())
                        {
                            command.CommandText = "PRAGMA table_info(" + tableName + ")";
                            command.CommandType = System.Data.CommandType.Text;
                            command.Transaction = transaction.GetDbTransaction();
                            oldcontext.Database.OpenConnection();
                            using (var reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    // Only the column names are kept; they are later compared
                                    // case-sensitively with the model type's property names.
                                    cols.Add(reader["name"].ToString());
                                }
                            }
                        }
                        var colArray = cols.ToArray();
                        //过滤掉新列
                        var instance = assembly.CreateInstance("Ixvino.IMR.Model." + tableName);
                        if (instance != null)
                        {
                            var columns = instance.GetType().GetProperties();

                            foreach (var col in columns)
                            {
                                if (!colArray.Contains(col.Name))
                                {
                                    // Nullable wrappers are removed so int? maps like int. int and
                                    // enums map to INTEGER, string and DateTime to TEXT, double
                                    // and float to NUMERIC, and Guid to BLOB; a property of any
                                    // other type (bool, long, decimal…) gets no column added.
                                    var type = Nullable.GetUnderlyingType(col.PropertyType) ?? col.PropertyType;
                                    if (type == typeof(int))
                                    {
                                        oldcontext.Database.ExecuteSqlRaw("ALTER TABLE " + tableName + " ADD COLUMN " + col.Name + " INTEGER; ");
                                    }
                                    else if (type == typeof(string))
                                    {
                                        oldcontext.Database.ExecuteSqlRaw("ALTER TABLE " + tableName + " ADD COLUMN " + col.Name + " TEXT; ");
                                    }
                                    else if (type == typeof(DateTime))
                                    {
                                        oldcontext.Database.ExecuteSqlRaw("ALTER TABLE " + tableName + " ADD COLUMN " + col.Name + " TEXT; ");
                                    }
                                    else if (type == typeof(double) || type == typeof(float))
                                    {
                                        oldcontext.Database.ExecuteSqlRaw("ALTER TABLE " + tableName + " ADD COLUMN " + col.Name + " NUMERIC; ");
                                    }
                                    else if (type == typeof(Guid))
                                    {
                                        oldcontext.Database.ExecuteSqlRaw("ALTER TABLE " + tableName + " ADD COLUMN " + col.Name + " BLOB; ");
                                    }
                                    else if (type.IsEnum) //枚举
                                    {
                                        oldcontext.Database.ExecuteSqlRaw("ALTER TABLE " + tableName + " ADD COLUMN " + col.Name + " INTEGER; ");
                                    }
                                }
                            }
                        }
                        // Enumerating the new context's set loads all of that table's rows into
                        // memory.
                        var data = prop.GetValue(newcontext, null) as System.Collections.Generic.IEnumerable<object>;
                        var datalist = data.ToList();
                        if (datalist != null)
                        {
                            // Add is found by name on the set's type and invoked on the old
                            // context's set for each row, so the single SaveChanges below inserts
                            // them all.
                            var addMethod = prop.PropertyType.GetMethod("Add");
                            foreach (var row in datalist)
                            {
                                addMethod.Invoke(prop.GetValue(oldcontext, null), new object[] { row });
                            }
                        }
                    }
                }

                // Saving and committing happen once, after every table is processed; an exception
                // at any earlier step skips both and leaves success false.
                var effect = oldcontext.SaveChanges();
                transaction.Commit();
                // SaveChanges returns the number of entries written, so this test is true whenever
                // it returns normally.
                success = effect > -1;
                oldcontext.Dispose();
                // Nulling both contexts after disposal keeps the finally block from disposing them
                // again or unloading the assembly a second time.
                oldcontext = null;
                newcontext.Dispose();
                newcontext = null;
                //释放程序集
                AssemblyFactory.Unload();
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
            }
            finally
            {
                //失败时释放连接，未提交的事务随之回滚
                oldcontext?.Dispose();
                // newcontext is still set only when the success path did not finish, so the
                // assembly is unloaded here instead.
                if (newcontext != null)
                {
                    //释放程序集
                    AssemblyFactory.Unload();
                    newcontext.Dispose();
                }
                // Runs on both paths, forcing a collection and waiting for finalizers so objects
                // left from the disposed contexts are reclaimed before returning.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            return success;

        }
    }
}
