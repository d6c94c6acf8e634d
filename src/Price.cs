/*
 * Gets the Goods price column that a customer's wholesale price reads from. Also has
 * p_GetPriceByRetail write the customer's retail prices for a goods table into a new global temp
 * table, using the caller's connection and, when one is given, the caller's transaction.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Fgs.DAL
{
    /// <summary>
    /// 价格
    /// </summary>
    public class Price
    {
        /// <summary>
        /// 取客户批发价对应的 Goods 价格字段名（UnitPrice、DpPrice2..DpPrice12）
        /// </summary>
        public static string GetDpPriceFieldName(string customerId)
        {
            Database db = DatabaseService.NewDatabase();
            DbCommand cmd = db.GetSqlStringCommand("SELECT DpPriceFieldName FROM Customer WHERE Customer_ID = @Customer_ID");
            db.AddInParameter(cmd, "@Customer_ID", DbType.AnsiString, customerId);
            // Trim makes a value of only spaces count as unset, so that customer also gets
            // "UnitPrice".
            string fieldName = ConvertService.ConvertToString(db.ExecuteScalar(cmd)).Trim();
            // A customer with no price field of its own is priced at the unit price.
            return fieldName.Length == 0 ? "UnitPrice" : fieldName;
        }

        /// <summary>
        /// 计算客户对货品的零售价，放入新临时表
        /// </summary>
        /// <returns>临时表名</returns>
        public static string GetPriceTableByRetail(Database db, DbConnection conn, DbTransaction transaction, string customerId, string goodsTable)
        {
            // The name is made here and passed to the procedure as DataTable, and it is returned
            // so the caller can read the result on the same connection.
            string dataTable = DatabaseService.NewTempTableName();
            DbCommand cmd = db.GetStoredProcCommand("p_GetPriceByRetail");
            db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, customerId);
            db.AddInParameter(cmd, "Goods_No", DbType.AnsiString, string.Empty);
            db.AddInParameter(cmd, "GoodsTable", DbType.AnsiString, goodsTable);
            db.AddInParameter(cmd, "DataTable", DbType.AnsiString, dataTable);
            // Running on the caller's connection lets the procedure see goodsTable when goodsTable
            // is a temp table made there.
            cmd.Connection = conn;
            if (transaction != null)
                cmd.Transaction = transaction;
            cmd.ExecuteNonQuery();
            return dataTable;
        }
    }
}
