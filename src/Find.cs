using System.Data;
using Torvoza.Core;

namespace Torvoza.Fgs.DAL
{
    /// <summary>
    /// 查询条件（ID、DATA 两列）
    /// </summary>
    public class Find
    {
        /// <summary>
        /// 取条件 ID 的数据（去掉首尾空格），没有该 ID 时 value 不变
        /// </summary>
        public static void GetValue(DataTable dtCondition, string id, ref string value)
        {
            DataRow[] rows = dtCondition.Select(string.Format("ID = '{0}'", id));
            if (rows.Length != 0)
            {
                value = ConvertService.ConvertToString(rows[0]["DATA"]).Trim();
            }
        }
    }
}
