/*
 * Builds stock figures for warehouses and customers. Each calculation picks a new temporary table
 * name, passes it as the @DataTable argument of a stored procedure that fills it, and returns the
 * name so the caller can query the result on the same connection. Two data-access styles run side
 * by side. The Enterprise Library Database/DbCommand overloads use a connection the caller has
 * already opened and optionally a transaction. The Regent.DB DataAccess overloads go through
 * ExecuteSqlWithParameters, which sends every value as a string and turns null into an empty
 * string. The public report methods open their own connection, upload any DataSet they receive as
 * a temp table, and run a calculation into another temp table. They then join that table with
 * Goods, Customer, Warehouse or document tables, so every step must run on that one open
 * connection.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.Sql;
using System.Data.SqlClient;   //引用sql数据库库
using System.Configuration;   //引用 配置相关的库,需要加载 System.configuration.dll
using Regent.DB;

using System.Timers;
using Torvoza.Core;

using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data.Common;

namespace Torvoza.Fgs.DAL
{
    /// <summary>
    /// 库存表相关函数
    /// </summary>
    public partial class Stock
    {

        /// <summary>
        /// Looks up every column of the Barcode rows whose Barcode equals the given value;
        /// GetUsableVerticalStockByO2oKsCustomer reads Goods_No, ColorID, Long and Size from the
        /// first row and treats an empty result as "no stock to show".
        /// </summary>
        private static DataTable GetBarcodeData(String barcode)
        {
            // The query runs through a new DataAccess instance, not through any Database
            // connection the caller holds, so it does not see temp tables the caller created
            // there.
            DataAccess da = new DataAccess();
            StringBuilder sbSql = new StringBuilder();
            sbSql.AppendLine("SELECT * FROM Barcode");
            sbSql.AppendLine("WHERE Barcode=@Barcode");
            // The single parameter is typed STRING and bound by value, so the barcode text is
            // never spliced into the SQL.
            IDataParameter[] prams = new IDataParameter[1];
            prams[0] = da.AddParameter("@Barcode", DataAccess.DataType.STRING);
            prams[0].Value = barcode;
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sbSql.ToString();
            cs.CommandType = CommandType.Text;
            cs.Parameters = prams;
            return da.ExecuteQueryDataTable(cs);
        }

        /// <summary>
        /// 以参数方式执行存储过程语句
        /// </summary>
        /// <param name="da"></param>
        /// <param name="sql"></param>
        /// <param name="names"></param>
        /// <param name="values"></param>
        private static void ExecuteSqlWithParameters(DataAccess da, string sql, string[] names, object[] values)
        {
            // Pairs names[i] with values[i] by index, so values must be at least as long as names
            // and in the same order as the @name=@name placeholders in the SQL text; the parameter
            // count comes from names alone.
            IDataParameter[] prams = new IDataParameter[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                // Every parameter is typed STRING, including dates, which callers therefore pass
                // already formatted as yyyy-MM-dd text.
                prams[i] = da.AddParameter(names[i], DataAccess.DataType.STRING);
                // A null value is sent as an empty string, not as NULL, so a procedure parameter
                // such as @WarehouseTable receives '' when the caller passes null and any IS NULL
                // test inside the procedure will not fire.
                prams[i].Value = values[i] ?? string.Empty;
            }
            // The statement runs as CommandType.Text; callers supply text that starts with a
            // procedure name, which SQL Server executes as a procedure call because it is the
            // first statement in the batch.
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sql;
            cs.CommandType = CommandType.Text;
            cs.Parameters = prams;
            da.ExecuteNonQuery(cs);
        }

        /// <summary>
        /// 为命令添加字符串参数
        /// </summary>
        /// <param name="db"></param>
        /// <param name="cmd"></param>
        /// <param name="names"></param>
        /// <param name="values"></param>
        private static void AddStringParameters(Database db, DbCommand cmd, string[] names, object[] values)
        {
            // Enterprise Library counterpart of ExecuteSqlWithParameters: same index pairing and
            // the same null-to-empty-string rule, with every value typed AnsiString; it only adds
            // parameters and leaves the connection and execution to the caller.
            for (int i = 0; i < names.Length; i++)
                db.AddInParameter(cmd, names[i], DbType.AnsiString, values[i] ?? string.Empty);
        }

        /// <summary>
        /// 生成符合条件的附近客户临时表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="customer_id"></param>
        /// <param name="userNo"></param>
        /// <returns></returns>
        protected static string GetCustomerOfNear(Database db, DbConnection conn, string customer_id, string userNo)
        {

            // Builds a temp table of customer IDs that share a stock-query group (or a plain
            // Group) with customer_id, that are not shut out, and, when the browse-right option is
            // on, that userNo may see; the temp table name is returned for later SQL on the same
            // connection.
            StringBuilder sbSql = new StringBuilder();
            bool existRightCust = false;
            // The starting choice is whether Customer has a StockQueryGroup column; if it does
            // not, and no group table exists, matching falls back to Customer.[Group].
            bool existStockQueryGroup = Generic.ExistColumn("Customer", "StockQueryGroup");
            bool existGroupTable = false;
            DataTable dtCustomerStockQryGrp = null;
            // When the CustomerStockQueryGroup table exists it wins over the Customer column: both
            // flags are forced true and the target customer's group rows are loaded to decide
            // which WHERE form is built.
            if (Generic.ExistsTable("CustomerStockQueryGroup"))
            {
                dtCustomerStockQryGrp = Generic.GetDataTable("CustomerStockQueryGroup", "Customer_ID", customer_id);
                existStockQueryGroup = true;
                existGroupTable = true;
            }
            //获取 是否启用 检查用户对客户的浏览权限 
            string optsValue;
            // Only the exact option value "1" turns on the RightCust check; any other value,
            // including an empty or missing option, leaves it off.
            optsValue = Generic.GetOptions(db, conn, "CustomerStockCheckCustomerBrowseRight");
            if (optsValue == "1") existRightCust = true;
            //生成 所有符合要求的 附近客户
            string tmpCustomer = DatabaseService.NewTempTableName();
            sbSql.Length = 0;
            sbSql.AppendLine(" SELECT DISTINCT A.Customer_ID ");
            // SELECT ... INTO creates the temp table in the same statement; DISTINCT is needed
            // because the LEFT JOIN to CustomerStockQueryGroup yields one row per group a customer
            // belongs to.
            sbSql.AppendLine(" INTO " + tmpCustomer);
            sbSql.AppendLine(" FROM Customer A");
            if (existGroupTable)
            {
                // Customers with no group rows still survive the LEFT JOIN, with B.StockQueryGroup
                // NULL, which the "no groups" branch below relies on.
                sbSql.AppendLine("LEFT JOIN CustomerStockQueryGroup B ON A.Customer_ID = B.Customer_ID ");
            }
            // A NULL Shutout counts as 0, so customers with no value set are kept.
            sbSql.AppendLine(" WHERE ISNULL(A.Shutout,0) = 0 ");
            if (existStockQueryGroup)
            {
                if (existGroupTable)
                {
                    // When the target customer has group rows, a customer qualifies if any of its
                    // joined groups equals any of the target's groups, with NULL compared as ''.
                    // Example: the target is in G1 and G2 and customer A is in G2 and G3; A
                    // matches through G2 and appears once because of DISTINCT.
                    if (dtCustomerStockQryGrp.Rows.Count > 0)
                    {
                        sbSql.AppendLine("   AND EXISTS( SELECT 1 FROM CustomerStockQueryGroup SG ");
                        sbSql.AppendLine("               WHERE SG.Customer_ID = @Customer_ID AND ISNULL(B.StockQueryGroup,'') = ISNULL(SG.StockQueryGroup,'') )");
                    }
                    else
                    {
                        // When the target customer has no group rows, only customers whose joined
                        // group is NULL qualify, which includes customers with no group rows at
                        // all and the target itself.
                        sbSql.AppendLine("  AND B.StockQueryGroup IS NULL ");
                    }
                }
                else
                {
                    // Column-based form: a customer qualifies when its StockQueryGroup equals the
                    // target's, with NULL and '' treated as equal, so two customers without a
                    // group match each other.
                    sbSql.AppendLine("   AND EXISTS( SELECT 1 FROM Customer ");
                    sbSql.AppendLine("               WHERE Customer_ID = @Customer_ID AND ISNULL(A.StockQueryGroup,'') = ISNULL(Customer.StockQueryGroup,'') )");
                }
            }
            else
            {
                // Fallback when no stock-query grouping exists: the same comparison on the [Group]
                // column, bracketed because Group is a reserved word.
                sbSql.AppendLine("   AND EXISTS( SELECT 1 FROM Customer ");
                sbSql.AppendLine("               WHERE Customer_ID = @Customer_ID AND ISNULL(A.[Group],'') = ISNULL(Customer.[Group],'') )");
            }
            if (existRightCust)
            {
                // A RightCust row for the user qualifies a customer either by naming it or by
                // carrying the '全部' customer value, which grants every customer.
                sbSql.AppendLine(" AND EXISTS( SELECT 1 FROM RightCust ");
                sbSql.AppendLine("             WHERE ( Customer_ID = A.Customer_ID OR Customer_ID = '全部') ");
                sbSql.AppendLine("               AND UserNo = @UserNo)");
            }
            DbCommand cmdCustomer = db.GetSqlStringCommand(sbSql.ToString());
            // Both parameters are always added, whatever branches above were used, so @UserNo is
            // bound even when the RightCust clause is absent.
            db.AddInParameter(cmdCustomer, "@Customer_ID", DbType.AnsiString, customer_id);
            db.AddInParameter(cmdCustomer, "@UserNo", DbType.AnsiString, userNo);
            // The command runs on the caller's open connection with no transaction assigned; the
            // temp table exists only as long as that connection allows.
            cmdCustomer.Connection = conn;
            cmdCustomer.ExecuteNonQuery();
            return tmpCustomer;
        }

        /// <summary>
        /// 重新计算（每个仓库的）库存数。放入到暂时表中。
        /// </summary>
        /// <param name="db">数据库</param>
        /// <param name="conn">链接</param>
        /// <param name="warehouseTable">仓库表</param>
        /// <param name="warehouse_No">仓库编号</param>
        /// <param name="goodsTable">货票表</param>
        /// <param name="goods_No">货票</param>
        /// <param name="startDate">日期起</param>
        /// <param name="endDate">日期至</param>
        /// <returns>计算的结果表</returns>
        public static string ReCalcStockByWarehouse(Database db, DbConnection conn,
            string warehouseTable,
            string warehouse_No,
            string goodsTable,
            string goods_No,
            DateTime startDate,
            DateTime endDate)
        {
            // The temp table name is chosen here and handed to p_ReCalcStockByWarehouse, which
            // fills that table; the same name is returned so the caller can read it.
            string tmpStock = DatabaseService.NewTempTableName();

            DbCommand cmd = db.GetStoredProcCommand("p_ReCalcStockByWarehouse");
            // The Enterprise Library parameter names here are given without '@'.
            db.AddInParameter(cmd, "DataTable", DbType.AnsiString, tmpStock);
            // A null or empty warehouse table name is left out entirely, so the procedure's own
            // default for WarehouseTable applies instead of ''.
            if (!string.IsNullOrEmpty(warehouseTable))
                db.AddInParameter(cmd, "WarehouseTable", DbType.AnsiString, warehouseTable);
            db.AddInParameter(cmd, "Warehouse_No", DbType.AnsiString, warehouse_No);
            db.AddInParameter(cmd, "GoodsTable", DbType.AnsiString, goodsTable);
            db.AddInParameter(cmd, "Goods_No", DbType.AnsiString, goods_No);
            // DateTime.MinValue and DateTime.MaxValue both mean "no bound" and leave the date
            // parameter out; any other date is sent as yyyy-MM-dd text, dropping the time of day.
            if (startDate != DateTime.MinValue && startDate != DateTime.MaxValue)
                db.AddInParameter(cmd, "StartDate", DbType.AnsiString, startDate.ToString("yyyy-MM-dd"));
            if (endDate != DateTime.MinValue && endDate != DateTime.MaxValue)
                db.AddInParameter(cmd, "EndDate", DbType.AnsiString, endDate.ToString("yyyy-MM-dd"));

            //执行...
            cmd.Connection = conn;
            // No transaction is set, so this overload suits connections without an open local
            // transaction; the overload below takes one.
            cmd.ExecuteNonQuery();

            //返回 tmp 名称
            return tmpStock;
        }
        /// <summary>
        /// 17-01-08 如果有传过来Transaction，则将事务传给Command，使用Transaction形式
        /// 重新计算（每个仓库的）库存数。放入到暂时表中。
        /// </summary>
        /// <param name="db">数据库</param>
        /// <param name="conn">链接</param>
        /// <param name="warehouseTable">仓库表</param>
        /// <param name="warehouse_No">仓库编号</param>
        /// <param name="goodsTable">货票表</param>
        /// <param name="goods_No">货票</param>
        /// <param name="startDate">日期起</param>
        /// <param name="endDate">日期至</param>
        /// <returns>计算的结果表</returns>
        public static string ReCalcStockByWarehouse(Database db, DbConnection conn, DbTransaction trans,
            string warehouseTable,
            string warehouse_No,
            string goodsTable,
            string goods_No,
            DateTime startDate,
            DateTime endDate)
        {
            // Same steps as the overload above, with an optional transaction attached just before
            // execution.
            string tmpStock = DatabaseService.NewTempTableName();

            DbCommand cmd = db.GetStoredProcCommand("p_ReCalcStockByWarehouse");
            db.AddInParameter(cmd, "DataTable", DbType.AnsiString, tmpStock);
            if (!string.IsNullOrEmpty(warehouseTable))
                db.AddInParameter(cmd, "WarehouseTable", DbType.AnsiString, warehouseTable);
            db.AddInParameter(cmd, "Warehouse_No", DbType.AnsiString, warehouse_No);
            db.AddInParameter(cmd, "GoodsTable", DbType.AnsiString, goodsTable);
            db.AddInParameter(cmd, "Goods_No", DbType.AnsiString, goods_No);
            if (startDate != DateTime.MinValue && startDate != DateTime.MaxValue)
                db.AddInParameter(cmd, "StartDate", DbType.AnsiString, startDate.ToString("yyyy-MM-dd"));
            if (endDate != DateTime.MinValue && endDate != DateTime.MaxValue)
                db.AddInParameter(cmd, "EndDate", DbType.AnsiString, endDate.ToString("yyyy-MM-dd"));
            // With SqlClient, a command on a connection that has an open local transaction must
            // carry that transaction or it is rejected, which is why trans is assigned when
            // supplied; null leaves the command outside any transaction.
            cmd.Connection = conn;
            if (trans != null)
                cmd.Transaction = trans;
            //执行...
            cmd.ExecuteNonQuery();

            //返回 tmp 名称
            return tmpStock;
        }

        /// <summary>
        /// 重新计算（每个仓库的）库存数。放入到暂时表中。
        /// </summary>
        /// <param name="da">数据访问</param>
        /// <param name="warehouseTable">仓库表</param>
        /// <param name="warehouse_No">仓库编号</param>
        /// <param name="goodsTable">货票表</param>
        /// <param name="goods_No">货票</param>
        /// <param name="startDate">日期起</param>
        /// <param name="endDate">日期至</param>
        /// <returns>计算的结果表</returns>
        public static string ReCalcStockByWarehouse(DataAccess da,
            string warehouseTable,
            string warehouse_No,
            string goodsTable,
            string goods_No,
            DateTime startDate,
            DateTime endDate)
        {
            // DataAccess variant: it calls the same procedure through text SQL and
            // ExecuteSqlWithParameters, so all seven arguments are always sent, and a null
            // warehouse or goods table arrives as '' rather than being omitted.
            string tmpStock = DatabaseService.NewTempTableName();
            // The text starts with the procedure name and binds each procedure parameter by name
            // to the command parameter of the same name, so the order of the names array below
            // only has to match this list by name.
            string sql = @"p_ReCalcStockByWarehouse 
                                       @DataTable =@DataTable,
                                       @WarehouseTable=@WarehouseTable,@Warehouse_No=@Warehouse_No,
                                       @GoodsTable=@GoodsTable,@Goods_No=@Goods_No,@StartDate=@StartDate,
                                       @EndDate=@EndDate";
            // Only DateTime.MinValue is a sentinel here: it becomes 1900-01-01 or 2100-01-01,
            // while DateTime.MaxValue is sent as 9999-12-31 instead of meaning "no bound".
            ExecuteSqlWithParameters(da, sql,
                new string[] { "@DataTable", "@WarehouseTable", "@Warehouse_No", "@GoodsTable", "@Goods_No", "@StartDate", "@EndDate" },
                new object[] { tmpStock, warehouseTable,
                                   warehouse_No,
                                   goodsTable,
                                   goods_No,
                                   (!startDate.Equals(DateTime.MinValue) ? startDate.ToString("yyyy-MM-dd") : "1900-01-01"),
                                   (!endDate.Equals(DateTime.MinValue) ? endDate.ToString("yyyy-MM-dd") : "2100-01-01") });
            // The returned name refers to a table filled through the DataAccess connection, so
            // callers must read it through DataAccess too.
            return tmpStock;
        }

        /// <summary>
        /// 重新计算（每个客户的）库存数。放入到暂时表中。
        /// </summary>
        /// <param name="db">数据库</param>
        /// <param name="conn">链接</param>
        /// <param name="customerTable">客户表</param>
        /// <param name="customer_ID">客户</param>
        /// <param name="goodsTable">货票表</param>
        /// <param name="goods_No">货票</param>
        /// <param name="startDate">日期起</param>
        /// <param name="endDate">日期至</param>
        /// <returns>计算的结果表</returns>
        public static string ReCalcStockByCustomer(Database db, DbConnection conn,
            string customerTable,
            string customer_ID,
            string goodsTable,
            string goods_No,
            DateTime startDate,
            DateTime endDate)
        {
            // Customer counterpart of ReCalcStockByWarehouse running p_ReCalcStockByCustomer;
            // unlike the warehouse version, CustomerTable is always sent, even when null or empty.
            string tmpStock = DatabaseService.NewTempTableName();

            DbCommand cmd = db.GetStoredProcCommand("p_ReCalcStockByCustomer");
            db.AddInParameter(cmd, "DataTable", DbType.AnsiString, tmpStock);
            db.AddInParameter(cmd, "CustomerTable", DbType.AnsiString, customerTable);
            db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, customer_ID);
            db.AddInParameter(cmd, "GoodsTable", DbType.AnsiString, goodsTable);
            db.AddInParameter(cmd, "Goods_No", DbType.AnsiString, goods_No);
            // Only DateTime.MinValue leaves a date parameter out here; DateTime.MaxValue would be
            // sent as 9999-12-31.
            if (!startDate.Equals(DateTime.MinValue))
                db.AddInParameter(cmd, "StartDate", DbType.AnsiString, startDate.ToString("yyyy-MM-dd"));
            if (!endDate.Equals(DateTime.MinValue))
                db.AddInParameter(cmd, "EndDate", DbType.AnsiString, endDate.ToString("yyyy-MM-dd"));

            //执行...
            cmd.Connection = conn;
            cmd.ExecuteNonQuery();

            //返回 tmp 名称
            return tmpStock;
        }

        /// <summary>
        /// 18-01-23 
        /// 重新计算（每个客户的）库存数。放入到暂时表中。
        /// </summary>
        /// <param name="db">数据库</param>
        /// <param name="conn">链接</param>
        /// <param name="customerTable">客户表</param>
        /// <param name="customer_ID">客户</param>
        /// <param name="goodsTable">货票表</param>
        /// <param name="goods_No">货票</param>
        /// <param name="startDate">日期起</param>
        /// <param name="endDate">日期至</param>
        /// <returns>计算的结果表</returns>
        public static string ReCalcStockByCustomer(Database db, DbConnection conn,
            string customerTable,
            string customer_ID,
            string goodsTable,
            string goods_No,
            DateTime startDate,
            DateTime endDate,
            string RenoticeID = "", string ShopApplyOutID = "", string ShopToutID = "", string DealeReturnID = "")
        {
            // A call with only the seven leading arguments binds to the overload above, because C#
            // prefers a candidate that needs no default values; this one runs only when at least
            // one document ID is passed.
            string tmpStock = DatabaseService.NewTempTableName();
            // "0" is the default mode and keeps the plain recalculation; only a single customer
            // given without a customer table can switch modes.
            string ReCalcStockType = "0";
            if (!string.IsNullOrWhiteSpace(customer_ID) && string.IsNullOrWhiteSpace(customerTable))
                ReCalcStockType = ChannelOptionsSet.GetCustomerOptionData(customer_ID, "Cust_ReCalcStockType").Trim();
            string sql = string.Empty;
            string[] names;
            object[] values;
            // Mode "1" calls p_GetUsableStockByCustomer with the four document IDs and sends no
            // dates, so startDate and endDate are ignored on this path.
            if (ReCalcStockType == "1")
            {
                sql = @"p_GetUsableStockByCustomer 
                                       @DataTable =@DataTable,
                                       @CustomerTable=@CustomerTable,@Customer_ID=@Customer_ID,
                                       @GoodsTable=@GoodsTable,@Goods_No=@Goods_No
                                     , @RenoticeID = @RenoticeID, @ShopApplyOutID = @ShopApplyOutID, @ShopToutID = @ShopToutID, @DealeReturnID = @DealeReturnID ";
                // The names and values arrays must stay aligned index by index with each other and
                // with the placeholders in the SQL text; an ID left at its default "" is sent as
                // ''.
                names = new string[] { "@DataTable", "@CustomerTable", "@Customer_ID", "@GoodsTable", "@Goods_No", "@RenoticeID", "@ShopApplyOutID", "@ShopToutID", "@DealeReturnID" };
                values = new object[] { tmpStock, customerTable, customer_ID, goodsTable, goods_No, RenoticeID, ShopApplyOutID, ShopToutID, DealeReturnID };
            }
            else
            {
                sql = @"p_ReCalcStockByCustomer 
                                       @DataTable =@DataTable,
                                       @CustomerTable=@CustomerTable,@Customer_ID=@Customer_ID,
                                       @GoodsTable=@GoodsTable,@Goods_No=@Goods_No,@StartDate=@StartDate,
                                       @EndDate=@EndDate";
                names = new string[] { "@DataTable", "@CustomerTable", "@Customer_ID", "@GoodsTable", "@Goods_No", "@StartDate", "@EndDate" };
                // Date sentinels match the DataAccess warehouse overload: MinValue becomes
                // 1900-01-01 or 2100-01-01.
                values = new object[] { tmpStock, customerTable,
                                     customer_ID,
                                     goodsTable,
                                     goods_No,
                                   (!startDate.Equals(DateTime.MinValue) ? startDate.ToString("yyyy-MM-dd") : "1900-01-01"),
                                   (!endDate.Equals(DateTime.MinValue) ? endDate.ToString("yyyy-MM-dd") : "2100-01-01") };
            }

            // The SQL runs as a text command on the caller's connection with no transaction, and
            // the result is left in tmpStock for the caller.
            DbCommand cmd = db.GetSqlStringCommand(sql);
            AddStringParameters(db, cmd, names, values);
            //执行...
            cmd.Connection = conn;
            cmd.ExecuteNonQuery();

            //返回 tmp 名称
            return tmpStock;
        }

        /// <summary>
        /// 重新计算（每个客户的）库存数。放入到暂时表中。
        /// </summary>
        /// <param name="da"></param>
        /// <param name="customerTable"></param>
        /// <param name="customer_ID"></param>
        /// <param name="goodsTable"></param>
        /// <param name="goods_No"></param>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        /// <param name="RenoticeID"></param>
        /// <param name="ShopApplyOutID"></param>
        /// <param name="ShopToutID"></param>
        /// <param name="DealeReturnID"></param>
        /// <returns></returns>
        public static string ReCalcStockByCustomer(DataAccess da,
            string customerTable,
            string customer_ID,
            string goodsTable,
            string goods_No,
            DateTime startDate,
            DateTime endDate,
            string RenoticeID = "", string ShopApplyOutID = "", string ShopToutID = "", string DealeReturnID = "")
        {
            // DataAccess twin of the Database overload above: same mode switch, SQL text and
            // parameters, executed through ExecuteSqlWithParameters; a call with eleven arguments
            // binds here rather than to the CheckOrderID overload, since this one needs no default
            // values.
            string tmpStock = DatabaseService.NewTempTableName();
            string ReCalcStockType = "0";
            // The customer option is read only for a single customer without a customer table;
            // with a customer table the plain recalculation always runs.
            if (!string.IsNullOrWhiteSpace(customer_ID) && string.IsNullOrWhiteSpace(customerTable))
                ReCalcStockType = ChannelOptionsSet.GetCustomerOptionData(customer_ID, "Cust_ReCalcStockType").Trim();
            string sql = string.Empty;
            string[] names;
            object[] values;
            if (ReCalcStockType == "1")
            {
                sql = @"p_GetUsableStockByCustomer 
                                       @DataTable =@DataTable,
                                       @CustomerTable=@CustomerTable,@Customer_ID=@Customer_ID,
                                       @GoodsTable=@GoodsTable,@Goods_No=@Goods_No
                                     , @RenoticeID = @RenoticeID, @ShopApplyOutID = @ShopApplyOutID, @ShopToutID = @ShopToutID, @DealeReturnID = @DealeReturnID ";
                // Nine names paired with nine values; adding a document ID means extending the SQL
                // text, names and values together.
                names = new string[] { "@DataTable", "@CustomerTable", "@Customer_ID", "@GoodsTable", "@Goods_No", "@RenoticeID", "@ShopApplyOutID", "@ShopToutID", "@DealeReturnID" };
                values = new object[] { tmpStock, customerTable, customer_ID, goodsTable, goods_No, RenoticeID, ShopApplyOutID, ShopToutID, DealeReturnID };
            }
            else
            {
                sql = @"p_ReCalcStockByCustomer 
                                       @DataTable =@DataTable,
                                       @CustomerTable=@CustomerTable,@Customer_ID=@Customer_ID,
                                       @GoodsTable=@GoodsTable,@Goods_No=@Goods_No,@StartDate=@StartDate,
                                       @EndDate=@EndDate";
                names = new string[] { "@DataTable", "@CustomerTable", "@Customer_ID", "@GoodsTable", "@Goods_No", "@StartDate", "@EndDate" };
                values = new object[] { tmpStock, customerTable,
                                     customer_ID,
                                     goodsTable,
                                     goods_No,
                                   (!startDate.Equals(DateTime.MinValue) ? startDate.ToString("yyyy-MM-dd") : "1900-01-01"),
                                   (!endDate.Equals(DateTime.MinValue) ? endDate.ToString("yyyy-MM-dd") : "2100-01-01") };
            }

            // Null IDs or tables are sent as '' by the helper, never as NULL.
            ExecuteSqlWithParameters(da, sql, names, values);
            return tmpStock;
        }
        /// <summary>
        /// 21-03-08
        /// </summary>
        /// <param name="da"></param>
        /// <param name="customerTable"></param>
        /// <param name="customer_ID"></param>
        /// <param name="goodsTable"></param>
        /// <param name="goods_No"></param>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        /// <param name="RenoticeID"></param>
        /// <param name="ShopApplyOutID"></param>
        /// <param name="ShopToutID"></param>
        /// <param name="DealeReturnID"></param>
        /// <param name="CheckOrderID"></param>
        /// <returns></returns>
        public static string ReCalcStockByCustomer(DataAccess da,
            string customerTable,
            string customer_ID,
            string goodsTable,
            string goods_No,
            DateTime startDate,
            DateTime endDate,
            string RenoticeID = "", string ShopApplyOutID = "", string ShopToutID = "", string DealeReturnID = "", string CheckOrderID = "")
        {
            // Same as the overload above plus CheckOrderID, which only the usable-stock mode
            // passes on; the plain recalculation ignores it. This overload is reached by passing
            // all twelve arguments.
            string tmpStock = DatabaseService.NewTempTableName();
            string ReCalcStockType = "0";
            if (!string.IsNullOrWhiteSpace(customer_ID) && string.IsNullOrWhiteSpace(customerTable))
                ReCalcStockType = ChannelOptionsSet.GetCustomerOptionData(customer_ID, "Cust_ReCalcStockType").Trim();
            string sql = string.Empty;
            string[] names;
            object[] values;
            if (ReCalcStockType == "1")
            {
                // The CheckOrderID placeholder is added at the end of the usable-stock call, so
                // p_GetUsableStockByCustomer receives it by name.
                sql = @"p_GetUsableStockByCustomer 
                                       @DataTable =@DataTable,
                                       @CustomerTable=@CustomerTable,@Customer_ID=@Customer_ID,
                                       @GoodsTable=@GoodsTable,@Goods_No=@Goods_No
                                     , @RenoticeID = @RenoticeID, @ShopApplyOutID = @ShopApplyOutID, @ShopToutID = @ShopToutID, @DealeReturnID = @DealeReturnID,@CheckOrderID=@CheckOrderID ";
                // Ten names and ten values, kept in the same order.
                names = new string[] { "@DataTable", "@CustomerTable", "@Customer_ID", "@GoodsTable", "@Goods_No", "@RenoticeID", "@ShopApplyOutID", "@ShopToutID", "@DealeReturnID", "@CheckOrderID" };
                values = new object[] { tmpStock, customerTable, customer_ID, goodsTable, goods_No, RenoticeID, ShopApplyOutID, ShopToutID, DealeReturnID, CheckOrderID };
            }
            else
            {
                sql = @"p_ReCalcStockByCustomer 
                                       @DataTable =@DataTable,
                                       @CustomerTable=@CustomerTable,@Customer_ID=@Customer_ID,
                                       @GoodsTable=@GoodsTable,@Goods_No=@Goods_No,@StartDate=@StartDate,
                                       @EndDate=@EndDate";
                names = new string[] { "@DataTable", "@CustomerTable", "@Customer_ID", "@GoodsTable", "@Goods_No", "@StartDate", "@EndDate" };
                values = new object[] { tmpStock, customerTable,
                                     customer_ID,
                                     goodsTable,
                                     goods_No,
                                   (!startDate.Equals(DateTime.MinValue) ? startDate.ToString("yyyy-MM-dd") : "1900-01-01"),
                                   (!endDate.Equals(DateTime.MinValue) ? endDate.ToString("yyyy-MM-dd") : "2100-01-01") };
            }

            ExecuteSqlWithParameters(da, sql, names, values);
            return tmpStock;
        }
        /// <summary>
        /// 重新计算（每个客户的）库存数。放入到暂时表中。
        /// </summary>
        /// <param name="da"></param>
        /// <param name="customerTable"></param>
        /// <param name="customer_ID"></param>
        /// <param name="goodsTable"></param>
        /// <param name="goods_No"></param>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        /// <returns></returns>
        public static string ReCalcStockByCustomer(DataAccess da,
            string customerTable,
            string customer_ID,
            string goodsTable,
            string goods_No,
            DateTime startDate,
            DateTime endDate)
        {
            // Passes the four IDs as empty strings, which gives eleven arguments and selects the
            // overload without CheckOrderID; the plain seven-argument form keeps the mode switch
            // working for DataAccess callers.
            return ReCalcStockByCustomer(da, customerTable, customer_ID,
                goodsTable, goods_No, startDate, endDate, string.Empty, string.Empty, string.Empty, string.Empty);
        }

        /// <summary>
        /// 根据检查出仓库有货的货品，在途单据
        ///(接收在途，分配在途，上架在途，移库在途，锁定在途，拦截在途 都要计算在途单据)
        /// </summary>
        /// <param name="warehouse_No"></param>
        /// <param name="dsWarehouse"></param>
        /// <returns></returns>
        public static DataSet GetStockByWarehouseForWayBill(string warehouse_No, DataSet dsWarehouse)
        {
            // Lists the in-transit documents for one warehouse, or for a list of warehouses given
            // as a DataSet, on a connection this method opens and closes itself.
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                #region SQL
                // tmpTable is named here and filled by ReCalcStockByWarehouseForWay below; the
                // SELECT then reads it as the document list.
                string tmpTable = DatabaseService.NewTempTableName();
                string tmpStockTable = string.Empty;
                // Without a warehouse number the first table of dsWarehouse is uploaded as a temp
                // table and used as the warehouse list; with no DataSet or no table the method
                // returns null without running any calculation.
                if (string.IsNullOrWhiteSpace(warehouse_No))
                {
                    if (dsWarehouse == null || dsWarehouse.Tables.Count < 1)
                        return null;
                    tmpStockTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dsWarehouse.Tables[0]);
                }
                // The 1900-01-01 to 2900-01-01 range covers every document date, so no date filter
                // applies.
                ReCalcStockByWarehouseForWay(db, conn, tmpStockTable, warehouse_No,
                    string.Empty, string.Empty, new DateTime(1900, 1, 1), new DateTime(2900, 1, 1), true, tmpTable);
                // Each row's date, source and operator come from Delivery when BillType is
                // 'WMoveOut' and from DealeReturn (with the customer's Abbrev) when it is
                // 'CShopRtn'; any other type gets ''. Rows named '仓库在途结存' are left out. The
                // receiving warehouse comes from @Warehouse_No for every row.
                string sql = string.Format(@"SELECT a.BillType, a.BillName, a.BillID
                                                ,CASE a.BillType WHEN 'WMoveOut' THEN D.Delivery_Date WHEN 'CShopRtn' THEN R.Return_Date ELSE '' END BillDate
                                                ,CASE a.BillType WHEN 'WMoveOut' THEN D.Warehouse_No WHEN 'CShopRtn' THEN R.Customer_ID ELSE '' END OutItemID
                                                ,CASE a.BillType WHEN 'WMoveOut' THEN WD.Warehouse_Na WHEN 'CShopRtn' THEN CT.Abbrev ELSE '' END OutItemAbv
                                                ,W.Warehouse_No AS InItemID, W.Warehouse_Na AS InItemAbv
                                                ,CASE a.BillType WHEN 'WMoveOut' THEN D.Operator WHEN 'CShopRtn' THEN R.Operator ELSE '' END Operator
                                            FROM {0} a  
                                            LEFT JOIN Delivery D ON a.BillID=D.DeliveryID AND a.BillType = 'WMoveOut'
                                            LEFT JOIN Warehouse WD ON D.Warehouse_No=WD.Warehouse_No 
                                            LEFT JOIN DealeReturn R ON a.BillID=R.DealeReturnID AND a.BillType = 'CShopRtn'
                                            LEFT JOIN Customer CT ON R.Customer_ID=CT.Customer_ID 
                                            LEFT JOIN Warehouse W ON W.Warehouse_No=@Warehouse_No
                                            WHERE a.BillName <> '仓库在途结存'                                      
                        ", tmpTable);
                #endregion
                DbCommand cmd = db.GetSqlStringCommand(sql);
                // A null warehouse number is bound as '', so in the list-of-warehouses case the
                // InItem columns come from whichever warehouse, if any, has an empty number.
                db.AddInParameter(cmd, "@Warehouse_No", DbType.AnsiString, warehouse_No ?? string.Empty);
                cmd.Connection = conn;
                // ExecuteDataSet runs on this method's connection; the temp tables created above
                // are read before the using block closes it.
                return db.ExecuteDataSet(cmd);
            }
        }

        /// <summary>
        /// 根据检查出客户有货的货品，在途单据
        /// </summary>
        /// <param name="customer_ID"></param>
        /// <param name="dsCustomer"></param>
        /// <returns></returns>
        public static DataSet GetStockByCustomerForWayBill(string customer_ID, DataSet dsCustomer)
        {
            // Customer counterpart of GetStockByWarehouseForWayBill: same flow, with a DataSet of
            // customers used when no customer ID is given.
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                #region SQL
                string tmpTable = DatabaseService.NewTempTableName();
                string tmpStockTable = string.Empty;
                // Without a customer ID, a missing DataSet or one with no tables returns null
                // before any work.
                if (string.IsNullOrWhiteSpace(customer_ID))
                {
                    if (dsCustomer == null || dsCustomer.Tables.Count < 1)
                        return null;
                    tmpStockTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dsCustomer.Tables[0]);
                }
                // The same all-dates range as the warehouse version; tmpTable receives the
                // documents the SELECT reads.
                ReCalcStockByCustomerForWay(db, conn, tmpStockTable, customer_ID,
                    string.Empty, string.Empty, new DateTime(1900, 1, 1), new DateTime(2900, 1, 1), true, tmpTable);
                // 'Wout' rows take their details from Delivery and the warehouse; 'CMoveOut' rows
                // take them from ShopTOut and the source shop's Customer row. Rows named '店铺在途结存'
                // are excluded, and the receiving side is always the customer bound to
                // @Customer_ID.
                string sql = string.Format(@"SELECT a.BillType, a.BillName, a.BillID
                                                ,CASE a.BillType WHEN 'Wout' THEN D.Delivery_Date WHEN 'CMoveOut' THEN S.Tout_Date ELSE '' END BillDate
                                                ,CASE a.BillType WHEN 'Wout' THEN D.Warehouse_No WHEN 'CMoveOut' THEN S.ToutShop ELSE '' END OutItemID
                                                ,CASE a.BillType WHEN 'Wout' THEN WD.Warehouse_Na WHEN 'CMoveOut' THEN SC.Abbrev ELSE '' END OutItemAbv
                                                ,CT.Customer_ID AS InItemID, CT.Abbrev AS InItemAbv
                                                ,CASE a.BillType WHEN 'Wout' THEN D.Operator WHEN 'CMoveOut' THEN S.Operator ELSE '' END Operator
                                            FROM {0} a  
                                            LEFT JOIN Delivery D ON D.DeliveryID=A.BillID AND A.BillType='Wout'
                                            LEFT JOIN Warehouse WD ON D.Warehouse_No=WD.Warehouse_No 
                                            LEFT JOIN ShopTOut S ON S.ShopToutID=A.BillID AND A.BillType='CMoveOut'
                                            LEFT JOIN Customer SC ON S.ToutShop=SC.Customer_ID 
                                            LEFT JOIN Customer CT ON CT.Customer_ID=@Customer_ID
                                            WHERE a.BillName <> '店铺在途结存'                                      
                        ", tmpTable);
                #endregion
                DbCommand cmd = db.GetSqlStringCommand(sql);
                db.AddInParameter(cmd, "@Customer_ID", DbType.AnsiString, customer_ID ?? string.Empty);
                cmd.Connection = conn;
                return db.ExecuteDataSet(cmd);
            }
        }

        /// <summary>
        /// 计算可用库存（通用）
        /// </summary>
        /// <param name="db">
        /// 数据库
        /// </param>
        /// <param name="conn">
        /// 链接
        /// </param>
        /// <param name="ksCustomer_ID">
        /// 客户
        /// </param>
        /// <param name="goodsTable">
        /// 货票表
        /// </param>
        /// <param name="date">
        /// 日期
        /// </param>
        /// <returns></returns>
        private static string CalcUsableStockByO2oKsCustomer(Database db, DbConnection conn, DbTransaction trans,
            string ksCustomer_ID, string goods_No, string goodsTable,
            DateTime date)
        {
            // Runs p_GetUsableStockByKSCustomer into a new temp table and returns its name; either
            // a single goods number or a goods table name narrows the calculation, and the other
            // is passed as ''.
            string sTable = DatabaseService.NewTempTableName();

            DbCommand cmd = db.GetStoredProcCommand("p_GetUsableStockByKSCustomer");
            db.AddInParameter(cmd, "@KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
            db.AddInParameter(cmd, "@Goods_No", DbType.AnsiString, goods_No);
            db.AddInParameter(cmd, "@GoodsTable", DbType.AnsiString, goodsTable);
            // Unlike the recalculation procedures, the end date is sent as a typed Date, not as
            // formatted text.
            db.AddInParameter(cmd, "@EndDate", DbType.Date, date);
            db.AddInParameter(cmd, "@DataTable", DbType.AnsiString, sTable);
            cmd.Connection = conn;
            // CommandTimeout is measured in seconds, so 60000 allows about 16.7 hours before the
            // call is abandoned.
            cmd.CommandTimeout = 60000; //执行时间至少需要 1分钟，否则程序出错
            // Every call in this code passes null, so the command runs outside any transaction.
            if (trans != null)
                cmd.Transaction = trans;
            cmd.ExecuteNonQuery();

            return sTable;
        }

        /// <summary>
        /// 18-01-25 比较可用库存，返回SaleQt>UsableStockQt的数据（控制 数量<库存数）
        /// </summary>
        /// <param name="ksCustomer_ID">
        /// 仓库
        /// </param>
        /// <param name="dsDetail">
        /// 明细
        /// </param>
        /// <returns></returns>
        public static DataSet CompareUsableStockByO2oKsCustomer(string ksCustomer_ID, DataSet dsDetail)
        {
            //返回结果
            DataSet dsReturn = null;
            // Returns the goods/colour/length/size lines of dsDetail whose requested quantity is
            // greater than today's usable stock for ksCustomer_ID.
            DbCommand cmd = null;
            string sql = string.Empty;
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                // dsDetail must hold at least one table with Goods_No, ColorID, Long, Size and
                // Quantity columns; that table is uploaded as a temp table on this connection.
                string dataTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dsDetail.Tables[0]);
                string dataTableGoodsNo = DatabaseService.NewTempTableName();
                // The distinct goods numbers become the goods table, so stock is calculated only
                // for goods that appear in the detail.
                sql = string.Format("SELECT DISTINCT Goods_No INTO [{0}] FROM [{1}]", dataTableGoodsNo, dataTable);
                cmd = db.GetSqlStringCommand(sql);
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();
                //计算可用库存
                string dataTableStock = CalcUsableStockByO2oKsCustomer(db, conn, null, ksCustomer_ID, string.Empty,
                    dataTableGoodsNo, DateTime.Today.Date);
                //库存Size转置结果，列合并
                string dataTableStockByColSize = DatabaseService.NewTempTableName();
                // The usable-stock rows are reshaped into the per-size layout (Goods_No, ColorID,
                // Long, Size, Quantity) that the INSERT below reads.
                Generic.GetColDataFromSize(db, conn, dataTableStock, dataTableStockByColSize);
                //创建 获取临时数据 表
                string tmpTable = DatabaseService.NewTempTableName();
                // Detail quantities go in as SaleQt with UsableStockQt 0, and CAST(0 AS INT) fixes
                // UsableStockQt as an INT column for the stock rows added next.
                sql = string.Format(@"
                                SELECT Goods_No, ColorID, Long, Size, Quantity As SaleQt, CAST(0 AS INT) AS UsableStockQt 
                                INTO [{0}] FROM [{1}]", tmpTable, dataTable);
                cmd = db.GetSqlStringCommand(sql);
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();
                //加载库存表数据
                sql = string.Format(@"
                                INSERT INTO [{0}]( Goods_No, ColorID, Long, Size, SaleQt, UsableStockQt )
                                SELECT Goods_No, ColorID, Long, Size, 0, Quantity 
                                FROM [{1}]", tmpTable, dataTableStockByColSize);
                cmd = db.GetSqlStringCommand(sql);
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();
                //返回超出可用库存的数据
                sql = string.Format(@"
                                SELECT A.Goods_No, G.Goods_Name, A.ColorID, GC.Color, A.Long, A.Size, SUM(A.SaleQt) AS SaleQt, SUM(A.UsableStockQt) AS UsableStockQt
                                FROM [{0}] A
                                     INNER JOIN Goods G ON A.Goods_No = G.Goods_No
                                     INNER JOIN vGoodsColor GC ON A.Goods_No = GC.Goods_No AND A.ColorID = GC.ColorID
                                GROUP BY A.Goods_No, G.Goods_Name, A.ColorID, GC.Color, A.Long, A.Size
                                HAVING SUM(A.SaleQt) > SUM(A.UsableStockQt)
                                ", tmpTable);
                cmd = db.GetSqlStringCommand(sql);
                cmd.Connection = conn;
                dsReturn = db.ExecuteDataSet(cmd);

            }

            // dsReturn stays null only if an exception leaves the using block before the final
            // query.
            return dsReturn;
        }

        /// <summary>
        /// 18-01-25
        /// 获取 竖列数据，计算可用库存
        /// </summary>
        /// <param name="ksCustomer_ID"></param>
        /// <param name="goods_No"></param>
        /// <param name="colorID"></param>
        /// <param name="goodsLong"></param>
        /// <param name="goodsSize"></param>
        /// <param name="dsGoods"></param>
        /// <param name="date"></param>
        /// <param name="likeGoodsNo"></param>
        /// <param name="showZeroData"></param>
        /// <param name="showDpPrice"></param>
        /// <returns></returns>
        public static DataSet GetUsableVerticalStockByO2oKsCustomer(string userNo,
            string ksCustomer_ID, string barcode, string goods_No,
            string colorID, string goodsLong, string goodsSize, DataSet dsGoods,
            DateTime date, bool likeGoodsNo, bool showZeroData, bool showDpPrice, bool isBarcodeFilterGoodsNo)
        {
            // Produces one row per goods/colour/length/size with usable stock for ksCustomer_ID as
            // of date, chosen by barcode, goods number (exact or partial), colour and size, or all
            // goods the user may see by brand.
            DataSet ds = null;
            Database db = DatabaseService.NewDatabase(true);
            DbCommand cmd = null;
            StringBuilder sbSql = new StringBuilder();
            // allgoods is set only when no barcode, goods, colour, length or size is given; it
            // later removes the colour and size filters.
            bool allgoods = false;
            string strGoodsTable = string.Empty;
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();

                //参数状况
                //1、有精确条码，以精准条码 物料和颜色尺码为准，模糊条码 以物料为准。  barcode,goods_No
                //2、没条码，只有物料  goods_No
                //3、没条码，物料、颜色 、尺码同时录入 goods_No, colorID, goodsLong, goodsSize
                //4、没条码，物料 模糊录入，、颜色 、尺码同时录入  goods_No, colorID, goodsLong, goodsSize
                //5、  都为空，进行全部物料计算  
                if (!string.IsNullOrEmpty(barcode))//1
                {
                    // The barcode lookup replaces goods_No and, unless isBarcodeFilterGoodsNo is
                    // set, colour, length and size; an unknown barcode returns null before any
                    // stock is calculated.
                    DataTable dtBarcode = GetBarcodeData(barcode);
                    if (dtBarcode.Rows.Count == 0)
                        return null;
                    DataRow dr = dtBarcode.Rows[0];
                    goods_No = dr["Goods_No"].ToString();
                    if (isBarcodeFilterGoodsNo)//18-10-30 增加条件选择，当勾选‘条码过滤物料’选择的时候，只按物料查询，不限定颜色尺码
                    {
                        colorID = string.Empty;
                        goodsLong = string.Empty;
                        goodsSize = string.Empty;
                    }
                    else
                    {
                        colorID = dr["ColorID"].ToString();
                        goodsLong = dr["Long"].ToString();
                        goodsSize = dr["Size"].ToString();
                    }
                }
                else
                {
                    string strRTable = string.Empty;
                    // The all-brand check decides whether the goods lists built below are limited
                    // through RightBrand; the barcode path skips it and passes no goods table.
                    bool existRight = ExistsAllRightForBrand(userNo, false, out strRTable);

                    if (string.IsNullOrEmpty(goods_No) && string.IsNullOrEmpty(colorID) &&
                        string.IsNullOrEmpty(goodsLong) && string.IsNullOrEmpty(goodsSize))//5
                    {
                        allgoods = true;
                        // Without a goods DataSet the list is every goods number the user's brand
                        // rights allow; with one, its first table is used as the list.
                        if (dsGoods == null)
                        {
                            StringBuilder sb = new StringBuilder();
                            GetGoodsByBrandRight(sb, userNo, db, conn, existRight, "", out strGoodsTable);
                        }
                        else
                        {

                            DataTable dtTmp = dsGoods.Tables[0];
                            // The first column of the caller's table is renamed Goods_No in place,
                            // so the uploaded temp table has the column name the stock procedure
                            // reads; the caller's DataSet keeps that new name.
                            dtTmp.Columns[0].ColumnName = "Goods_No";
                            strGoodsTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dtTmp);
                        }
                    }
                    else
                    {
                        //2的情况
                        //如果设置为模糊录入就模糊获取商品数据，然后再根据物料去查，
                        //如果非模糊，直接获取
                        if (likeGoodsNo)
                        {
                            // Partial matching builds a goods table of every permitted goods
                            // number containing goods_No, or all permitted goods when goods_No is
                            // empty.
                            if (string.IsNullOrEmpty(goods_No))
                            {
                                StringBuilder sb = new StringBuilder();
                                GetGoodsByBrandRight(sb, userNo, db, conn, existRight, "", out strGoodsTable);
                            }
                            else
                            {
                                StringBuilder sb = new StringBuilder();
                                GetGoodsByBrandRight(sb, userNo, db, conn, existRight, goods_No, out strGoodsTable, true);
                            }

                            // goods_No is cleared so the stock procedure filters by the goods
                            // table instead of one exact number.
                            goods_No = "";
                        }
                        else
                            strGoodsTable = "";
                    }
                }
                // Every branch arrives here with either a goods number, a goods table, or both
                // empty; the result stays on this connection for the pivot below.
                string tmpTable = CalcUsableStockByO2oKsCustomer(db, conn, null, ksCustomer_ID, goods_No, strGoodsTable, date);
                string strColDataTable = DatabaseService.NewTempTableName();
                // p_GetColDataFromSize writes the stock into strColDataTable in the per-size
                // layout queried below.
                cmd = db.GetStoredProcCommand("p_GetColDataFromSize");
                db.AddInParameter(cmd, "@RowTable", DbType.AnsiString, tmpTable);
                db.AddInParameter(cmd, "@ColTable", DbType.AnsiString, strColDataTable);
                // @IsDelNull = 0 is sent only when zero rows are wanted; otherwise the parameter
                // is left out and the procedure's default applies.
                if (showZeroData)
                {
                    db.AddInParameter(cmd, "@IsDelNull", DbType.Int16, 0);
                }
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();
                sbSql.Length = 0;
                sbSql.AppendLine("SELECT a.Goods_No goodsID, g.Goods_name goodsName, a.colorID, c.color colorName, a.Long goodsLong, a.Size GoodsSize, a.Quantity");
                // The price columns use Goods.UnitPrice, so DpAmount is UnitPrice times Quantity,
                // e.g. 120 × 3 = 360.
                if (showDpPrice)
                    sbSql.AppendLine(" ,g.UnitPrice DpPrice, g.UnitPrice*a.Quantity DpAmount");
                sbSql.AppendLine(string.Format(" FROM [{0}] a", strColDataTable));
                sbSql.AppendLine("LEFT JOIN Goods g ON a.Goods_No = g.Goods_No");
                sbSql.AppendLine("LEFT JOIN vGoodsColor c ON a.Goods_No = c.Goods_No AND a.colorID = c.colorID");
                sbSql.AppendLine("WHERE 1 = 1 ");
                // Colour, length and size filters apply only to values that are present, e.g. a
                // barcode that sets colour and size but an empty length filters on the first two
                // only.
                if (!allgoods)
                {
                    //对颜色和尺码来做筛选...
                    if (!string.IsNullOrEmpty(colorID))
                        sbSql.AppendLine(" AND a.ColorID = @ColorID");
                    if (!string.IsNullOrEmpty(goodsLong))
                        sbSql.AppendLine(" AND a.Long = @Long");
                    if (!string.IsNullOrEmpty(goodsSize))
                        sbSql.AppendLine(" AND a.Size = @Size");
                }
                cmd = db.GetSqlStringCommand(sbSql.ToString());
                // All three parameters are always bound, trimmed, even when their conditions were
                // not added to the SQL.
                db.AddInParameter(cmd, "@ColorID", DbType.AnsiString, (colorID ?? string.Empty).Trim());
                db.AddInParameter(cmd, "@Long", DbType.AnsiString, (goodsLong ?? string.Empty).Trim());
                db.AddInParameter(cmd, "@Size", DbType.AnsiString, (goodsSize ?? string.Empty).Trim());
                cmd.Connection = conn;
                // The result is a single table; the temp tables are read before the connection
                // closes.
                ds = db.ExecuteDataSet(cmd);
            }
            return ds;
        }

        #region ======获取物料数据（修改权限筛选）======
        /// <summary>
        /// 18-03-12 获取物料数据（修改权限筛选）
        /// </summary>
        /// <param name="sb"></param>
        /// <param name="userNo"></param>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="existsAllRightForBrand"></param>
        /// <param name="goods_no"></param>
        /// <param name="tmpGoods"></param>
        /// <param name="likeGoodsNo"></param>
        /// <returns></returns>
         private static string GetGoodsByBrandRight(StringBuilder sb, string userNo, Database db, DbConnection conn,
            bool existsAllRightForBrand, string goods_no, out string tmpGoods, bool likeGoodsNo = false)
        {
            // Creates a goods temp table, fills it from Goods filtered by the user's brand rights
            // and an optional partial goods number, and indexes it on Goods_No; the name is both
            // returned and written to tmpGoods.
            tmpGoods = DatabaseService.NewTempTableName();
            // The caller's StringBuilder is cleared and used as scratch space for this statement
            // only.
            sb.Length = 0;
            sb.AppendLine("SELECT g.Goods_No INTO " + tmpGoods + " FROM Goods g ");
            // Without the all-brand right, the INNER JOIN keeps only goods whose Brand has a
            // RightBrand row for this user.
            if (!existsAllRightForBrand)
            {
                sb.AppendLine("INNER JOIN RightBrand rb ON g.Brand=rb.Brand");
                sb.AppendLine("AND rb.UserNo=@UserNo");
            }
            // The LIKE filter applies only when partial matching is requested and goods_no is not
            // blank; otherwise every permitted goods number is taken.
            if (likeGoodsNo && !string.IsNullOrWhiteSpace(goods_no))
            {
                sb.AppendLine("WHERE g.Goods_No LIKE @Goods_No");
            }
            // The index is created in the same batch, right after SELECT INTO, so it exists before
            // the stock procedure reads the table.
            sb.AppendLine(" CREATE NONCLUSTERED INDEX [IX_Goods_No] ON [dbo].[" + tmpGoods + "] ( Goods_No ) ON [PRIMARY]");

            DbCommand cmd = db.GetSqlStringCommand(sb.ToString());
            db.AddInParameter(cmd, "@UserNo", DbType.AnsiString, userNo);
            // The value is wrapped in % on both sides, so "A12" matches "XA123"; any % or _ inside
            // goods_no also acts as a wildcard. The parameter is bound even when the LIKE clause
            // is absent.
            db.AddInParameter(cmd, "@Goods_No", DbType.AnsiString, "%" + goods_no + "%");
            cmd.Connection = conn;
            cmd.ExecuteNonQuery();
            return tmpGoods;
        }
        #endregion ==========

        #region ======首创 RightBrand权限 公共方法，检查是否存在 全部品牌的权限数据======
        /// <summary>
        /// 首创 RightBrand权限 公共方法，检查是否存在 全部品牌的权限数据
        /// </summary>
        /// <param name="userNo">用户</param>
        /// <param name="editRight">是否编辑权限，对应的权限表不同</param>
        /// <returns>是否存在</returns>
        public static bool ExistsAllRightForBrand(string userNo, bool editRight, out string rightBrandTableName)
        {
            #region SQL
            // Checks whether the user has a '全部' row in the brand-right table, meaning rights to
            // every brand; the chosen table name is returned through rightBrandTableName.
            string existsSql = "IF EXISTS (SELECT * FROM {0} WHERE UserNo=@UserNo AND Brand=@All)";
            StringBuilder sbSql = new StringBuilder();
            // RightBrandEdit is used only when edit rights are asked for and that table exists;
            // every other case falls back to RightBrand.
            if (editRight && Generic.ExistsTable("RightBrandEdit"))
            {
                // The table name is inserted with AppendFormat, while user and brand values stay
                // parameters; no line break is needed before SET because the closing parenthesis
                // ends the condition.
                sbSql.AppendFormat(existsSql, "RightBrandEdit");
                rightBrandTableName = "RightBrandEdit";
            }
            else
            {
                sbSql.AppendFormat(existsSql, "RightBrand");
                rightBrandTableName = "RightBrand";
            }
            // @Exists is assigned only when a matching row exists; otherwise the output comes back
            // unset (NULL on SQL Server), and the result depends on how
            // ConvertService.ConvertToBool treats that value.
            sbSql.AppendLine("SET @Exists = 1");
            DataAccess da = new DataAccess();
            IDataParameter[] dbParams = new IDataParameter[3];
            dbParams[0] = da.AddParameter("@UserNo", DataAccess.DataType.STRING);
            dbParams[0].Value = userNo;
            dbParams[1] = da.AddParameter("@All", DataAccess.DataType.STRING);
            dbParams[1].Value = "全部";
            // @Exists is a 4-byte INT marked Output, so its value can be read from dbParams[2]
            // after execution.
            dbParams[2] = da.AddParameter("@Exists", DataAccess.DataType.INT, 4);
            dbParams[2].Direction = ParameterDirection.Output;
            DataAccess.CommandStruct cmdStruct = new DataAccess.CommandStruct();
            cmdStruct.CommandText = sbSql.ToString();
            cmdStruct.CommandType = CommandType.Text;
            cmdStruct.Parameters = dbParams;
            da.ExecuteNonQuery(cmdStruct);
            // true means the user has the all-brand right, so callers such as
            // GetUsableVerticalStockByO2oKsCustomer skip the RightBrand join.
            return ConvertService.ConvertToBool(dbParams[2].Value);
            #endregion
        }

        #endregion

    }
}
