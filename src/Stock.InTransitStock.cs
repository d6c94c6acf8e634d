/*
 * Reads and rebuilds in-transit stock data for warehouses and customers through a mix of
 * Regent.DB, Enterprise Library commands and stored procedures. Most operations come in warehouse
 * and customer pairs that differ only in the key column, the procedure names and the history
 * table. Snapshot generation runs in a fixed order on one open connection: recalculate into a temp
 * table, then delete, create, insert and summarise inside one transaction, then publish the table
 * name and drop the temp table. The query methods either run one parameterised statement or first
 * copy a caller's DataTable into a temp table that the statement then filters against.
 */
using Regent.DB;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Text;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Fgs.DAL
{
    public partial class Stock
    {
        /// <summary>
        /// Builds one grid per color and length of a single goods item, with usable stock per size
        /// beside unfinished futures per size. Each of the two helpers returns a table name, and
        /// the final query joins those tables by name. The same DataAccess instance is passed to
        /// both helpers and to the final query, so all three go through one object.
        /// </summary>
        public static DataSet GetUsableStockIncludeFuturesNotFinishTable(string userNo, string warehouse_No, string customer_ID, string goods_No,
           string sortingID, string applyOutID, string wareLoadOutID, string registerKey)
        {
            // The size count decides how many S1..Sn columns are read from both source tables and
            // written to the result.
            int sizeCount = Generic.GetMaxSizeCount();
            Regent.DB.DataAccess da = new Regent.DB.DataAccess();
            try
            {
                // Set before the helper calls and reset in the finally block, so the flag covers
                // the helpers and the final query but no later use of this object.
                da.ManualConnection = true;
                bool backBillToProductionDepartment = false;
                // The usable-stock helper gets an empty customer and an empty fourth argument, so
                // only the warehouse and the bill keys narrow it.
                string tableStockRest = GetUsableStockTable(da, userNo, warehouse_No, string.Empty,
                    goods_No, string.Empty, sortingID, applyOutID, wareLoadOutID, registerKey);
                // Besides the table name, this returns whether futures are counted against the
                // current store, which only changes the column captions below.
                string tableFuturesNotFinish = GetFuturesNotFinishTable(da, sizeCount, customer_ID, goods_No,
                    sortingID, out backBillToProductionDepartment);
                StringBuilder sql = new StringBuilder();
                // The goods number in the output comes from the parameter, not from a row, so
                // every result row carries the requested code trimmed.
                sql.AppendLine("SELECT LTRIM(RTRIM(@Goods_No)) Goods_No,g.Goods_Name, RTRIM(LTRIM(a.ColorID)) AS ColorID,clr.Color,RTRIM(LTRIM(a.Long)) AS Long ");
                StringBuilder sizeTotal = new StringBuilder();
                // The total expression starts at "0" so that each size can add "+ISNULL(...)"
                // without a leading operator. For two sizes it reads
                // 0+ISNULL(a.S1,0)+ISNULL(a.S2,0), and a null size counts as zero instead of
                // nulling the whole total.
                sizeTotal.Append("0");
                for (int i = 1; i <= sizeCount; i++)
                {
                    // Captions use "group$column", such as the usable-stock group with S1, which
                    // lets the caller split each caption into a header band and a size column.
                    sql.AppendFormat(",SUM(a.S{0}) [可用库存$S{0}]", i);
                    sizeTotal.AppendFormat("+ISNULL(a.S{0},0)", i);
                }
                sql.AppendFormat(",SUM({0}) [可用库存$合计]", sizeTotal);
                // The builder is cleared and re-seeded with "0" so that the futures total sums
                // only b columns and none of the usable-stock terms.
                sizeTotal.Length = 0;
                sizeTotal.Append("0");
                for (int i = 1; i <= sizeCount; i++)
                {
                    // The futures columns hold the same sizes under one of two caption groups. The
                    // flag from the futures helper picks the current-store caption or the plain
                    // one.
                    if (backBillToProductionDepartment)
                        sql.AppendFormat(",SUM(b.S{0}) [当前店铺期货未完成$S{0}]", i);
                    else
                        sql.AppendFormat(",SUM(b.S{0}) [期货未完成$S{0}]", i);//开单期货
                    sizeTotal.AppendFormat("+ISNULL(b.S{0},0)", i);
                }
                if (backBillToProductionDepartment)
                    sql.AppendFormat(",SUM({0}) [当前店铺期货未完成$合计]", sizeTotal);
                else
                    sql.AppendFormat(",SUM({0}) [期货未完成$合计]", sizeTotal);
                // A LEFT JOIN keeps every color and length that has usable stock even with no
                // matching futures row. In that case the futures sums come back NULL while the
                // futures total comes back 0, because of the ISNULL terms.
                sql.AppendFormat(" FROM [{0}] a LEFT JOIN [{1}] b ON a.ColorID=b.ColorID AND a.Long=b.Long", tableStockRest, tableFuturesNotFinish);
                // Goods is joined on the parameter, not on a row column, so it adds exactly one
                // name to every row.
                sql.AppendLine("     INNER JOIN Goods g ON g.Goods_No=@Goods_No");
                // The inner join to vGoodsColor drops usable-stock rows whose color has no entry
                // for this goods number.
                sql.AppendLine("     INNER JOIN vGoodsColor clr ON clr.Goods_No=@Goods_No AND a.ColorID=clr.ColorID");
                // The Long and color values are grouped before trimming, so rows that differ only
                // in padding stay separate groups even though they print alike.
                sql.AppendLine("GROUP BY g.Goods_Name,a.ColorID,clr.Color,a.Long");
                IDataParameter[] parameters = new IDataParameter[]
                {
                    da.AddParameter("@Goods_No", DataAccess.DataType.TextType),
                };
                // The one parameter is used in the SELECT list and in both joins, so the whole
                // statement works on a single goods number.
                parameters[0].Value = goods_No;
                DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
                cs.CommandText = sql.ToString();
                cs.Parameters = parameters;
                cs.CommandType = CommandType.Text;
                return da.ExecuteQueryDataSet(cs);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Runs on success and on failure, so the connection is closed and the flag is
                // restored even when a helper throws.
                da.Close();
                da.ManualConnection = false;
            }
        }
        #region 按 仓库／客户 删除历史库存数据
        /// <summary>
        /// 按仓库删除当天已生成的历史库存
        /// </summary>
        /// <param name="warehouse_No">仓库编号</param>
        /// <param name="date">指定日期</param>
        public static void DeleteHStockByWarehouseForWay(string warehouse_No, DateTime date)
        {
            // Creates a new Database and passes null for the connection and the transaction, so
            // the overload below runs the procedure on a connection it opens itself, outside any
            // transaction.
            Database db = DatabaseService.NewDatabase();
            DeleteHStockByWarehouseForWay(db, null, null, warehouse_No, date);
        }
        /// <summary>
        /// 按客户删除当天已生成的历史库存
        /// </summary>
        /// <param name="customer_ID">客户编号</param>
        /// <param name="date">指定日期</param>
        public static void DeleteHStockByCustomerForWay(string customer_ID, DateTime date)
        {
            // Same as the warehouse variant: with no connection or transaction given, the delete
            // is committed on its own.
            Database db = DatabaseService.NewDatabase();
            DeleteHStockByCustomerForWay(db, null, null, customer_ID, date);
        }
        /// <summary>
        /// 按仓库删除当天已生成的历史库存
        /// </summary>
        /// <param name="db">Enterprise数据库访问对象</param>
        /// <param name="conn">链接</param>
        /// <param name="tran">事务</param>
        /// <param name="warehouse_No">仓库编号</param>
        /// <param name="date">指定日期</param>
        public static void DeleteHStockByWarehouseForWay(Database db, DbConnection conn, DbTransaction tran, string warehouse_No, DateTime date)
        {
            // The stored procedure gets the date as a "yyyy-MM-dd" string, so any time-of-day in
            // the argument is dropped. Every call for the same calendar day targets the same
            // snapshot.
            DbCommand dc = db.GetStoredProcCommand("p_DeleteHStockByWarehouseForWay");
            db.AddInParameter(dc, "Warehouse_No", DbType.AnsiString, warehouse_No);
            db.AddInParameter(dc, "StockDate", DbType.AnsiString, date.ToString("yyyy-MM-dd"));
            // The transaction is attached only when one is given, so the delete can join a larger
            // unit of work such as the snapshot rebuild.
            if (tran != null)
                dc.Transaction = tran;
            // With an explicit connection, the command runs directly on it and the caller must
            // have opened it. Without one, Enterprise Library opens and closes a connection for
            // this single call.
            if (conn != null)
            {
                dc.Connection = conn;
                dc.ExecuteNonQuery();
            }
            else
            {
                db.ExecuteNonQuery(dc);
            }
        }
        /// <summary>
        /// 按客户删除当天已生成的历史库存
        /// </summary>
        /// <param name="db">Enterprise数据库访问对象</param>
        /// <param name="conn">链接</param>
        /// <param name="tran">事务</param>
        /// <param name="customer_ID">客户编号</param>
        /// <param name="date">指定日期</param>
        public static void DeleteHStockByCustomerForWay(Database db, DbConnection conn, DbTransaction tran, string customer_ID, DateTime date)
        {
            // Mirrors the warehouse delete but keys on Customer_ID and calls the customer
            // procedure.
            DbCommand dc = db.GetStoredProcCommand("p_DeleteHStockByCustomerForWay");
            db.AddInParameter(dc, "Customer_ID", DbType.AnsiString, customer_ID);
            db.AddInParameter(dc, "StockDate", DbType.AnsiString, date.ToString("yyyy-MM-dd"));
            if (tran != null)
                dc.Transaction = tran;
            if (conn != null)
            {
                dc.Connection = conn;
                dc.ExecuteNonQuery();
            }
            else
            {
                db.ExecuteNonQuery(dc);
            }
        }
        #endregion

        #region 按 仓库/客户 重算库存数据
        /// <summary>
        /// Creates a fresh temp table name and hands it to the procedure as DataTable for the
        /// recalculated stock. The name is returned, so the caller owns the table and must drop it.
        /// Empty table and goods filters are passed on as they are, and their meaning is left to
        /// the procedure.
        /// </summary>
        public static string ReCalcStockByWarehouseForWay(Database db, DbConnection conn, string warehouseTable
            , string warehouse_No, string goodsTable, string goods_No, DateTime startDate, DateTime endDate, bool isTotal, string billDataTable)
        {
            string tempTable = DatabaseService.NewTempTableName();
            DbCommand dc = db.GetStoredProcCommand("p_ReCalcStockByWarehouseForWay");
            db.AddInParameter(dc, "DataTable", DbType.AnsiString, tempTable);
            db.AddInParameter(dc, "WarehouseTable", DbType.AnsiString, warehouseTable);
            db.AddInParameter(dc, "Warehouse_No", DbType.AnsiString, warehouse_No);
            db.AddInParameter(dc, "GoodsTable", DbType.AnsiString, goodsTable);
            db.AddInParameter(dc, "Goods_No", DbType.AnsiString, goods_No);
            db.AddInParameter(dc, "StartDate", DbType.AnsiString, startDate.ToString("yyyy-MM-dd"));
            db.AddInParameter(dc, "EndDate", DbType.AnsiString, endDate.ToString("yyyy-MM-dd"));
            db.AddInParameter(dc, "IsTotal", DbType.Boolean, isTotal);
            db.AddInParameter(dc, "BillDataTable", DbType.AnsiString, billDataTable);
            // The command is run with dc.ExecuteNonQuery on the given connection, so conn must
            // already be open. The temp table is written through that connection, where the
            // caller's later statements read it.
            dc.Connection = conn;
            // The timeout is in seconds, so this allows a long recalculation. The customer variant
            // below keeps the provider default.
            dc.CommandTimeout = 60000;
            dc.ExecuteNonQuery();
            return tempTable;
        }
        /// <summary>
        /// Customer counterpart of the warehouse recalculation. It returns a new temp table name
        /// that the caller must drop after use.
        /// </summary>
        public static string ReCalcStockByCustomerForWay(Database db, DbConnection conn, string customerTable
            , string customer_ID, string goodsTable, string goods_No, DateTime startDate, DateTime endDate, bool isTotal, string billDataTable)
        {
            string tempTable = DatabaseService.NewTempTableName();
            DbCommand dc = db.GetStoredProcCommand("p_ReCalcStockByCustomerForWay");
            db.AddInParameter(dc, "DataTable", DbType.AnsiString, tempTable);
            db.AddInParameter(dc, "CustomerTable", DbType.AnsiString, customerTable);
            db.AddInParameter(dc, "Customer_ID", DbType.AnsiString, customer_ID);
            db.AddInParameter(dc, "GoodsTable", DbType.AnsiString, goodsTable);
            db.AddInParameter(dc, "Goods_No", DbType.AnsiString, goods_No);
            db.AddInParameter(dc, "StartDate", DbType.AnsiString, startDate.ToString("yyyy-MM-dd"));
            db.AddInParameter(dc, "EndDate", DbType.AnsiString, endDate.ToString("yyyy-MM-dd"));
            db.AddInParameter(dc, "IsTotal", DbType.Boolean, isTotal);
            db.AddInParameter(dc, "BillDataTable", DbType.AnsiString, billDataTable);
            dc.Connection = conn;
            dc.ExecuteNonQuery();
            return tempTable;
        }
        #endregion

        #region 生成 仓库／客户 历史库存数据
        /// <summary>
        /// 获取仓库历史库存表名
        /// </summary>
        /// <param name="warehouse_No">仓库编号</param>
        /// <param name="date">收据日期</param>
        /// <returns>对应的历史库存表名</returns>
        public static string GetHStockTableNameByWarehouseForWay(string warehouse_No, DateTime date)
        {
            // Asks a stored procedure which history table holds the snapshot for this warehouse
            // and date. The name comes back through an output parameter of up to 50 characters.
            Database db = DatabaseService.NewDatabase();
            DbCommand dc = db.GetStoredProcCommand("p_GetHStockTableNameByWarehouseForWay");
            db.AddInParameter(dc, "Warehouse_No", DbType.AnsiString, warehouse_No);
            db.AddInParameter(dc, "StockDate", DbType.AnsiString, date.ToString("yyyy-MM-dd"));
            db.AddOutParameter(dc, "StockTable", DbType.AnsiString, 50);
            db.ExecuteNonQuery(dc);
            // The output value is passed through ConvertService, so a database null becomes
            // whatever ConvertToString makes of it.
            return ConvertService.ConvertToString(db.GetParameterValue(dc, "StockTable"));
        }

        /// <summary>
        /// 获取客户历史库存表名
        /// </summary>
        /// <param name="customer_ID">客户编号</param>
        /// <param name="date">收据日期</param>
        /// <returns>对应的历史库存表名</returns>
        public static string GetHStockTableNameByCustomerForWay(string customer_ID, DateTime date)
        {
            // Customer counterpart. It resolves the per-customer history table name for the given
            // day through the StockTable output parameter.
            Database db = DatabaseService.NewDatabase();
            DbCommand dc = db.GetStoredProcCommand("p_GetHStockTableNameByCustomerForWay");
            db.AddInParameter(dc, "Customer_ID", DbType.AnsiString, customer_ID);
            db.AddInParameter(dc, "StockDate", DbType.AnsiString, date.ToString("yyyy-MM-dd"));
            db.AddOutParameter(dc, "StockTable", DbType.AnsiString, 50);
            db.ExecuteNonQuery(dc);
            return ConvertService.ConvertToString(db.GetParameterValue(dc, "StockTable"));
        }

        /// <summary>
        /// 重算并保存仓库历史库存
        /// </summary>
        /// <param name="warehouse_No">仓库编号</param>
        /// <param name="date">收据日期</param>
        public static void ReCalcAndSaveHStockByWarehouseForWay(string warehouse_No, DateTime date)
        {
            // Rebuilds one warehouse's in-transit snapshot for a day. The heavy recalculation runs
            // before the transaction, and the replace steps run inside it. The history table name
            // is resolved first on its own connection, because the summary insert below needs it.
            int sizeQuantity = Generic.GetMaxSizeCount();
            string hsTable = GetHStockTableNameByWarehouseForWay(warehouse_No, date);
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                //重算
                string billForWarehouseWay = DatabaseService.NewTempTableName();
                // The range runs from the earliest supported date through the target day with
                // isTotal true, which gives the stock balance as of that day and not a movement
                // for the period.
                string table = ReCalcStockByWarehouseForWay(db, conn, string.Empty, warehouse_No, string.Empty, string.Empty
                    , new DateTime(1900, 1, 1), date, true, billForWarehouseWay);
                // The transaction starts only after the recalculation, so the temp tables are
                // built outside it, and a rollback does not remove them.
                DbTransaction tran = conn.BeginTransaction();
                bool committed = false;
                try
                {
                    //1.删除原有的
                    DeleteHStockByWarehouseForWay(db, conn, tran, warehouse_No, date);
                    //2.新建历史库存
                    DbCommand dcCreateHStockTable = db.GetStoredProcCommand("p_CreateHStockTableByWarehouseForWay");
                    // The create procedure runs after the delete and before any insert, so the
                    // inserts below have their target ready.
                    db.AddInParameter(dcCreateHStockTable, "Warehouse_No", DbType.AnsiString, warehouse_No);
                    db.AddInParameter(dcCreateHStockTable, "StockDate", DbType.AnsiString, date.ToString("yyyy-MM-dd"));
                    dcCreateHStockTable.Connection = conn;
                    dcCreateHStockTable.Transaction = tran;
                    dcCreateHStockTable.ExecuteNonQuery();
                    //3.保存历史库存
                    DbCommand dcInsertHStockTable = db.GetStoredProcCommand("p_InsertHStockByWarehouseForWay");
                    // The header insert takes only the warehouse and date. Any link to the
                    // recalculated rows is left to the procedure.
                    db.AddInParameter(dcInsertHStockTable, "Warehouse_No", DbType.AnsiString, warehouse_No);
                    db.AddInParameter(dcInsertHStockTable, "StockDate", DbType.AnsiString, date.ToString("yyyy-MM-dd"));
                    dcInsertHStockTable.Connection = conn;
                    dcInsertHStockTable.Transaction = tran;
                    dcInsertHStockTable.ExecuteNonQuery();
                    //3.5 保存历史库存明细
                    if (!string.IsNullOrEmpty(billForWarehouseWay))
                    {
                        DbCommand dcInsertHStockTableDetail = db.GetStoredProcCommand("p_InsertHStockByWarehouseDetailForWay");
                        db.AddInParameter(dcInsertHStockTableDetail, "Warehouse_No", DbType.AnsiString, warehouse_No);
                        db.AddInParameter(dcInsertHStockTableDetail, "StockDate", DbType.AnsiString, date.ToString("yyyy-MM-dd"));
                        db.AddInParameter(dcInsertHStockTableDetail, "BillTable", DbType.AnsiString, billForWarehouseWay);
                        dcInsertHStockTableDetail.Connection = conn;
                        dcInsertHStockTableDetail.Transaction = tran;
                        dcInsertHStockTableDetail.ExecuteNonQuery();
                    }
                    //3.6 生成汇总
                    StringBuilder sbSumData = new StringBuilder();
                    // Sums the recalculated rows per goods, grade, color and length into the
                    // resolved history table. The size column lists come from SizeField for the
                    // current size count, so the insert and select lists have the same width.
                    sbSumData.AppendFormat("INSERT INTO [{0}](Goods_No, Grade, ColorID, Long,{1})\n", hsTable, SizeField.GetSizeFieldForInsert(sizeQuantity, ""));
                    sbSumData.AppendFormat("SELECT Goods_No, Grade, ColorID, Long,{0}\n", SizeField.GetSizeSinglSumField(sizeQuantity, "", ""));
                    sbSumData.AppendFormat("FROM [{0}]\n", table);
                    sbSumData.AppendLine("GROUP BY Goods_No, Grade, ColorID, Long");
                    DbCommand dcInsertSumData = db.GetSqlStringCommand(sbSumData.ToString());
                    dcInsertSumData.Connection = conn;
                    dcInsertSumData.Transaction = tran;
                    dcInsertSumData.ExecuteNonQuery();
                    tran.Commit();
                    // Marks that the transaction is finished, so the catch block below does not
                    // try to roll back a transaction that has already committed.
                    committed = true;
                    // Publishes the snapshot table name after the commit so readers never see
                    // uncommitted data. If this or the drop throws, the committed snapshot stays
                    // and the error is passed on.
                    Publish.AddArticle(true, hsTable);//更新版本
                    //4. 删除临时表
                    DbCommand dcDropTable = db.GetStoredProcCommand("p_DropTable");
                    db.AddInParameter(dcDropTable, "TableName", DbType.AnsiString, table);
                    dcDropTable.Connection = conn;
                    dcDropTable.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    // Rollback happens only before the commit. After it, the saved snapshot stays
                    // in place and the exception is passed on.
                    if (!committed) tran.Rollback();
                    throw ex;
                }
            }
        }

        /// <summary>
        /// 重算并保存客户历史库存
        /// </summary>
        /// <param name="customer_ID">客户编号</param>
        /// <param name="date">收据日期</param>
        public static void ReCalcAndSaveHStockByCustomerForWay(string customer_ID, DateTime date)
        {
            // Customer counterpart of the warehouse rebuild, with the same order of recalculate,
            // delete, create, insert, detail, summary and commit on one connection.
            int sizeQuantity = Generic.GetMaxSizeCount();
            string hsTable = GetHStockTableNameByCustomerForWay(customer_ID, date);
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                //重算
                string billForCustomerWay = DatabaseService.NewTempTableName();
                // Same full-history range as the warehouse variant: from the earliest supported
                // date through the target day, totalled.
                string table = ReCalcStockByCustomerForWay(db, conn, string.Empty, customer_ID, string.Empty, string.Empty
                    , new DateTime(1900, 1, 1), date, true, billForCustomerWay);
                DbTransaction tran = conn.BeginTransaction();
                bool committed = false;
                try
                {
                    //1.删除原有的
                    DeleteHStockByCustomerForWay(db, conn, tran, customer_ID, date);
                    //2.新建历史库存
                    DbCommand dcCreateHStockTable = db.GetStoredProcCommand("p_CreateHStockTableByCustomerForWay");
                    db.AddInParameter(dcCreateHStockTable, "Customer_ID", DbType.AnsiString, customer_ID);
                    db.AddInParameter(dcCreateHStockTable, "StockDate", DbType.AnsiString, date.ToString("yyyy-MM-dd"));
                    dcCreateHStockTable.Connection = conn;
                    dcCreateHStockTable.Transaction = tran;
                    dcCreateHStockTable.ExecuteNonQuery();
                    //3.保存历史库存
                    DbCommand dcInsertHStockTable = db.GetStoredProcCommand("p_InsertHStockByCustomerForWay");
                    db.AddInParameter(dcInsertHStockTable, "Customer_ID", DbType.AnsiString, customer_ID);
                    db.AddInParameter(dcInsertHStockTable, "StockDate", DbType.AnsiString, date.ToString("yyyy-MM-dd"));
                    dcInsertHStockTable.Connection = conn;
                    dcInsertHStockTable.Transaction = tran;
                    dcInsertHStockTable.ExecuteNonQuery();
                    //3.5 保存历史库存明细
                    if (!string.IsNullOrEmpty(billForCustomerWay))
                    {
                        // The detail procedure name differs in form from the warehouse one, so a
                        // change to one side must be checked against the other name.
                        DbCommand dcInsertHStockTableDetail = db.GetStoredProcCommand("p_InsertHCStockByCustomerDetailForWay");
                        db.AddInParameter(dcInsertHStockTableDetail, "Customer_ID", DbType.AnsiString, customer_ID);
                        db.AddInParameter(dcInsertHStockTableDetail, "StockDate", DbType.AnsiString, date.ToString("yyyy-MM-dd"));
                        db.AddInParameter(dcInsertHStockTableDetail, "BillTable", DbType.AnsiString, billForCustomerWay);
                        dcInsertHStockTableDetail.Connection = conn;
                        dcInsertHStockTableDetail.Transaction = tran;
                        dcInsertHStockTableDetail.ExecuteNonQuery();
                    }

                    //3.6 生成汇总
                    StringBuilder sbSumData = new StringBuilder();
                    // Summarises the recalculated rows per goods, grade, color and length into the
                    // customer's history table, using size column lists built for the current size
                    // count.
                    sbSumData.AppendFormat("INSERT INTO [{0}](Goods_No, Grade, ColorID, Long,{1})\n", hsTable, SizeField.GetSizeFieldForInsert(sizeQuantity, ""));
                    sbSumData.AppendFormat("SELECT Goods_No, Grade, ColorID, Long,{0}\n", SizeField.GetSizeSinglSumField(sizeQuantity, "", ""));
                    sbSumData.AppendFormat("FROM [{0}]\n", table);
                    sbSumData.AppendLine("GROUP BY Goods_No, Grade, ColorID, Long");
                    DbCommand dcInsertSumData = db.GetSqlStringCommand(sbSumData.ToString());
                    dcInsertSumData.Connection = conn;
                    dcInsertSumData.Transaction = tran;
                    dcInsertSumData.ExecuteNonQuery();
                    tran.Commit();
                    committed = true;
                    //4. 删除临时表
                    DbCommand dcDropTable = db.GetStoredProcCommand("p_DropTable");
                    // Here the temp table is dropped before publishing, so if the drop throws,
                    // AddArticle is not reached, although the snapshot is already committed.
                    db.AddInParameter(dcDropTable, "TableName", DbType.AnsiString, table);
                    dcDropTable.Connection = conn;
                    dcDropTable.ExecuteNonQuery();
                    Publish.AddArticle(true, hsTable);//更新版本
                }
                catch (Exception ex)
                {
                    // A failure after the commit skips the rollback and is rethrown, leaving the
                    // committed customer snapshot in place.
                    if (!committed) tran.Rollback();
                    throw ex;
                }
            }
        }
        #endregion

        #region 查询单据 仓库/在途
        /// <summary>
        /// Lists unposted in-transit bills up to a date for the warehouses in the caller's first
        /// table. That table is uploaded to a temp table and matched by Warehouse_No with EXISTS,
        /// so duplicate warehouse rows do not repeat bills.
        /// </summary>
        public static DataSet GetUnPostedBillByWarehouseStockForWay(DataSet dsWarehouse, DateTime date)
        {
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                // The upload goes through conn, the same open connection that the query below
                // uses.
                string warehouseTableName = DatabaseService.DataTableToSqlTmpTable(db, conn, dsWarehouse.Tables[0]);
                StringBuilder sbSql = new StringBuilder();
                //整理 结存文件
                sbSql.AppendLine("SELECT a.*,wt.Warehouse_Na FROM vUnPostedBillByWarehouseStockForWay a");
                sbSql.AppendLine("         INNER JOIN Warehouse wt ON a.Warehouse_No=wt.Warehouse_No");
                // ISNULL treats a bill with a NULL Posted flag as unposted. Passing only the date
                // part includes every bill dated on that day or earlier.
                sbSql.AppendLine("WHERE ISNULL(a.Posted,0) = 0 AND BillDate<=@BillDate");
                sbSql.AppendFormat("       AND EXISTS(SELECT 0 FROM [{0}] WHERE Warehouse_No=a.Warehouse_No)\n", warehouseTableName);

                DbCommand dc = db.GetSqlStringCommand(sbSql.ToString());

                db.AddInParameter(dc, "BillDate", DbType.Date, date.Date);
                dc.Connection = conn;
                DataSet ds = db.ExecuteDataSet(dc);
                // The table is renamed to the view name so that callers can find it by name in the
                // returned DataSet.
                ds.Tables[0].TableName = "vUnPostedBillByWarehouseStockForWay";
                return ds;
            }
        }
        /// <summary>
        /// Customer counterpart. It filters unposted in-transit bills through an uploaded list of
        /// Customer_ID values and adds the customer abbreviation.
        /// </summary>
        public static DataSet GetUnPostedBillByCustomerStockForWay(DataSet dsCustomer, DateTime date)
        {
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                // The uploaded table must contain a Customer_ID column, because the EXISTS clause
                // below matches on it.
                string customerTableName = DatabaseService.DataTableToSqlTmpTable(db, conn, dsCustomer.Tables[0]);
                StringBuilder sbSql = new StringBuilder();
                //整理 结存文件
                sbSql.AppendLine("SELECT a.*,ct.Abbrev CustomerAbbrev FROM vUnPostedBillByCustomerStockForWay a");
                sbSql.AppendLine("         INNER JOIN Customer ct ON a.Customer_ID=ct.Customer_ID");
                sbSql.AppendLine("WHERE ISNULL(a.Posted,0) = 0 AND BillDate<=@BillDate");
                sbSql.AppendFormat("       AND EXISTS(SELECT 0 FROM [{0}] WHERE Customer_ID=a.Customer_ID)\n", customerTableName);
                DbCommand dc = db.GetSqlStringCommand(sbSql.ToString());

                db.AddInParameter(dc, "BillDate", DbType.Date, date.Date);
                dc.Connection = conn;
                DataSet ds = db.ExecuteDataSet(dc);
                ds.Tables[0].TableName = "vUnPostedBillByCustomerStockForWay";
                return ds;
            }
        }
        #endregion

        #region 判断是否存在
        /// <summary>
        /// Returns the data set produced by the stored procedure for the dates listed for this
        /// warehouse.
        /// </summary>
        public static DataSet GetHStockDateListByWarehouseForWay(string warehouse_No)
        {
            Database db = DatabaseService.NewDatabase();
            DbCommand dc = db.GetStoredProcCommand("p_GetHStockDateListByWarehouseForWay");
            db.AddInParameter(dc, "Warehouse_No", DbType.AnsiString, warehouse_No);
            db.ExecuteNonQuery(dc);
            return db.ExecuteDataSet(dc);
        }
        /// <summary>
        /// Customer counterpart. Returns the data set from the customer date-list procedure.
        /// </summary>
        public static DataSet GetHStockDateListByCustomerForWay(string customer_ID)
        {
            Database db = DatabaseService.NewDatabase();
            DbCommand dc = db.GetStoredProcCommand("p_GetHStockDateListByCustomerForWay");
            db.AddInParameter(dc, "Customer_ID", DbType.AnsiString, customer_ID);
            db.ExecuteNonQuery(dc);
            return db.ExecuteDataSet(dc);
        }
        /// <summary>
        /// Tests the HStock table for a row with this warehouse and calendar day. The date-only
        /// parameter compares the day without its time part.
        /// </summary>
        public static bool HStockIsExists(string warehouse_No, DateTime date)
        {
            string sql = "SELECT COUNT(0) FROM HStock WHERE Warehouse_No=@Warehouse_No AND StockDate=@StockDate";
            Database db = DatabaseService.NewDatabase();
            DbCommand dc = db.GetSqlStringCommand(sql);
            db.AddInParameter(dc, "Warehouse_No", DbType.AnsiString, warehouse_No);
            db.AddInParameter(dc, "StockDate", DbType.Date, date.Date);
            // COUNT(0) returns one number, and any count of one or more means the snapshot exists.
            return ConvertService.ConvertToInt(db.ExecuteScalar(dc)) >= 1;
        }
        /// <summary>
        /// Same test against HCStock, keyed by customer.
        /// </summary>
        public static bool HCStockIsExists(string customer_ID, DateTime date)
        {
            string sql = "SELECT COUNT(0) FROM HCStock WHERE Customer_ID=@Customer_ID AND StockDate=@StockDate";
            Database db = DatabaseService.NewDatabase();
            DbCommand dc = db.GetSqlStringCommand(sql);
            db.AddInParameter(dc, "Customer_ID", DbType.AnsiString, customer_ID);
            db.AddInParameter(dc, "StockDate", DbType.Date, date.Date);
            return ConvertService.ConvertToInt(db.ExecuteScalar(dc)) >= 1;
        }
        #endregion

        #region 获取历史库存 最大日期
        /// <summary>
        /// 获取客户历史库存 最大日期
        /// </summary>
        public static DateTime GetHStockMaxDateByCustomer(string customer_ID)
        {
            // MAX returns NULL when the customer has no rows, and ConvertToDateTime decides the
            // value returned in that case.
            string sql = "SELECT MAX(StockDate) FROM HCStock WHERE Customer_ID = @Customer_ID";
            Database db = DatabaseService.NewDatabase();
            DbCommand dc = db.GetSqlStringCommand(sql);
            db.AddInParameter(dc, "Customer_ID", DbType.AnsiString, customer_ID);
            return ConvertService.ConvertToDateTime(db.ExecuteScalar(dc));
        }
        /// <summary>
        /// 获取仓库历史库存 最大日期
        /// </summary>
        public static DateTime GetHStockMaxDateByWarehouse(string warehouse_No)
        {
            // Latest snapshot date in HStock for the warehouse. An empty result yields a NULL for
            // ConvertToDateTime to handle.
            string sql = "SELECT MAX(StockDate) FROM HStock WHERE Warehouse_No = @Warehouse_No";
            Database db = DatabaseService.NewDatabase();
            DbCommand dc = db.GetSqlStringCommand(sql);
            db.AddInParameter(dc, "Warehouse_No", DbType.AnsiString, warehouse_No);
            return ConvertService.ConvertToDateTime(db.ExecuteScalar(dc));
        }
        /// <summary>
        /// 获取在途客户历史库存 最大日期
        /// </summary>
        public static DateTime GetHCStockForWayMaxDateByCustomer(string customer_ID)
        {
            // Reads the in-transit customer history table HCStockForWay, not HCStock.
            string sql = "SELECT MAX(StockDate) FROM HCStockForWay WHERE Customer_ID = @Customer_ID";
            Database db = DatabaseService.NewDatabase();
            DbCommand dc = db.GetSqlStringCommand(sql);
            db.AddInParameter(dc, "Customer_ID", DbType.AnsiString, customer_ID);
            return ConvertService.ConvertToDateTime(db.ExecuteScalar(dc));
        }
        /// <summary>
        /// 获取在途仓库历史库存 最大日期
        /// </summary>
        public static DateTime GetHStockForWayMaxDateByWarehouse(string warehouse_No)
        {
            // Reads the in-transit warehouse history table HStockForWay, not HStock.
            string sql = "SELECT MAX(StockDate) FROM HStockForWay WHERE Warehouse_No = @Warehouse_No";
            Database db = DatabaseService.NewDatabase();
            DbCommand dc = db.GetSqlStringCommand(sql);
            db.AddInParameter(dc, "Warehouse_No", DbType.AnsiString, warehouse_No);
            return ConvertService.ConvertToDateTime(db.ExecuteScalar(dc));
        }
        #endregion

        #region 查找负库存
        /// <summary>
        /// 获取负库存的库存
        /// </summary>
        /// <param name="customer_ID">客户编号</param>
        /// <returns>指定客户条件下负库存的库存</returns>
        public static DataSet GetNegativeCStock(string customer_ID)
        {
            // Builds one row per goods, color, length and size whose summed quantity is below zero
            // for the customer, collected in a temp table across one statement per size.
            Database db = DatabaseService.NewDatabase();
            int sizeQuantity = Generic.GetMaxSizeCount();
            string tmpTable = DatabaseService.NewTempTableName();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                // Every statement below selects from the table name returned here, so the
                // recalculation has to run first on the same open connection.
                string table = ReCalcStockByCustomer(db, conn, "", customer_ID, "", "", DateTime.MinValue, DateTime.MinValue);
                // The placeholders are: {0}, an INSERT INTO prefix; {1}, the size number, which
                // picks the S column and the DictSize row whose FieldName matches it; and {2}, an
                // INTO clause.
                string sql = @"{0}
                SELECT a.Goods_No,g.Goods_Name,a.ColorID,clr.Color,a.Long,s.Size,SUM(S{1}) Quantity
                {2}
                FROM " + table + @" a
                    INNER JOIN Goods g ON a.Goods_No=g.Goods_No
                    INNER JOIN vGoodsColor clr ON a.Goods_No=clr.Goods_No AND a.ColorID=clr.ColorID
                    INNER JOIN DictSize s ON g.Size_Class=s.Size_Class
                WHERE a.Customer_ID=@Customer_ID AND s.FieldName='S{1}'
                GROUP BY a.Goods_No,g.Goods_Name,a.ColorID,clr.Color,a.Long,s.Size
                HAVING SUM(S{1})<0
            ";
                for (int size = 1; size <= sizeQuantity; size++)
                {
                    // For size 1, {0} is empty and {2} is INTO, so SELECT INTO creates the temp
                    // table. For sizes 2 and up, {0} is INSERT INTO and {2} is empty, so rows are
                    // appended. With three sizes, that gives one create and two appends.
                    DbCommand dc = db.GetSqlStringCommand(string.Format(sql, size == 1 ? "" : string.Format("INSERT INTO [{0}]", tmpTable), size, size >= 2 ? "" : string.Format("INTO [{0}]", tmpTable)));
                    db.AddInParameter(dc, "Customer_ID", DbType.AnsiString, customer_ID);
                    dc.Connection = conn;
                    dc.ExecuteNonQuery();
                }
                // The final read runs on the same connection after the loop, so it sees the rows
                // from every size.
                DbCommand cmd = db.GetSqlStringCommand(string.Format("SELECT * FROM [{0}]", tmpTable));
                cmd.Connection = conn;
                return db.ExecuteDataSet(cmd);
            }
        }
        #endregion

        #region For Warehouse Usable Stock Interface
        /// <summary>
        /// Turns a barcode into filter keys and delegates to the 12-argument overload. If the
        /// barcode matches no row, every key stays empty. If it matches several rows, only the
        /// first is used.
        /// </summary>
        public static DataSet GetWarehouseUsableStock(string userNo, string warehouse_no, DataSet dsWarehouse, string barcode, string customer_id, bool exportRetailPrice, bool verticalSize, bool showByGoods_No, bool likeGoodsNo)
        {
            // Find other barcode info
            DataTable dtBarcode = Generic.SelectTableDataByID("Barcode", "Goods_No,ColorID,Long,Size", "Barcode", barcode);
            string goods_No = string.Empty, colorid = string.Empty, glong = string.Empty, gsize = string.Empty;
            if (dtBarcode.Rows.Count >= 1)
            {
                DataRow dr = dtBarcode.Rows[0];
                goods_No = ConvertService.ConvertToString(dr["Goods_No"]);
                // When results are shown by goods number, only Goods_No is taken, and color,
                // length and size stay empty.
                if (!showByGoods_No)
                {
                    colorid = ConvertService.ConvertToString(dr["ColorID"]);
                    glong = ConvertService.ConvertToString(dr["Long"]);
                    gsize = ConvertService.ConvertToString(dr["Size"]);
                }
            }
            // Passes null for the goods data set, so the only goods filter is the number from the
            // barcode.
            return GetWarehouseUsableStock(userNo, warehouse_no, dsWarehouse, goods_No, null, colorid, glong, gsize, customer_id, exportRetailPrice, verticalSize, likeGoodsNo);
        }

        /// <summary>
        /// Passes string.Empty as the extra trailing argument of the 15-argument overload and
        /// forwards all other arguments unchanged.
        /// </summary>
        public static DataSet GetWarehouseUsableStock(string userNo, string warehouse_no, DataSet dsWarehouse, string goods_no, DataSet dsGoods, string colorid, string glong, string gsize, string customer_id, bool exportRetailPrice, bool verticalSize, bool likeGoodsNo, bool editRight, bool gt0)
        {
            return GetWarehouseUsableStock(userNo, warehouse_no, dsWarehouse, goods_no, dsGoods, colorid, glong, gsize, customer_id, exportRetailPrice, verticalSize, likeGoodsNo, editRight, gt0, string.Empty);
        }
        #endregion
    }
}
