/*
 * Finds every customer that shares a user's channel by joining Customer to Users on ChannelID.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Fgs.DAL
{
    /// <summary>
    /// 客户
    /// </summary>
    public class Customer
    {
        /// <summary>
        /// 取用户所属渠道的客户
        /// </summary>
        /// <returns>Tables[0] 含 Customer_ID</returns>
        public static DataSet GetCustomerInfoByUserNoWithChannel(string userNo)
        {
            Database db = DatabaseService.NewDatabase();
            DbCommand cmd = db.GetSqlStringCommand("SELECT C.Customer_ID FROM Customer C INNER JOIN Users U ON C.ChannelID = U.ChannelID WHERE U.UserNo = @UserNo");
            db.AddInParameter(cmd, "@UserNo", DbType.AnsiString, userNo);
            // Tables[0] has one row per matching customer and is empty when the user is unknown or
            // no customer shares its channel.
            return db.ExecuteDataSet(cmd);
        }
    }
}
