using System;
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Regent.DB;

namespace Torvoza.Core
{
    /// <summary>
    /// 数据库服务
    /// </summary>
    public class DatabaseService
    {
        /// <summary>
        /// 取配置的数据库
        /// </summary>
        public static Database NewDatabase()
        {
            return DatabaseFactory.CreateDatabase();
        }

        /// <summary>
        /// 取配置的数据库。只配置了一个连接，查询库与之相同。
        /// </summary>
        public static Database NewDatabase(bool queryDatabase)
        {
            return NewDatabase();
        }

        /// <summary>
        /// 新的全局临时表名
        /// </summary>
        /// <returns>"##" 加 32 位十六进制字符，可直接或加方括号用于 SQL</returns>
        public static string NewTempTableName()
        {
            // A global "##" table outlives the procedure that creates it, and the GUID keeps
            // concurrent calls apart.
            return "##" + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// 把 DataTable 存入打开的连接上的新临时表
        /// </summary>
        /// <returns>临时表名</returns>
        public static string DataTableToSqlTmpTable(Database db, DbConnection conn, DataTable dataTable)
        {
            // The rows go in through a DataAccess held on the caller's connection, which it
            // neither closes nor releases, so the table stays there for the caller.
            DataAccess da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = conn;
            return da.DataTableToSqlTmpTable(string.Empty, dataTable);
        }

        /// <summary>
        /// 为临时表建立索引
        /// </summary>
        /// <param name="nonClustered">true 为非聚集索引，false 为聚集索引</param>
        public static void CreateIndex(Database db, DbConnection conn, DbTransaction transaction, string tableName, string columnName, string indexName, bool nonClustered)
        {
            DbCommand cmd = db.GetSqlStringCommand(string.Format("CREATE {0} INDEX [{1}] ON [{2}]([{3}])",
                nonClustered ? "NONCLUSTERED" : "CLUSTERED", indexName, tableName, columnName));
            cmd.Connection = conn;
            if (transaction != null)
                cmd.Transaction = transaction;
            cmd.ExecuteNonQuery();
        }
    }
}
