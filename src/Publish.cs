using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Fgs.DAL
{
    /// <summary>
    /// 发布
    /// </summary>
    public class Publish
    {
        /// <summary>
        /// 发布新生成的表（如历史库存表）
        /// </summary>
        /// <param name="updateVersion">是否更新版本</param>
        public static void AddArticle(bool updateVersion, string tableName)
        {
            // Runs on a connection of its own, after the caller has committed the table.
            Database db = DatabaseService.NewDatabase();
            DbCommand cmd = db.GetStoredProcCommand("p_AddArticle");
            db.AddInParameter(cmd, "Article", DbType.AnsiString, tableName);
            db.AddInParameter(cmd, "UpdateVersion", DbType.Boolean, updateVersion);
            db.ExecuteNonQuery(cmd);
        }
    }
}
