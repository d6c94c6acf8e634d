/*
 * Builds stock reports for the Stock data-access class on SQL Server, using Enterprise Library and
 * Regent.DB.DataAccess. QueryStock reads filter rows from the first table of a condition DataSet
 * and loads goods, customer and warehouse keys into scratch tables. Two stored procedures then
 * compute usable stock per warehouse and per customer, and both results are merged into one
 * staging table. First receipt dates and discounts are filled in, and the staged rows are returned
 * with one column per size plus a total. GetCustomerStockByGoodsExByDecimal returns one customer's
 * quantity for a goods, color, length and size, either from a stored procedure or from a summed
 * query that uses QuoteSizeColumnName to bracket the spliced size column.
 */
using System;
using System.Linq;
using System.Text;

using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Fgs.DAL
{
    /// <summary>
    /// A Stock
    /// </summary>
    public partial class Stock
    {
        #region 查询以接口数据集为条件的库存数据

        /// <summary>
        /// 查询以接口数据集为条件的库存数据
        /// </summary>
        /// <param name="dsCondtion">查询条件数据集</param>
        /// <returns>库存数据集</returns>
        public static DataSet QueryStock(DataSet dsCondtion)
        {
            // Number of size columns S1..Sn to build. It is read once and used by both the
            // staging-table loop and the final select, so the two always agree on the column
            // count.
            int iMaxSizeCnt = 0;
            DataSet dsRtn = null;
            Database db = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();

            iMaxSizeCnt = Generic.GetMaxSizeCount();

            // The connection is opened by hand and assigned to every command, so all steps share
            // it. Later statements read the tables that earlier ones create, so the steps must run
            // in this order. The connection is disposed when the using block ends.
            using (DbConnection conn = db.CreateConnection())
            {
                // 开启连接
                conn.Open();

                // 创建临时表
                string sSizeList = "";
                string sSizeCnt = "0";
                // bIsCust and bIsWare record whether any customer or warehouse filter rows were
                // given. When one is false, later steps name the full Customer or Warehouse table
                // instead of the empty scratch table.
                bool bIsCust = false;
                bool bIsWare = false;
                // Four table names for this call: the staging table and the goods, customer and
                // warehouse filter lists.
                string StockTable = DatabaseService.NewTempTableName();
                string sGoodsNoTable = DatabaseService.NewTempTableName();
                string sCustomerTable = DatabaseService.NewTempTableName();
                string sWarehouseTable = DatabaseService.NewTempTableName();


                strSql.Clear();
                // SELECT TOP 0 ... INTO creates an empty table with Goods_No's column type and
                // copies no rows.
                strSql.AppendLine("SELECT TOP 0 Goods_No ");
                strSql.AppendLine("INTO [" + sGoodsNoTable + "]");
                strSql.AppendLine("FROM Goods ");

                // Each statement gets a fresh command from GetSqlStringCommand and is bound to
                // conn explicitly; every later step repeats this.
                DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString());
                dbCmd.Connection = conn;
                dbCmd.ExecuteNonQuery();

                // 插入货号
                DataRow[] drs = dsCondtion.Tables[0].Select("id = 'm_g_goods_no' ");
                // Each 'm_g_goods_no' row adds one goods number taken from its Data column. One
                // parameterised insert runs per row, so an empty list leaves the goods table
                // empty.
                foreach (DataRow dr in drs)
                {
                    strSql.Clear();
                    strSql.AppendLine("INSERT INTO [" + sGoodsNoTable + "](Goods_No)");
                    strSql.AppendLine("VALUES(@Goods_No)");

                    dbCmd = db.GetSqlStringCommand(strSql.ToString());
                    dbCmd.Connection = conn;
                    db.AddInParameter(dbCmd, "@Goods_No", DbType.AnsiString, dr["Data"].ToString());
                    dbCmd.ExecuteNonQuery();
                }

                // A 'goods_no' row is used only when exactly one exists; zero or several such rows
                // add nothing here.
                drs = dsCondtion.Tables[0].Select("id = 'goods_no' ");
                if (drs.Length == 1)
                {
                    strSql.Clear();
                    strSql.AppendLine("INSERT INTO [" + sGoodsNoTable + "](Goods_No)");
                    strSql.AppendLine("VALUES(@Goods_No)");

                    dbCmd = db.GetSqlStringCommand(strSql.ToString());
                    dbCmd.Connection = conn;
                    db.AddInParameter(dbCmd, "@Goods_No", DbType.AnsiString, drs[0]["Data"].ToString());
                    dbCmd.ExecuteNonQuery();
                }

                // 获取用户
                string user_no = String.Empty;
                // The user filter also applies only when exactly one 'userno' row exists.
                // Otherwise user_no stays empty and no permission condition is added to the
                // inserts below.
                drs = dsCondtion.Tables[0].Select("id = 'userno' ");
                if (drs.Length == 1)
                {
                    user_no = drs[0]["Data"].ToString();
                }

                // 创建渠道
                strSql.Clear();
                strSql.AppendLine("SELECT TOP 0 Customer_ID ");
                strSql.AppendLine("INTO [" + sCustomerTable + "]");
                strSql.AppendLine("FROM Customer ");

                dbCmd = db.GetSqlStringCommand(strSql.ToString());
                dbCmd.Connection = conn;
                dbCmd.ExecuteNonQuery();

                // 插入渠道
                drs = dsCondtion.Tables[0].Select("id = 'm_c_customer_id' ");
                // Any matching row switches later steps to the filtered customer table; with none,
                // the empty scratch table is created but never read.
                bIsCust = drs.Length != 0;
                foreach (DataRow dr in drs)
                {
                    strSql.Clear();
                    strSql.AppendLine("INSERT INTO [" + sCustomerTable + "](Customer_ID)");
                    strSql.AppendLine("VALUES(@Customer_ID)");

                    dbCmd = db.GetSqlStringCommand(strSql.ToString());
                    dbCmd.Connection = conn;
                    db.AddInParameter(dbCmd, "@Customer_ID", DbType.AnsiString, dr["Data"].ToString());
                    dbCmd.ExecuteNonQuery();
                }


                // 创建仓库
                strSql.Clear();
                strSql.AppendLine("SELECT TOP 0 Warehouse_No ");
                strSql.AppendLine("INTO [" + sWarehouseTable + "]");
                strSql.AppendLine("FROM Warehouse ");

                dbCmd = db.GetSqlStringCommand(strSql.ToString());
                dbCmd.Connection = conn;
                dbCmd.ExecuteNonQuery();

                // 插入仓库
                drs = dsCondtion.Tables[0].Select("id = 'm_w_warehouse_no' ");
                // Same rule as for customers: any 'm_w_warehouse_no' row makes later steps use the
                // filtered warehouse table.
                bIsWare = drs.Length != 0;
                foreach (DataRow dr in drs)
                {
                    strSql.Clear();
                    strSql.AppendLine("INSERT INTO [" + sWarehouseTable + "](Warehouse_No)");
                    strSql.AppendLine("VALUES(@Warehouse_No)");

                    dbCmd = db.GetSqlStringCommand(strSql.ToString());
                    dbCmd.Connection = conn;
                    db.AddInParameter(dbCmd, "@Warehouse_No", DbType.AnsiString, dr["Data"].ToString());
                    dbCmd.ExecuteNonQuery();
                }

                // 创建临时表
                strSql.Clear();
                // Builds the empty staging table, borrowing column types from the order tables;
                // TOP 0 copies no rows. ItemType, ItemCode and ItemName record whether a row is a
                // warehouse or a channel and which one. The CAST columns fix the types of the
                // discount and date fields.
                strSql.AppendLine("SELECT TOP 0 CAST('' AS VARCHAR(50)) AS ItemType");
                strSql.AppendLine("     ,CAST('' AS VARCHAR(50)) AS ItemCode ");
                strSql.AppendLine("     ,CAST('' AS VARCHAR(50)) AS ItemName");
                strSql.AppendLine("     ,A.Goods_No");
                strSql.AppendLine("     ,G.Goods_Name");
                strSql.AppendLine("     ,B.ColorID ");
                strSql.AppendLine("     ,GC.Color ");
                strSql.AppendLine("     ,B.Long ");
                strSql.AppendLine("     ,CAST(0 AS NUMERIC(16,4)) AS WareOutDiscount");
                strSql.AppendLine("     ,CAST(0 AS NUMERIC(16,2)) AS SaleDiscount");
                strSql.AppendLine("     ,G.NewOld");
                strSql.AppendLine("     ,CAST(NULL AS DateTime) AS FirstDate");

                // 数量列
                sSizeCnt = "0";
                // Example with iMaxSizeCnt = 3: sSizeCnt becomes
                // '0+ISNULL(S1,0)+ISNULL(S2,0)+ISNULL(S3,0)' and sSizeList becomes ',S1,S2,S3'.
                // The text ',B.S1 ,B.S2 ,B.S3 ' is appended to the column list.
                for (int i = 1; i <= iMaxSizeCnt; i++)
                {
                    sSizeCnt += String.Format("+ISNULL(S{0},0)", i.ToString());
                    sSizeList += String.Format(",S{0}", i.ToString());
                    strSql.AppendFormat(",B.S{0} ", i.ToString());
                }

                // The INTO clause must follow the size columns, so the loop has to finish before
                // this line.
                strSql.AppendLine("INTO [" + StockTable + "]");
                strSql.AppendLine("FROM OrderGoods A ");
                strSql.AppendLine("INNER JOIN OrderDetail B ON A.OrderGoodsID = B.OrderGoodsID ");
                strSql.AppendLine("INNER JOIN Goods G ON A.Goods_No = G.Goods_No ");
                strSql.AppendLine("INNER JOIN vGoodsColor GC ON A.Goods_No = GC.Goods_No AND B.ColorID = GC.ColorID ");

                dbCmd = db.GetSqlStringCommand(strSql.ToString());
                dbCmd.Connection = conn;
                dbCmd.ExecuteNonQuery();


                // 计算可用库存
                string sGetUSStockByWarehouse = DatabaseService.NewTempTableName();
                strSql.Clear();
                // p_GetUsableStock writes per-warehouse usable stock for the goods list into the
                // table named by @DataTable. The insert below reads that table, so this call must
                // come first.
                strSql.Append("p_GetUsableStock");
                dbCmd = db.GetSqlStringCommand(strSql.ToString());
                dbCmd.Connection = conn;
                dbCmd.CommandType = CommandType.StoredProcedure;
                // With no warehouse filter, the name of the whole Warehouse table is passed
                // instead of the empty scratch table.
                db.AddInParameter(dbCmd, "@WarehouseTable", DbType.AnsiString, bIsWare ? sWarehouseTable : "Warehouse");
                db.AddInParameter(dbCmd, "@IsTotal", DbType.Int32, 0);
                db.AddInParameter(dbCmd, "@GoodsTable", DbType.AnsiString, sGoodsNoTable);
                db.AddInParameter(dbCmd, "@DataTable", DbType.AnsiString, sGetUSStockByWarehouse);
                dbCmd.ExecuteNonQuery();

                strSql.Clear();
                // Inserts warehouse rows tagged '仓库'. Only the listed columns are set, so
                // WareOutDiscount, SaleDiscount and FirstDate start as NULL. The inner joins drop
                // stock rows that have no matching warehouse, goods, or goods/color pair.
                strSql.AppendLine("INSERT INTO [" + StockTable + "](ItemType,ItemCode,ItemName,Goods_No,Goods_Name,NewOld,ColorID,Color,Long" + sSizeList + ")");
                strSql.AppendLine("SELECT '仓库', A.Warehouse_No,W.Warehouse_Na,A.Goods_No,G.Goods_Name,G.NewOld,A.ColorID,GC.Color,A.Long" + sSizeList);
                strSql.AppendLine("FROM [" + sGetUSStockByWarehouse + "] A ");
                strSql.AppendLine("INNER JOIN Warehouse W ON A.Warehouse_No = W.Warehouse_No");
                strSql.AppendLine("INNER JOIN Goods G ON A.Goods_No = G.Goods_No ");
                strSql.AppendLine("INNER JOIN vGoodsColor GC ON A.Goods_No = GC.Goods_No AND A.ColorID = GC.ColorID ");
                strSql.AppendLine("WHERE 1=1 ");

                // When a user is given, only warehouses with a RightWare row for that user are
                // kept. A RightWare row whose Warehouse_No is '全部' matches every warehouse. The
                // same test decides below whether @UserNo is added, which keeps the SQL text and
                // its parameters in step.
                if (!string.IsNullOrEmpty(user_no))
                {
                    strSql.AppendLine("AND EXISTS(SELECT * FROM RightWare WHERE UserNo = @UserNo AND (Warehouse_No = A.Warehouse_No OR Warehouse_No = '全部')) ");
                }

                dbCmd = db.GetSqlStringCommand(strSql.ToString());
                dbCmd.Connection = conn;
                if (!string.IsNullOrEmpty(user_no))
                {
                    db.AddInParameter(dbCmd, "@UserNo", DbType.AnsiString, user_no);
                }
                dbCmd.ExecuteNonQuery();


                // 计算可用库存
                string sGetUSStockByCust = DatabaseService.NewTempTableName();
                strSql.Clear();
                // Same pattern for channels: p_GetUsableStockByCustomer fills its own output
                // table, which is then merged into the staging table.
                strSql.Append("p_GetUsableStockByCustomer");
                dbCmd = db.GetSqlStringCommand(strSql.ToString());
                dbCmd.Connection = conn;
                dbCmd.CommandType = CommandType.StoredProcedure;
                db.AddInParameter(dbCmd, "@CustomerTable", DbType.AnsiString, bIsCust ? sCustomerTable : "Customer");
                db.AddInParameter(dbCmd, "@GoodsTable", DbType.AnsiString, sGoodsNoTable);
                db.AddInParameter(dbCmd, "@DataTable", DbType.AnsiString, sGetUSStockByCust);
                dbCmd.ExecuteNonQuery();

                strSql.Clear();
                // Channel rows are tagged '渠道' and named from Customer.Abbrev. The date and
                // discount updates below pick these rows by that tag.
                strSql.AppendLine("INSERT INTO [" + StockTable + "](ItemType,ItemCode,ItemName,Goods_No,Goods_Name,NewOld,ColorID,Color,Long" + sSizeList + ")");
                strSql.AppendLine("SELECT '渠道', A.Customer_ID,C.Abbrev,A.Goods_No,G.Goods_Name,G.NewOld,A.ColorID,GC.Color,A.Long" + sSizeList);
                strSql.AppendLine("FROM [" + sGetUSStockByCust + "] A ");
                strSql.AppendLine("INNER JOIN Customer C ON A.Customer_ID = C.Customer_ID ");
                strSql.AppendLine("INNER JOIN Goods G ON A.Goods_No = G.Goods_No ");
                strSql.AppendLine("INNER JOIN vGoodsColor GC ON A.Goods_No = GC.Goods_No AND A.ColorID = GC.ColorID ");
                strSql.AppendLine("WHERE 1=1 ");

                if (!string.IsNullOrEmpty(user_no))
                {
                    // Same permission rule through RightCust, where a Customer_ID of '全部' matches
                    // every customer.
                    strSql.AppendLine("AND EXISTS(SELECT * FROM RightCust WHERE UserNo = @UserNo AND (Customer_ID = A.Customer_ID OR Customer_ID = '全部')) ");
                }

                dbCmd = db.GetSqlStringCommand(strSql.ToString());
                dbCmd.Connection = conn;
                if (!string.IsNullOrEmpty(user_no))
                {
                    db.AddInParameter(dbCmd, "@UserNo", DbType.AnsiString, user_no);
                }
                dbCmd.ExecuteNonQuery();


                // 获取入库最早日期
                // 1. 库存
                string p_WareFirstReceiveDate = DatabaseService.NewTempTableName();

                strSql.Clear();
                // Finds the earliest posted, Type 1 receipt date per warehouse, goods, color and
                // length, limited to the filtered warehouses and goods. Style 120 turns GETDATE()
                // into a yyyy-mm-dd string, so the comparison is against today's date without a
                // time part.
                strSql.AppendLine("SELECT A.Warehouse_No AS ItemID, B.Goods_No, C.ColorID, C.Long, MIN(A.Receipt_Date) AS FirstReceiveDate");
                strSql.AppendLine("INTO [" + p_WareFirstReceiveDate + "]");
                strSql.AppendLine("FROM PuReceipt A INNER JOIN PuReceiptGoods B ON A.PuReceiptID = B.PuReceiptID");
                strSql.AppendLine("               INNER JOIN PuReceiptDetail C ON B.PuReceiptGoodsID = C.PuReceiptGoodsID");
                strSql.AppendLine("WHERE A.Posted = 1");
                strSql.AppendLine("    AND A.Type = 1");
                strSql.AppendLine("    AND A.Receipt_Date <= CONVERT(VARCHAR(10),GETDATE(),120)");
                strSql.AppendLine("    AND EXISTS (SELECT 1 FROM [" + (bIsWare ? sWarehouseTable : "Warehouse") + "] WHERE Warehouse_No = A.Warehouse_No)");
                strSql.AppendLine("    AND EXISTS (SELECT 1 FROM [" + sGoodsNoTable + "] WHERE Goods_No = B.Goods_No)");
                strSql.AppendLine("GROUP BY A.Warehouse_No, B.Goods_No, C.ColorID, C.Long");

                dbCmd = db.GetSqlStringCommand(strSql.ToString());
                dbCmd.Connection = conn;
                dbCmd.ExecuteNonQuery();

                // 写入
                strSql.Clear();
                // Copies that date onto warehouse rows matched by code, goods, color and length.
                // Rows with no qualifying receipt keep a NULL FirstDate.
                strSql.AppendLine("UPDATE A SET A.FirstDate = B.FirstReceiveDate ");
                strSql.AppendLine("FROM [" + StockTable + "] A ");
                strSql.AppendLine("INNER JOIN [" + p_WareFirstReceiveDate + "] B ON A.ItemCode = B.ItemID AND A.Goods_No = B.Goods_No AND A.ColorID = B.ColorID AND A.Long = B.Long");
                strSql.AppendLine("WHERE A.ItemType = '仓库'");

                dbCmd = db.GetSqlStringCommand(strSql.ToString());
                dbCmd.Connection = conn;
                dbCmd.ExecuteNonQuery();


                // 2. 渠道库存
                string p_ShopFirstReceiveDate = DatabaseService.NewTempTableName();
                strSql.Clear();
                // Channel counterpart: finds the earliest posted, Type 1 ShopTin date per
                // receiving shop (TinShop). The shop is checked against the customer filter.
                strSql.AppendLine("SELECT A.TinShop AS ItemID, B.Goods_No, C.ColorID, C.Long, MIN(A.Tin_Date) AS FirstReceiveDate");
                strSql.AppendLine("INTO [" + p_ShopFirstReceiveDate + "]");
                strSql.AppendLine("FROM ShopTin A INNER JOIN ShopTinGoods B ON A.ShopTinID = B.ShopTinID");
                strSql.AppendLine("               INNER JOIN ShopTinDetail C ON B.ShopTinGoodsID = C.ShopTinGoodsID");
                strSql.AppendLine("WHERE A.Posted = 1");
                strSql.AppendLine("    AND A.Type = 1");
                strSql.AppendLine("    AND A.Tin_Date <= CONVERT(VARCHAR(10),GETDATE(),120)");
                strSql.AppendLine("    AND EXISTS (SELECT 1 FROM [" + (bIsCust ? sCustomerTable : "Customer") + "] WHERE Customer_ID = A.TinShop)");
                strSql.AppendLine("    AND EXISTS (SELECT 1 FROM [" + sGoodsNoTable + "] WHERE Goods_No = B.Goods_No)");
                strSql.AppendLine("GROUP BY A.TinShop, B.Goods_No, C.ColorID, C.Long");

                dbCmd = db.GetSqlStringCommand(strSql.ToString());
                dbCmd.Connection = conn;
                dbCmd.ExecuteNonQuery();

                // 写入
                strSql.Clear();
                strSql.AppendLine("UPDATE A SET A.FirstDate = B.FirstReceiveDate ");
                strSql.AppendLine("FROM [" + StockTable + "] A ");
                strSql.AppendLine("INNER JOIN [" + p_ShopFirstReceiveDate + "] B ON A.ItemCode = B.ItemID AND A.Goods_No = B.Goods_No AND A.ColorID = B.ColorID AND A.Long = B.Long");
                strSql.AppendLine("WHERE A.ItemType = '渠道'");

                dbCmd = db.GetSqlStringCommand(strSql.ToString());
                dbCmd.Connection = conn;
                dbCmd.ExecuteNonQuery();




                // 获取成交折扣
                // 1. 出库折扣
                strSql.Clear();
                // Averages Discount per customer, goods, color and length over posted deliveries
                // of Type 1 or 2, counting NULL discounts as 0, then rounds to two places. The
                // mean is taken over rows and is not weighted by quantity. Only channel rows are
                // updated, so warehouse rows keep NULL.
                strSql.AppendLine(";WITH cteData ");
                strSql.AppendLine("AS (");
                strSql.AppendLine("      SELECT A.Customer_ID, B.Goods_No,C.ColorID,C.Long, AVG(ISNULL(B.Discount,0)) AS Discount");
                strSql.AppendLine("      FROM Delivery A ");
                strSql.AppendLine("      INNER JOIN DeliveryGoods B ON A.DeliveryID = B.DeliveryID ");
                strSql.AppendLine("      INNER JOIN DeliveryDetail C ON B.DeliveryGoodsID = C.DeliveryGoodsID");
                strSql.AppendLine("      WHERE A.Posted = 1 ");
                strSql.AppendLine("      AND A.Type IN (1,2)  ");
                strSql.AppendLine("      AND EXISTS(SELECT 1 FROM [" + (bIsCust ? sCustomerTable : "Customer") + "] CC WHERE A.Customer_ID = CC.Customer_ID)");
                strSql.AppendLine("      AND EXISTS(SELECT 1 FROM [" + sGoodsNoTable + "] GG WHERE B.Goods_No = GG.Goods_No)");
                strSql.AppendLine("      GROUP BY A.Customer_ID, B.Goods_No,C.ColorID,C.Long");
                strSql.AppendLine(")");
                strSql.AppendLine("UPDATE A SET A.WareOutDiscount = ROUND(B.Discount,2)");
                strSql.AppendLine("FROM [" + StockTable + "] A ");
                strSql.AppendLine("INNER JOIN cteData B ON A.ItemCode = B.Customer_ID AND A.Goods_No = B.Goods_No AND A.ColorID = B.ColorID AND A.Long = B.Long ");
                strSql.AppendLine("WHERE A.ItemType = '渠道'");

                dbCmd = db.GetSqlStringCommand(strSql.ToString());
                dbCmd.CommandType = CommandType.Text;
                dbCmd.Connection = conn;
                dbCmd.ExecuteNonQuery();

                // 2. 零售折扣
                strSql.Clear();
                strSql.AppendLine(";WITH cteData ");
                strSql.AppendLine("AS (");
                // Quantity-weighted ratio of discount price to list price. Example: quantity 1 at
                // 80 and quantity 3 at 90, against a unit price of 100, gives (80+270)/(100+300) =
                // 0.875, which ROUND turns into 0.88. A zero list total yields 0 instead of a
                // division error.
                strSql.AppendLine("     SELECT A.Customer_ID, B.Goods_No, C.ColorID, C.Long, CASE WHEN SUM(G.UnitPrice * B.Quantity) <> 0 THEN SUM(B.DiscountPrice * B.Quantity)/SUM(G.UnitPrice * B.Quantity) ELSE 0 END AS Discount");
                strSql.AppendLine("     FROM vn_Check A ");
                strSql.AppendLine("     INNER JOIN vn_CheckGoods B ON A.CheckID = B.CheckID ");
                strSql.AppendLine("     INNER JOIN Goods G ON B.Goods_No = G.Goods_No ");
                strSql.AppendLine("     INNER JOIN vn_CheckDetail C ON B.CheckGoodsID = C.CheckGoodsID ");
                strSql.AppendLine("     WHERE A.Posted = 1 ");
                // Only checks whose RetailOrderID is NULL or empty are counted.
                strSql.AppendLine("     AND ISNULL(A.RetailOrderID,'') = ''");
                strSql.AppendLine("      AND EXISTS(SELECT 1 FROM [" + (bIsCust ? sCustomerTable : "Customer") + "] CC WHERE A.Customer_ID = CC.Customer_ID)");
                strSql.AppendLine("      AND EXISTS(SELECT 1 FROM [" + sGoodsNoTable + "] GG WHERE B.Goods_No = GG.Goods_No)");
                strSql.AppendLine("     GROUP BY A.Customer_ID, B.Goods_No, C.ColorID, C.Long");
                strSql.AppendLine(")");
                strSql.AppendLine("UPDATE A SET A.SaleDiscount = ROUND(B.Discount,2)");
                strSql.AppendLine("FROM [" + StockTable + "] A ");
                strSql.AppendLine("INNER JOIN cteData B ON A.ItemCode = B.Customer_ID AND A.Goods_No = B.Goods_No AND A.ColorID = B.ColorID AND A.Long = B.Long ");
                strSql.AppendLine("WHERE A.ItemType = '渠道'");

                dbCmd = db.GetSqlStringCommand(strSql.ToString());
                dbCmd.CommandType = CommandType.Text;
                dbCmd.Connection = conn;
                dbCmd.ExecuteNonQuery();








                // 整理返回数据
                strSql.Clear();
                // Each size column is wrapped in ISNULL so missing sizes read 0. The total reuses
                // the expression built in the size loop, so it adds up exactly the same S columns.
                strSql.AppendLine("SELECT A.ItemType, A.ItemCode,A.ItemName");
                strSql.AppendLine("     ,A.Goods_No");
                strSql.AppendLine("     ,A.Goods_Name");
                strSql.AppendLine("     ,A.ColorID ");
                strSql.AppendLine("     ,A.Color ");
                strSql.AppendLine("     ,A.Long ");
                strSql.AppendLine("     ,A.WareOutDiscount");
                strSql.AppendLine("     ,A.SaleDiscount,A.NewOld,A.FirstDate");
                for (int i = 1; i <= iMaxSizeCnt; i++)
                {
                    strSql.AppendFormat(",ISNULL(A.S{0},0) AS 可用库存$S{0}", i.ToString());
                }
                strSql.AppendLine(",(" + sSizeCnt + ") AS 可用库存$数量");
                strSql.AppendLine("FROM [" + StockTable + "] A ");

                dbCmd = db.GetSqlStringCommand(strSql.ToString());
                dbCmd.CommandType = CommandType.Text;
                dbCmd.Connection = conn;


                // The first result table is renamed 'Stock' for callers.
                dsRtn = db.ExecuteDataSet(dbCmd);
                dsRtn.Tables[0].TableName = "Stock";
            }

            return dsRtn;
        }

        #endregion

        /// <summary>
        /// 查询渠道货号颜色长度的库存数量（取小数）
        /// </summary>
        /// <param name="customerId"></param>
        /// <param name="goodsId"></param>
        /// <param name="colorId"></param>
        /// <param name="longId"></param>
        /// <param name="sizeColumn"></param>
        /// <param name="sCalculateMethod">算法：1为临时表，2为存储过程执行cstock</param>
        /// <returns></returns>
        public static decimal GetCustomerStockByGoodsExByDecimal(string customerId, string goodsId, string colorId, string longId, string sizeColumn,string sCalculateMethod)
        {
            // Only the exact string "2" takes the stored-procedure path; any other value,
            // including null, uses the query path below.
            if (sCalculateMethod == "2")
            {
                decimal count = 0.00M;

                Regent.DB.DataAccess dataAccess = new Regent.DB.DataAccess();
                System.Data.IDataParameter[] parameters = new System.Data.IDataParameter[6];
                // The first parameter is an output that receives the quantity; the rest carry the
                // lookup keys and the size column name.
                parameters[0] = dataAccess.AddParameter("@count", Regent.DB.DataAccess.DataType.Decimal);
                parameters[0].Direction = System.Data.ParameterDirection.Output;
                parameters[1] = dataAccess.AddParameter("@customerid", Regent.DB.DataAccess.DataType.String);
                parameters[1].Value = customerId;
                parameters[2] = dataAccess.AddParameter("@goods_no", Regent.DB.DataAccess.DataType.String);
                parameters[2].Value = goodsId;
                parameters[3] = dataAccess.AddParameter("@colorid", Regent.DB.DataAccess.DataType.String);
                parameters[3].Value = colorId;
                parameters[4] = dataAccess.AddParameter("@long", Regent.DB.DataAccess.DataType.String);
                parameters[4].Value = longId;
                parameters[5] = dataAccess.AddParameter("@sizeColumn", Regent.DB.DataAccess.DataType.String);
                parameters[5].Value = sizeColumn;

                Regent.DB.DataAccess.CommandStruct cs = new Regent.DB.DataAccess.CommandStruct();
                cs.CommandText = "pn_GetCustomerStockByGoods"; //存储过程名称
                cs.CommandType = System.Data.CommandType.StoredProcedure; //要执行的类型
                cs.Parameters = parameters;

                dataAccess.ExecuteNonQuery(cs);

                // A DBNull output leaves count at 0; any other value is cast straight to decimal.
                if (parameters[0].Value != System.DBNull.Value) count = (decimal)parameters[0].Value;

                return count;
            }
            else
            {
                decimal count = 0.00M;
                // The option value is trimmed before the comparison, so a padded " 1" still
                // selects the usable-stock path.
                bool isOpen = (ChannelOptionsSet.GetCustomerOptionData(customerId, "Cust_PosSaleCheckStockType").Trim() == "1");//据0是现有库存 1是可用库存
                Regent.DB.DataAccess dataAccess = new Regent.DB.DataAccess();
                // ManualConnection is set before any call and reset in finally, so it is cleared
                // even if the recalculation or the query throws.
                dataAccess.ManualConnection = true;

                try
                {
                    string stockTable = string.Empty;

                    if (isOpen)
                    {
                        // ReCalcStockByCustomer is called from the default date up to now and
                        // returns the name of a table holding this customer's stock for the goods.
                        // The SUM below reads that table.
                        stockTable= ReCalcStockByCustomer(dataAccess, "", customerId, "", goodsId, default(DateTime), DateTime.Now);
                    }

                    System.Data.IDataParameter[] parameters = new System.Data.IDataParameter[5];
                    parameters[0] = dataAccess.AddParameter("@p1", Regent.DB.DataAccess.DataType.Decimal);
                    parameters[0].Direction = System.Data.ParameterDirection.Output;
                    parameters[1] = dataAccess.AddParameter("@p2", Regent.DB.DataAccess.DataType.String);
                    parameters[1].Value = customerId;
                    parameters[2] = dataAccess.AddParameter("@p3", Regent.DB.DataAccess.DataType.String);
                    parameters[2].Value = goodsId;
                    parameters[3] = dataAccess.AddParameter("@p4", Regent.DB.DataAccess.DataType.String);
                    parameters[3].Value = colorId;
                    parameters[4] = dataAccess.AddParameter("@p5", Regent.DB.DataAccess.DataType.String);
                    parameters[4].Value = longId;

                    Regent.DB.DataAccess.CommandStruct cmd = new Regent.DB.DataAccess.CommandStruct();

                    System.Text.StringBuilder sqlCmdText = new System.Text.StringBuilder();

                    // Column names cannot be sent as parameters, so the size column is spliced
                    // into the text through QuoteSizeColumnName. The table name from
                    // ReCalcStockByCustomer is placed in brackets as it is.
                    string sizeColumnName = QuoteSizeColumnName(sizeColumn);

                    if (isOpen)
                    {
                        sqlCmdText.AppendLine(String.Format("SELECT @p1=SUM({0}) FROM [{1}] A", sizeColumnName, stockTable));//查询可用库存
                        sqlCmdText.AppendLine(" WHERE A.Customer_ID=@p2 AND A.Goods_No=@p3 AND A.ColorID=@p4 AND A.Long=@p5");
                    }
                    else
                    {
                        // This path joins the cstock header to cstockDetail on stockCode so that
                        // color and length can be filtered.
                        sqlCmdText.AppendLine(String.Format("SELECT @p1=SUM({0}) FROM cstock a", sizeColumnName));//查询现有库存
                        sqlCmdText.AppendLine(" INNER JOIN cstockDetail b ON a.stockCode=b.stockCode");
                        sqlCmdText.AppendLine(" WHERE a.customer_id=@p2 AND a.goods_no=@p3 AND b.colorid=@p4 AND b.long=@p5");
                    }

                    cmd.CommandText = sqlCmdText.ToString();
                    cmd.CommandType = System.Data.CommandType.Text; //要执行的类型
                    cmd.Parameters = parameters;

                    // ExecuteNonQuery is enough because the SUM comes back through the @p1 output
                    // parameter, not as a result set.
                    dataAccess.ExecuteNonQuery(cmd);
                    // SUM over no matching rows is NULL, so ConvertToDecimal may receive DBNull
                    // here.
                    count = Torvoza.Core.ConvertService.ConvertToDecimal(parameters[0].Value);

                    return count;
                }
                finally
                {
                    dataAccess.ManualConnection = false;//关闭连接
                }
            }
        }

        /// <summary>
        /// 将尺码列名作为 SQL 标识符引用
        /// </summary>
        private static string QuoteSizeColumnName(string sizeColumn)
        {
            // Wraps the name in square brackets and doubles any ']' inside it. For example, 'S1'
            // becomes '[S1]', 'a]b' becomes '[a]]b]', and a null name yields '[]'.
            return "[" + (sizeColumn ?? string.Empty).Replace("]", "]]") + "]";
        }

    }

}
