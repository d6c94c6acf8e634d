/*
 * Reads one customer's option value from ChannelOptionsSet, matched by customer ID and option
 * name, which are both passed as ANSI string parameters.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Fgs.DAL
{
    /// <summary>
    /// 渠道选项设置
    /// </summary>
    public class ChannelOptionsSet
    {
        /// <summary>
        /// 取客户（渠道）的选项值，未设置时为空字符串
        /// </summary>
        public static string GetCustomerOptionData(string customerId, string optionName)
        {
            Database db = DatabaseService.NewDatabase();
            DbCommand cmd = db.GetSqlStringCommand("SELECT OptionValue FROM ChannelOptionsSet WHERE Customer_ID = @Customer_ID AND OptionName = @OptionName");
            db.AddInParameter(cmd, "@Customer_ID", DbType.AnsiString, customerId);
            db.AddInParameter(cmd, "@OptionName", DbType.AnsiString, optionName);
            // ExecuteScalar takes the first column of the first row, so a missing row or a NULL
            // value comes back as an empty string.
            return ConvertService.ConvertToString(db.ExecuteScalar(cmd));
        }
    }
}
