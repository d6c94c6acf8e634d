/*
 * Builds SQL fragments for the size columns S1..Sn and runs small lookups and stored procedures.
 * The count n comes from DictSize and is queried again on every fragment call. Methods that take a
 * Database and a DbConnection run their commands on the caller's open connection, so they see temp
 * tables made there. The other methods get their own database from NewDatabase, which opens and
 * closes a connection for each command.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Fgs.DAL
{
    /// <summary>
    /// 通用数据访问
    /// </summary>
    public class Generic
    {
        /// <summary>
        /// 取最大尺码数，即 S1..Sn 的 n
        /// </summary>
        public static int GetMaxSizeCount()
        {
            // DictSize maps each size class's sizes to the columns S1..Sn by FieldName, so the
            // highest column number of any class is the widest size range.
            Database db = DatabaseService.NewDatabase();
            // SUBSTRING from position 2 drops the leading letter, so a FieldName of "S12" gives
            // 12, and MAX over every row gives n.
            DbCommand cmd = db.GetSqlStringCommand("SELECT MAX(CAST(SUBSTRING(FieldName, 2, 10) AS INT)) FROM DictSize");
            // An empty DictSize makes MAX return NULL, which ConvertToInt turns into 0.
            return ConvertService.ConvertToInt(db.ExecuteScalar(cmd));
        }

        /// <summary>
        /// 尺码字段列表，如 GetListSizeString("A.", true, true) 得 "SUM(ISNULL(A.S1,0)) AS S1,..."
        /// </summary>
        /// <param name="isSum">是否合计</param>
        /// <param name="hasAlias">是否加别名 S1..Sn</param>
        public static string GetListSizeString(string prefix, bool isSum, bool hasAlias)
        {
            // With prefix "A." and size 2, the summed form gives "SUM(ISNULL(A.S2,0))"; ISNULL
            // makes a NULL size count as 0.
            string format = isSum ? "SUM(ISNULL({0}S{1},0))" : "{0}S{1}";
            // The alias reuses {1}, the size number, so size 2 gets " AS S2".
            if (hasAlias) format += " AS S{1}";
            // When n is 0, Join writes nothing and the result is an empty string.
            return SizeField.Join(GetMaxSizeCount(), format, ",", prefix, string.Empty);
        }

        /// <summary>
        /// 一行内所有尺码之和，如 "0+ISNULL(A.S1,0)+ISNULL(A.S2,0)"
        /// </summary>
        public static string GetPlusSizeString(string prefix)
        {
            // When n is 0, the result is just "0".
            return SizeField.GetSizeAddField(GetMaxSizeCount(), prefix);
        }

        /// <summary>
        /// 新的全局临时表名
        /// </summary>
        public static string GetTempTableName()
        {
            return DatabaseService.NewTempTableName();
        }

        /// <summary>
        /// 把尺码列 S1..Sn 的表转成每个尺码一行（Size、Quantity）的新表
        /// </summary>
        public static void GetColDataFromSize(Database db, DbConnection conn, string rowTable, string colTable)
        {
            DbCommand cmd = db.GetStoredProcCommand("p_GetColDataFromSize");
            db.AddInParameter(cmd, "@RowTable", DbType.AnsiString, rowTable);
            db.AddInParameter(cmd, "@ColTable", DbType.AnsiString, colTable);
            // The procedure runs on the caller's connection, so it can read rowTable when rowTable
            // is a temp table made there.
            cmd.Connection = conn;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// 删除表
        /// </summary>
        public static void DropTable(Database db, DbConnection conn, string tableName)
        {
            DbCommand cmd = db.GetStoredProcCommand("p_DropTable");
            db.AddInParameter(cmd, "TableName", DbType.AnsiString, tableName);
            cmd.Connection = conn;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// 表中是否有此字段
        /// </summary>
        public static bool ExistColumn(string tableName, string columnName)
        {
            Database db = DatabaseService.NewDatabase();
            // The match uses names only, with no schema, so a table of that name in any schema
            // counts.
            DbCommand cmd = db.GetSqlStringCommand("SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @TableName AND COLUMN_NAME = @ColumnName");
            db.AddInParameter(cmd, "@TableName", DbType.AnsiString, tableName);
            db.AddInParameter(cmd, "@ColumnName", DbType.AnsiString, columnName);
            return ConvertService.ConvertToInt(db.ExecuteScalar(cmd)) > 0;
        }

        /// <summary>
        /// 是否有此表
        /// </summary>
        public static bool ExistsTable(string tableName)
        {
            Database db = DatabaseService.NewDatabase();
            DbCommand cmd = db.GetSqlStringCommand("SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @TableName");
            db.AddInParameter(cmd, "@TableName", DbType.AnsiString, tableName);
            return ConvertService.ConvertToInt(db.ExecuteScalar(cmd)) > 0;
        }

        /// <summary>
        /// 取表中某字段等于某值的所有数据
        /// </summary>
        public static DataTable GetDataTable(string tableName, string columnName, string value)
        {
            return SelectTableDataByID(tableName, "*", columnName, value);
        }

        /// <summary>
        /// 按编号取表中指定字段的数据，无匹配时为空表
        /// </summary>
        /// <param name="columns">字段列表，如 "Goods_No,ColorID"</param>
        public static DataTable SelectTableDataByID(string tableName, string columns, string idColumnName, string id)
        {
            Database db = DatabaseService.NewDatabase();
            // Only the id value goes in as a parameter; columns is put into the text as written,
            // so it can be "*" or a list.
            DbCommand cmd = db.GetSqlStringCommand(string.Format("SELECT {0} FROM [{1}] WHERE [{2}] = @ID", columns, tableName, idColumnName));
            db.AddInParameter(cmd, "@ID", DbType.AnsiString, id);
            // A SELECT always fills Tables[0], which has no rows when nothing matches.
            return db.ExecuteDataSet(cmd).Tables[0];
        }

        /// <summary>
        /// 取系统选项值，未设置时为空字符串
        /// </summary>
        public static string GetOptions(string optionName)
        {
            // Passing a null connection makes the database open and close one just for this query.
            return GetOptions(DatabaseService.NewDatabase(), null, optionName);
        }

        /// <summary>
        /// 在指定连接上取系统选项值，未设置时为空字符串
        /// </summary>
        public static string GetOptions(Database db, DbConnection conn, string optionName)
        {
            DbCommand cmd = db.GetSqlStringCommand("SELECT OptionValue FROM Options WHERE OptionName = @OptionName");
            db.AddInParameter(cmd, "@OptionName", DbType.AnsiString, optionName);
            // With no connection given, the database opens one for this query.
            cmd.Connection = conn;
            // Trim makes a value of only spaces read as empty, the same as a missing option.
            return ConvertService.ConvertToString(db.ExecuteScalar(cmd)).Trim();
        }

        /// <summary>
        /// 检查用户在权限表（RightWare 或 RightCust）中是否有'全部'的权限
        /// </summary>
        /// <param name="editRight">是否编辑权限，有编辑权限表（如 RightWareEdit）时查它</param>
        /// <param name="rightTableName">传入权限表名，返回实际检查的表名</param>
        public static bool ExistsAllRightForWarehouse(string userNo, bool editRight, ref string rightTableName)
        {
            // With "RightWare" and editRight true, RightWareEdit is checked only if that table
            // exists, and the ref then returns "RightWareEdit"; otherwise the name stays
            // "RightWare".
            if (editRight && ExistsTable(rightTableName + "Edit"))
                rightTableName += "Edit";
            // RightCust rows name customers, RightWare rows warehouses.
            string column = rightTableName.StartsWith("RightCust") ? "Customer_ID" : "Warehouse_No";
            Database db = DatabaseService.NewDatabase();
            DbCommand cmd = db.GetSqlStringCommand(string.Format("SELECT COUNT(*) FROM [{0}] WHERE UserNo = @UserNo AND [{1}] = @All", rightTableName, column));
            db.AddInParameter(cmd, "@UserNo", DbType.AnsiString, userNo);
            db.AddInParameter(cmd, "@All", DbType.AnsiString, "全部");
            // One or more matching rows is enough for the user to count as having the '全部' right.
            return ConvertService.ConvertToInt(db.ExecuteScalar(cmd)) > 0;
        }
    }
}
