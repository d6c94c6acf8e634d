/*
 * Builds stock query results for the Stock data-access class by chaining generated work tables
 * over one opened connection per call. Caller-supplied DataTables are first copied into work
 * tables, and stock is then recalculated per warehouse or channel by helper methods or stored
 * procedures into further tables. Plain SQL then joins those results with Goods, vGoodsColor,
 * Customer and Warehouse to produce the returned DataSet. Each step writes a table whose name is
 * held in a local string and read by the next step, so the steps must run in this order. Some
 * methods turn the numbered size columns S1..Sn into one row per size, or add them into a total.
 */
using System;
using System.Data;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Text;
using System.Data.Common;
using Torvoza.Core;

// 库存查询

namespace Torvoza.Fgs.DAL
{
    public partial class Stock
    {
        /// <summary>
        /// 重新计算专卖库存
        /// </summary>
        /// <param name="Warehouse_No"></param>
        /// <param name="StartDate"></param>
        /// <param name="EndDate"></param>
        /// <param name="dsGoods"></param>
        /// <returns></returns>
        public static DataSet ReCalcPMStockByWarehouse(string Warehouse_No, string StartDate, string EndDate, DataSet dsGoods, bool OnlyCalcBoxType)
        {
            // Receives the name of the work table that DataTableToSqlTmpTable fills from dsGoods.
            // The procedure gets this name as a string, not the goods data itself.
            string GoodsTable = String.Empty;
            // A fresh table name that the procedure is given as its output target. The SELECT
            // below reads the same name, so both commands must see this one value.
            string dataTable = Torvoza.Core.DatabaseService.NewTempTableName();
            DataSet ds = null;
            StringBuilder sbSql = new StringBuilder();

            Database db = DatabaseService.NewDatabase();
            // Every command runs on this connection. The goods table and the result table are made
            // by earlier commands and read by later ones.
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();

                // dsGoods must be non-null and hold at least one table. Tables[0] is read without
                // a check, so null input throws before the procedure runs.
                GoodsTable = Torvoza.Core.DatabaseService.DataTableToSqlTmpTable(db, conn, dsGoods.Tables[0]);

                sbSql.Clear();
                sbSql.Append("p_ReCalcPMStockByWarehouse");

                // The text is only the procedure name. Setting CommandType to StoredProcedure
                // afterwards makes it a procedure call rather than a SQL batch.
                DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString());
                cmd.CommandType = CommandType.StoredProcedure;

                // Dates are sent as AnsiString text exactly as the caller formatted them; nothing
                // is parsed or validated here.
                db.AddInParameter(cmd, "Warehouse_No", DbType.AnsiString, Warehouse_No);
                db.AddInParameter(cmd, "StartDate", DbType.AnsiString, StartDate);
                db.AddInParameter(cmd, "EndDate", DbType.AnsiString, EndDate);
                db.AddInParameter(cmd, "GoodsTable", DbType.AnsiString, GoodsTable);
                db.AddInParameter(cmd, "DataTable", DbType.AnsiString, dataTable);
                // A DbCommand cannot execute without Connection set, and binding it to conn lets
                // it use the tables created above.
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();

                sbSql.Clear();
                sbSql.AppendLine("SELECT A. * ");
                // A.* passes through whatever columns the procedure wrote, so the procedure
                // decides the shape of the returned table.
                sbSql.AppendFormat("FROM [{0}] A ", dataTable);

                cmd = db.GetSqlStringCommand(sbSql.ToString());
                cmd.Connection = conn;
                ds = db.ExecuteDataSet(cmd);
                // The renamed table lets callers find the result under PMStock.
                ds.Tables[0].TableName = "PMStock";
            }

            return ds;
        }

        /// <summary>
        /// 获取配码可用库存
        /// </summary>
        public static DataSet GetPmUsableStock(string Warehouse_No, string Goods_No, DataSet dsGoods, string SortingID, string ApplyOutID)
        {

            string GoodsTable = String.Empty;
            // This follows the same pattern as ReCalcPMStockByWarehouse: a fresh output name that
            // the procedure fills and the final SELECT reads.
            string dataTable = Torvoza.Core.DatabaseService.NewTempTableName();
            DataSet ds = null;
            StringBuilder sbSql = new StringBuilder();

            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();

                // The command text is only a SQL comment, so executing it changes no data. cmd is
                // reassigned below.
                DbCommand cmd = db.GetSqlStringCommand("-- 计算配码可用库存");
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();

                // When dsGoods is null, no work table is made and GoodsTable stays an empty
                // string. That empty string is what the procedure receives next to Goods_No.
                if (dsGoods != null)
                {
                    GoodsTable = Torvoza.Core.DatabaseService.DataTableToSqlTmpTable(db, conn, dsGoods.Tables[0]);
                }

                sbSql.Clear();
                sbSql.Append("p_GetPmUsableStock");
                cmd = db.GetSqlStringCommand(sbSql.ToString());
                cmd.CommandType = CommandType.StoredProcedure;

                // Goods_No, SortingID and ApplyOutID are passed through unchanged, including empty
                // values. How they narrow the result is decided inside p_GetPmUsableStock.
                db.AddInParameter(cmd, "Warehouse_No", DbType.AnsiString, Warehouse_No);
                db.AddInParameter(cmd, "Goods_No", DbType.AnsiString, Goods_No);
                db.AddInParameter(cmd, "GoodsTable", DbType.AnsiString, GoodsTable);
                db.AddInParameter(cmd, "SortingID", DbType.AnsiString, SortingID);
                db.AddInParameter(cmd, "ApplyOutID", DbType.AnsiString, ApplyOutID);
                db.AddInParameter(cmd, "DataTable", DbType.AnsiString, dataTable);

                cmd.Connection = conn;
                cmd.ExecuteNonQuery();

                sbSql.Clear();
                // The inner joins add the goods name, colour and size class. They also drop any
                // row whose Goods_No is missing from Goods, or whose Goods_No/ColorID pair is
                // missing from vGoodsColor.
                sbSql.AppendLine("SELECT a.*,g.Goods_Name,clr.Color,g.Size_Class");
                sbSql.AppendFormat("FROM [{0}] a", dataTable);
                sbSql.AppendLine();
                sbSql.AppendLine("INNER JOIN Goods g ON a.Goods_No=g.Goods_No");
                sbSql.AppendLine("INNER JOIN vGoodsColor clr ON a.Goods_No=clr.Goods_No AND a.ColorID=clr.ColorID");

                cmd = db.GetSqlStringCommand(sbSql.ToString());
                cmd.Connection = conn;
                ds = db.ExecuteDataSet(cmd);

                // SetOrdinal moves these five columns to the front in this order and shifts the
                // rest right. Each column must exist, so the procedure's output must contain
                // Goods_No, ColorID and Long, or this throws.
                DataTable dt = ds.Tables[0];
                dt.Columns["Goods_No"].SetOrdinal(0);
                dt.Columns["Goods_Name"].SetOrdinal(1);
                dt.Columns["ColorID"].SetOrdinal(2);
                dt.Columns["Color"].SetOrdinal(3);
                dt.Columns["Long"].SetOrdinal(4);

                // This is the same table name that ReCalcPMStockByWarehouse uses, so callers can
                // read either result the same way.
                ds.Tables[0].TableName = "PMStock";
            }

            return ds;
        }

        /// <summary>
        /// 渠道|仓库库存查询
        /// </summary>
        /// <returns></returns>
        public static DataSet GetWarehouseChannelStock(string size, string _long, string colourId, DataTable dtGoods, DataTable dtWarehouse, DataTable dtCust)
        {
            // This overload passes an empty barcode, which skips both the barcode lookup and the
            // barcode filter in the full version.
            return GetWarehouseChannelStock(size, _long, colourId, dtGoods, dtWarehouse, dtCust, "");
        }

        /// <summary>
        /// 渠道|仓库库存查询
        /// </summary>
        /// <returns></returns>
        public static DataSet GetWarehouseChannelStock(string size, string _long, string colourId, DataTable dtGoods, DataTable dtWarehouse, DataTable dtCust, string BarCode)
        {
            Database db = DatabaseService.NewDatabase(true);
            // This second data-access object is used only by ReCalcStockByCustomer below, which
            // takes it in place of db and conn.
            Regent.DB.DataAccess dbSqlHelper = new Regent.DB.DataAccess(true);
            dbSqlHelper.ManualConnection = true;

            // Generated with the prefix A. and placed inside SUM(...) in both summary queries. It
            // gives each row's quantity over all sizes, which is stored as sumQua.
            string plusSizeString = Generic.GetPlusSizeString("A.");

            // 计算各渠道、仓库实际库存
            using (DbConnection conn = db.CreateConnection())
            {
                // 打开数据库连接
                conn.Open();

                StringBuilder sqlString = new StringBuilder();
                string tmpBarCodeTable = string.Empty;
                // tmpFinalTable is reassigned twice below, first to the size-based table and then
                // to the filtered table. Later SQL therefore always reads the latest stage.
                string tmpFinalTable = Torvoza.Core.DatabaseService.NewTempTableName();
                DbCommand cmd = null;

                // Without a caller table, the base Customer table is used and every channel is
                // included. Goods and Warehouse below fall back the same way.
                string CustTable = "Customer";
                if (dtCust != null)
                    CustTable = Torvoza.Core.DatabaseService.DataTableToSqlTmpTable(db, conn, dtCust);

                string GoodsTable = "Goods";
                if (dtGoods != null)
                    GoodsTable = Torvoza.Core.DatabaseService.DataTableToSqlTmpTable(db, conn, dtGoods);

                // A barcode turns the query into a single-item lookup. The first matching BarCode
                // row is copied into its own table, and later only rows with the same Goods_No,
                // Long, ColorID and Size are kept.
                if (!string.IsNullOrEmpty(BarCode))
                {
                    tmpBarCodeTable = Torvoza.Core.DatabaseService.NewTempTableName();
                    sqlString.Clear();
                    sqlString.AppendLine("SELECT TOP 1 * ");
                    sqlString.AppendLine("INTO [" + tmpBarCodeTable + "]");
                    sqlString.AppendLine("FROM BarCode ");
                    sqlString.AppendLine("WHERE BarCode = @BarCode");
                    cmd = db.GetSqlStringCommand(sqlString.ToString());
                    db.AddInParameter(cmd, "BarCode", DbType.AnsiString, BarCode);
                    cmd.Connection = conn;
                    cmd.ExecuteNonQuery();
                    // size is set to a non-empty literal before the lookup, so the size-based
                    // branch below is taken for every barcode query. If the lookup returns no row,
                    // this literal stays and is compared as the size.
                    size = "Regent";
                    sqlString.Clear();
                    sqlString.AppendLine("SELECT * FROM " + tmpBarCodeTable);
                    cmd = db.GetSqlStringCommand(sqlString.ToString());
                    cmd.Connection = conn;
                    DataTable dtBarCode = db.ExecuteDataSet(cmd).Tables[0];
                    // TOP 1 returns zero or one row, so this check fails only when the barcode is
                    // not found.
                    if (dtBarCode.Rows.Count == 1)
                    {
                        size = ConvertService.ConvertToString(dtBarCode.Rows[0]["Size"]);
                    }
                }

                string WarehouseTable = "Warehouse";
                if (dtWarehouse != null)
                    WarehouseTable = Torvoza.Core.DatabaseService.DataTableToSqlTmpTable(db, conn, dtWarehouse);

                #region 重新计算各渠道、仓库库存
                // Channel stock is recomputed into a new table whose name is returned.
                // DateTime.MinValue is passed for both dates and empty strings for the other
                // filters.
                string CustomerStockTable = ReCalcStockByCustomer(dbSqlHelper, CustTable, "", GoodsTable, "", DateTime.MinValue, DateTime.MinValue);
                // Warehouse stock is recomputed through the db/conn overload, with MinValue as the
                // start and today's date as the end.
                string WarehouseStockTable = ReCalcStockByWarehouse(db, conn, WarehouseTable, string.Empty, GoodsTable, string.Empty, DateTime.MinValue, DateTime.Today.Date);
                #endregion
                // MaxSizeCount fixes how many S columns are read. beforeSizeFields appears in both
                // the select list and the GROUP BY, so it must be a plain comma-separated column
                // list.
                int MaxSizeCount = Generic.GetMaxSizeCount();
                string beforeSizeFields = "," + SizeField.GetSizeFieldForInsert(MaxSizeCount, "");
                // Starting from 1=0 means a row passes only if some size is non-zero. For example,
                // with 3 sizes this becomes 1=0 OR IsNull(S1,0)<>0 OR IsNull(S2,0)<>0 OR
                // IsNull(S3,0)<>0.
                string whereSizeFields = "1=0";

                for (int size_i = 1; size_i <= MaxSizeCount; size_i++)
                {
                    whereSizeFields = whereSizeFields + string.Format(" OR IsNull(S{0},0)<>0 ", size_i);
                }
                // 仓库汇总
                sqlString.Length = 0;
                // SELECT INTO creates tmpFinalTable from the channel rows, so it must run before
                // the warehouse INSERT, whose columns must match this order. The cast of Abbrev
                // sets the type of the sysName column that warehouse names are later inserted
                // into.
                sqlString.AppendLine("select * into " + tmpFinalTable + " from " + "");
                // Channel rows use LEFT JOINs to Goods and vGoodsColor, so stock for goods missing
                // there is kept with null names. The warehouse query below uses INNER JOINs and
                // drops such rows.
                sqlString.AppendLine("                                (select '渠道' systype, g.Size_Class, a.Customer_ID sysid, convert(varchar(50), b.Abbrev) sysName, a.Goods_No, g.Goods_Name, a.ColorID, gc.Color, a.long  " + beforeSizeFields + ", SUM(" + plusSizeString + ") sumQua ");
                sqlString.AppendLine("                                    from " + CustomerStockTable + " a ");
                sqlString.AppendLine("                                        INNER JOIN Customer b on a.Customer_ID=b.Customer_ID");
                sqlString.AppendLine("                                        LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
                sqlString.AppendLine("                                        LEFT JOIN vGoodsColor GC ON A.Goods_No = GC.Goods_No AND A.ColorID = GC.ColorID");
                sqlString.AppendLine("                                    group by g.Size_Class, a.Customer_ID, b.Abbrev, a.Goods_No, g.Goods_Name, a.ColorID, gc.Color, a.long  " + beforeSizeFields);
                // For channels, the non-zero size test is applied to the grouped rows in x, that
                // is after summing per channel, goods, colour and length.
                sqlString.AppendLine("                                ) x where (" + whereSizeFields + ")");
                cmd = db.GetSqlStringCommand(sqlString.ToString());
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();

                // 仓库情况
                sqlString.Length = 0;

                sqlString.AppendLine("INSERT INTO " + tmpFinalTable + "  ");
                // Rows get the warehouse label so the summary queries can tell them apart from
                // channel rows. Here the size test is a WHERE applied before grouping.
                sqlString.AppendLine("                                select '仓库' systype, g.Size_Class, a.Warehouse_No sysid, b.Warehouse_Na sysName, a.Goods_No, g.Goods_Name, a.ColorID, vgc.Color, a.long  " + beforeSizeFields + ", SUM(" + plusSizeString + ") sumQua");
                sqlString.AppendLine("                                    from " + WarehouseStockTable + " a ");
                sqlString.AppendLine("                                        INNER JOIN Warehouse b on a.Warehouse_No=b.Warehouse_No  ");
                sqlString.AppendLine("                                        INNER JOIN Goods G ON A.Goods_No = G.Goods_No");
                sqlString.AppendLine("                                        INNER JOIN vGoodsColor vgc ON vgc.Goods_No = a.Goods_No AND vgc.ColorID = a.ColorID");
                sqlString.AppendLine("                                    where  (" + whereSizeFields + ")");
                sqlString.AppendLine("                group by g.Size_Class, a.Warehouse_No, b.Warehouse_Na, a.Goods_No, g.Goods_Name, a.ColorID, vgc.Color, a.long  " + beforeSizeFields + " ");

                cmd = db.GetSqlStringCommand(sqlString.ToString());
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();

                // 输出的数据根据后面的条件过滤
                string whereString = " WHERE 1=1 ";
                if (!string.IsNullOrEmpty(_long))
                {
                    whereString += " AND long=@long ";
                }
                if (!string.IsNullOrEmpty(colourId))
                {
                    whereString += " AND ColorID=@colourId ";
                }
                // When a size is given, the summed table is handed to GetColDataFromSize to build
                // tmpTable1, and everything after reads that table. The size filter and the
                // summary query below rely on it having size and quantity columns.
                if (!string.IsNullOrEmpty(size))
                {
                    string tmpTable1 = DatabaseService.NewTempTableName();
                    Generic.GetColDataFromSize(db, conn, tmpFinalTable, tmpTable1);
                    tmpFinalTable = tmpTable1;
                    whereString += " AND size=@size ";
                    beforeSizeFields = ",size ,quantity ";
                }

                string tableSum = DatabaseService.NewTempTableName();
                string whereBarCode = "";
                if (!string.IsNullOrEmpty(tmpBarCodeTable))
                {
                    // This reads A.Size, which only the size-based table supplies. The barcode
                    // branch sets size non-empty first, unless the barcode row's Size converts to
                    // an empty string.
                    whereBarCode = " AND EXISTS(SELECT 1 FROM [" + tmpBarCodeTable + "] B WHERE A.Goods_No = B.Goods_No AND A.Long = B.Long AND A.ColorID=B.ColorID AND A.Size=B.Size)";
                }
                sqlString.Length = 0;
                // The filtered rows are copied into tableSum, which becomes the final detail
                // table.
                sqlString.AppendLine(" select * into " + tableSum + " from " + tmpFinalTable + " " + " A " + whereString + whereBarCode);
                cmd = db.GetSqlStringCommand(sqlString.ToString());
                // All three parameters are always added, even when their conditions were not
                // appended to whereString.
                db.AddInParameter(cmd, "long", DbType.AnsiString, _long);
                db.AddInParameter(cmd, "colourId", DbType.AnsiString, colourId);
                db.AddInParameter(cmd, "size", DbType.AnsiString, size);
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();
                tmpFinalTable = tableSum;

                sqlString.Length = 0;

                // This batch holds two SELECTs, so the returned DataSet has two tables. The first
                // is the detail rows. The second has one row per goods with catalogue fields,
                // UnitPrice, total quantity and Amount = quantity * UnitPrice.
                sqlString.AppendLine("select * from  " + tmpFinalTable);
                if (!string.IsNullOrEmpty(size))
                {
                    // With a size, the per-size quantity is summed. For example, two rows of 3 and
                    // 5 for one goods give quantity 8 and Amount 8 * UnitPrice.
                    sqlString.AppendLine(" select a.Goods_no,a.goods_name,b.Brand,b.Category,b.Range,b.Pattern,b.Item,b.ProducingArea,b.Unit,c.maxDate,a.quantity,b.UnitPrice,a.quantity*b.UnitPrice Amount from  (select Goods_no,goods_name,Sum(quantity) quantity from " + tmpFinalTable + " Group by Goods_no,goods_name) a");
                    sqlString.AppendLine("                          inner join Goods b on  a.Goods_no=b.Goods_no");
                    // maxDate is the latest Receipt_Date of purchase receipts for that goods into
                    // a warehouse that appears among the detail rows with the warehouse label.
                    // Goods with no such receipt get null through the LEFT JOIN.
                    sqlString.AppendLine("                          Left join (select MAX(Receipt_Date) maxDate,a.Goods_No from  PuReceiptGoods a join PuReceipt b on a.PureceiptID=b.PureceiptID");
                    sqlString.AppendLine("                            inner join " + tmpFinalTable + " c on b.Warehouse_No=c.sysid and systype='仓库' and a.Goods_No = c.Goods_No");
                    sqlString.AppendLine("                            Group by a.Goods_No) c on a.Goods_No=c.Goods_No");
                }
                else
                {
                    // Without a size, the per-row sumQua totals from the summary queries are
                    // summed instead of quantity.
                    sqlString.AppendLine(" select a.Goods_no,a.goods_name,b.Brand,b.Category,b.Range,b.Pattern,b.Item,b.ProducingArea,b.Unit,c.maxDate,a.quantity,b.UnitPrice,a.quantity*b.UnitPrice Amount from  (select Goods_no,goods_name,Sum(sumQua) quantity from " + tmpFinalTable + " Group by Goods_no,goods_name) a");
                    sqlString.AppendLine("                          inner join Goods b on  a.Goods_no=b.Goods_no");
                    sqlString.AppendLine("                          Left join (select MAX(Receipt_Date) maxDate,a.Goods_No from  PuReceiptGoods a join PuReceipt b on a.PureceiptID=b.PureceiptID");
                    sqlString.AppendLine("                            inner join " + tmpFinalTable + " c on b.Warehouse_No=c.sysid and systype='仓库' and a.Goods_No = c.Goods_No");
                    sqlString.AppendLine("                            Group by a.Goods_No) c on a.Goods_No=c.Goods_No");
                }


                cmd = db.GetSqlStringCommand(sqlString.ToString());
                cmd.Connection = conn;
                // Returning inside the using block still disposes the connection after the DataSet
                // has been built.
                return db.ExecuteDataSet(cmd);
            }
        }

        /// <summary>
        /// 获取可用库存[用于波次盘点]
        /// </summary>
        public static DataSet GetUsableStock(DataTable dtWarehouse, DataTable dtGoods)
        {
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();

                //商品信息
                string GoodsTable = "Goods";
                // Null inputs fall back to the base Goods and Warehouse tables, which means no
                // goods or warehouse filter is applied.
                if (dtGoods != null)
                    GoodsTable = Torvoza.Core.DatabaseService.DataTableToSqlTmpTable(db, conn, dtGoods);

                //仓库信息
                string WarehouseTable = "Warehouse";
                if (dtWarehouse != null)
                    WarehouseTable = Torvoza.Core.DatabaseService.DataTableToSqlTmpTable(db, conn, dtWarehouse);

                //获取可用库存
                string UsableStockTable = GetUsableStockTable(db, conn, "", WarehouseTable, "", GoodsTable);

                // This name comes from Generic.GetTempTableName rather than
                // DatabaseService.NewTempTableName, and it is written into the SQL below without
                // brackets.
                String TempTableName = Generic.GetTempTableName();

                //获取可用库存详情
                StringBuilder sqlString = new StringBuilder();
                // The inner joins add the name, colour and size class, and drop rows with no
                // matching Goods or vGoodsColor entry.
                sqlString.AppendLine("SELECT a.*,g.Goods_Name,clr.Color,g.Size_Class");
                sqlString.AppendFormat("INTO {0} \n", TempTableName);
                sqlString.AppendFormat("FROM [{0}] a", UsableStockTable);
                sqlString.AppendLine();
                sqlString.AppendLine("INNER JOIN Goods g ON a.Goods_No=g.Goods_No");
                sqlString.AppendLine("INNER JOIN vGoodsColor clr ON a.Goods_No=clr.Goods_No AND a.ColorID=clr.ColorID");

                DbCommand cmd = db.GetSqlStringCommand(sqlString.ToString());
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();

                //去掉回车
                sqlString.Clear();
                // Leading and trailing spaces and every CHAR(13) are removed in place from the
                // three key columns, so the returned keys carry no padding or carriage returns.
                sqlString.AppendLine("UPDATE A SET A.Goods_No = REPLACE(RTRIM(LTRIM(A.Goods_No)),CHAR(13),'')");
                sqlString.AppendLine("     ,A.ColorID = REPLACE(RTRIM(LTRIM(A.ColorID)),CHAR(13),'')");
                sqlString.AppendLine("     ,A.Long = REPLACE(RTRIM(LTRIM(A.Long)),CHAR(13),'')");
                sqlString.AppendLine("FROM " + TempTableName + " A ");

                cmd = db.GetSqlStringCommand(sqlString.ToString());
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();

                sqlString.Clear();
                sqlString.AppendLine("SELECT * FROM " + TempTableName);
                cmd = db.GetSqlStringCommand(sqlString.ToString());
                cmd.Connection = conn;
                DataSet ds = db.ExecuteDataSet(cmd);
                DataTable dt = ds.Tables[0];
                // This is the same column order as GetPmUsableStock: Goods_No, Goods_Name,
                // ColorID, Color and Long first. SetOrdinal throws if any of them is missing.
                dt.Columns["Goods_No"].SetOrdinal(0);
                dt.Columns["Goods_Name"].SetOrdinal(1);
                dt.Columns["ColorID"].SetOrdinal(2);
                dt.Columns["Color"].SetOrdinal(3);
                dt.Columns["Long"].SetOrdinal(4);

                return ds;
            }
        }

        public static DataSet GetWarehouseChannelUsableStock(string size, string _long, string colourId, DataTable dtGoods, DataTable dtWarehouse, DataTable dtCust)
        {
            // This overload passes an empty barcode, so no barcode narrowing or filtering takes
            // place.
            return GetWarehouseChannelUsableStock(size, _long, colourId, dtGoods, dtWarehouse, dtCust, "");
        }

        public static DataSet GetWarehouseChannelUsableStock(string size, string _long, string colourId, DataTable dtGoods, DataTable dtWarehouse, DataTable dtCust, string BarCode)
        {
            Database db = DatabaseService.NewDatabase(true);
            // 打开数据库连接
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbCommand cmd = null;
                string tempTableName = Torvoza.Core.DatabaseService.NewTempTableName();
                StringBuilder sqlString = new StringBuilder();
                string tmpBarCodeTable = string.Empty;
                string CustTable = "Customer";
                if (dtCust != null)
                    CustTable = Torvoza.Core.DatabaseService.DataTableToSqlTmpTable(db, conn, dtCust);

                string GoodsTable = "Goods";
                if (dtGoods != null)
                    GoodsTable = Torvoza.Core.DatabaseService.DataTableToSqlTmpTable(db, conn, dtGoods);

                // This uses IsNullOrWhiteSpace, unlike GetWarehouseChannelStock, so a barcode made
                // only of spaces also skips the lookup.
                if (!string.IsNullOrWhiteSpace(BarCode))
                {
                    tmpBarCodeTable = Torvoza.Core.DatabaseService.NewTempTableName();
                    sqlString.Clear();
                    sqlString.AppendLine("SELECT TOP 1 * ");
                    sqlString.AppendLine("INTO [" + tmpBarCodeTable + "]");
                    sqlString.AppendLine("FROM BarCode ");
                    sqlString.AppendLine("WHERE BarCode = @BarCode");
                    cmd = db.GetSqlStringCommand(sqlString.ToString());
                    db.AddInParameter(cmd, "BarCode", DbType.AnsiString, BarCode);
                    cmd.Connection = conn;
                    cmd.ExecuteNonQuery();
                    // GoodsTable is narrowed to the goods that carry this barcode. The
                    // usable-stock helpers below then work only on that goods instead of the whole
                    // goods list.
                    string TmpGoodsTable = Torvoza.Core.DatabaseService.NewTempTableName();
                    sqlString.Clear();
                    sqlString.AppendLine("SELECT * ");
                    sqlString.AppendLine("    INTO " + TmpGoodsTable);
                    sqlString.AppendLine(" FROM " + GoodsTable + " a ");
                    sqlString.AppendLine(" WHERE 1 = 1");
                    sqlString.AppendLine("    AND Exists (SELECT 1 FROM BarCode b WHERE a.Goods_No = b.Goods_No AND b.BarCode = @BarCode) ");
                    cmd = db.GetSqlStringCommand(sqlString.ToString());
                    db.AddInParameter(cmd, "Barcode", DbType.AnsiString, BarCode);
                    cmd.Connection = conn;
                    cmd.ExecuteNonQuery();
                    GoodsTable = TmpGoodsTable;
                    // As in GetWarehouseChannelStock, size is set to a non-empty literal so the
                    // size-based branch is taken. It is replaced only when exactly one barcode row
                    // is found.
                    size = "Regent";
                    sqlString.Clear();
                    sqlString.AppendLine("SELECT * FROM " + tmpBarCodeTable);
                    cmd = db.GetSqlStringCommand(sqlString.ToString());
                    cmd.Connection = conn;
                    DataTable dtBarCode = db.ExecuteDataSet(cmd).Tables[0];
                    if (dtBarCode.Rows.Count == 1)
                    {
                        size = ConvertService.ConvertToString(dtBarCode.Rows[0]["Size"]);
                    }
                }

                string WarehouseTable = "Warehouse";
                if (dtWarehouse != null)
                    WarehouseTable = Torvoza.Core.DatabaseService.DataTableToSqlTmpTable(db, conn, dtWarehouse);

                #region 创建索引
                // Indexes are built only on work tables. Comparing against the default names keeps
                // the base Goods, Customer and Warehouse tables untouched, while the
                // barcode-narrowed goods table still gets one.
                if ("Goods" != GoodsTable)
                {
                    Torvoza.Core.DatabaseService.CreateIndex(db, conn, null, GoodsTable, "Goods_No", "IX_" + GoodsTable, true);
                }
                if ("Customer" != CustTable)
                {
                    Torvoza.Core.DatabaseService.CreateIndex(db, conn, null, CustTable, "Customer_ID", "IX_" + CustTable, true);
                }
                if ("Warehouse" != WarehouseTable)
                {
                    Torvoza.Core.DatabaseService.CreateIndex(db, conn, null, WarehouseTable, "Warehouse_No", "IX_" + WarehouseTable, true);
                }
                #endregion

                // Channel and warehouse usable stock come from two different helpers, and each
                // writes to a table whose name it returns.
                string CustomerStockTable = GetCustomerUsableStock(db, conn, string.Empty, CustTable, string.Empty, GoodsTable, string.Empty, string.Empty);
                string WarehouseStockTable = GetUsableStockTable(db, conn, string.Empty, WarehouseTable, string.Empty, GoodsTable);

                int MaxSizeCount = Generic.GetMaxSizeCount();
                string beforeSizeFields = "," + SizeField.GetSizeFieldForInsert(MaxSizeCount, "");
                // Builds the size sum with a leading comma and a trailing plus. For example, 3
                // sizes give ",S1+S2+S3+", which later branches complete.
                string afterSizeString = @",";
                for (int size_i = 1; size_i <= MaxSizeCount; size_i++)
                {
                    afterSizeString = afterSizeString + "S" + size_i.ToString() + "+";
                }

                // 渠道汇总
                sqlString.Clear();
                // Unlike GetWarehouseChannelStock, rows are copied without GROUP BY or a per-row
                // total. The total is added later as sumQua when no size is chosen.
                sqlString.AppendLine("select * into " + tempTableName + " from " + "");
                sqlString.AppendLine("                                (select '渠道' systype, g.Size_Class, a.Customer_ID sysid, b.Abbrev sysName, a.Goods_No, g.Goods_Name, a.ColorID, gc.Color, a.long  " + beforeSizeFields + " ");
                sqlString.AppendLine("                                    from " + CustomerStockTable + " a ");
                sqlString.AppendLine("                                        INNER JOIN Customer b on a.Customer_ID=b.Customer_ID");
                sqlString.AppendLine("                                        LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
                sqlString.AppendLine("                                        LEFT JOIN vGoodsColor GC ON A.Goods_No = GC.Goods_No AND A.ColorID = GC.ColorID");
                sqlString.AppendLine("                                ) x");

                cmd = db.GetSqlStringCommand(sqlString.ToString());
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();

                // 仓库情况
                sqlString.Clear();

                sqlString.AppendLine("INSERT INTO " + tempTableName + "  ");
                // The warehouse rows must match the column order of the table just created. The
                // INNER JOINs drop rows whose goods, colour or warehouse is missing.
                sqlString.AppendLine("                                select '仓库' systype, g.Size_Class, a.Warehouse_No sysid, b.Warehouse_Na sysName, a.Goods_No, g.Goods_Name, a.ColorID, vgc.Color, a.long  " + beforeSizeFields + "");
                sqlString.AppendLine("                                    from " + WarehouseStockTable + " a ");
                sqlString.AppendLine("                                        INNER JOIN Warehouse b on a.Warehouse_No=b.Warehouse_No  ");
                sqlString.AppendLine("                                        INNER JOIN Goods G ON A.Goods_No = G.Goods_No");
                sqlString.AppendLine("                                        INNER JOIN vGoodsColor vgc ON vgc.Goods_No = a.Goods_No AND vgc.ColorID = a.ColorID");
                cmd = db.GetSqlStringCommand(sqlString.ToString());
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();

                // 输出的数据根据后面的条件过滤
                string whereString = " WHERE 1=1 ";
                if (!string.IsNullOrEmpty(_long))
                {
                    whereString += " AND long=@long ";
                }
                if (!string.IsNullOrEmpty(colourId))
                {
                    whereString += " AND ColorID=@colourId ";
                }
                string tmpTable1 = String.Empty;
                if (!string.IsNullOrEmpty(size))
                {
                    tmpTable1 = DatabaseService.NewTempTableName();
                    Generic.GetColDataFromSize(db, conn, tempTableName, tmpTable1);
                    tempTableName = tmpTable1;
                    // With a size, rows with zero quantity for that size are dropped.
                    // afterSizeString is cleared so no sumQua column is added and the summary sums
                    // quantity.
                    whereString += " AND size=@size and quantity!=0";
                    beforeSizeFields = ",size ,quantity ";
                    afterSizeString = "";
                }
                else
                {
                    // 没有选定码号时，过滤条件要加上
                    whereString = whereString + " and " + afterSizeString.Trim(',') + "0 !=0";
                    // afterSizeString becomes, for example, ",S1+S2+S3+0 AS sumQua", which adds
                    // the total column that the summary query sums.
                    afterSizeString = afterSizeString + "0 AS sumQua";
                }

                string tableSum = DatabaseService.NewTempTableName();
                string whereBarCode = "";
                if (!string.IsNullOrEmpty(tmpBarCodeTable))
                {
                    whereBarCode = " AND EXISTS(SELECT 1 FROM [" + tmpBarCodeTable + "] B WHERE A.Goods_No = B.Goods_No AND A.Long = B.Long AND A.ColorID=B.ColorID AND A.Size=B.Size)";
                }
                sqlString.Clear();
                // The select * plus the optional sumQua expression copies the filtered rows into
                // tableSum, the final detail table.
                sqlString.AppendLine(" select * " + afterSizeString + " into " + tableSum + " from " + tempTableName + " " + " A " + whereString + whereBarCode);
                cmd = db.GetSqlStringCommand(sqlString.ToString());
                db.AddInParameter(cmd, "long", DbType.AnsiString, _long);
                db.AddInParameter(cmd, "colourId", DbType.AnsiString, colourId);
                db.AddInParameter(cmd, "size", DbType.AnsiString, size);
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();
                tempTableName = tableSum;

                sqlString.Clear();

                // As in GetWarehouseChannelStock, this returns two tables: the detail rows, then a
                // per-goods summary with price, Amount and the latest receipt date.
                sqlString.AppendLine("select * from  " + tempTableName);
                if (!string.IsNullOrEmpty(size))
                {
                    sqlString.AppendLine(" select a.Goods_no,a.goods_name,b.Brand,b.Category,b.Range,b.Pattern,b.Item,b.ProducingArea,b.Unit,c.maxDate,a.quantity,b.UnitPrice,a.quantity*b.UnitPrice Amount from  (select Goods_no,goods_name,Sum(quantity) quantity from " + tempTableName + " Group by Goods_no,goods_name) a");
                    sqlString.AppendLine("                          inner join Goods b on  a.Goods_no=b.Goods_no");
                    sqlString.AppendLine("                          Left join (select MAX(Receipt_Date) maxDate,a.Goods_No from  PuReceiptGoods a join PuReceipt b on a.PureceiptID=b.PureceiptID");
                    sqlString.AppendLine("                            inner join " + tempTableName + " c on b.Warehouse_No=c.sysid and systype='仓库' and a.Goods_No = c.Goods_No");
                    sqlString.AppendLine("                            Group by a.Goods_No) c on a.Goods_No=c.Goods_No");
                }
                else
                {
                    sqlString.AppendLine(" select a.Goods_no,a.goods_name,b.Brand,b.Category,b.Range,b.Pattern,b.Item,b.ProducingArea,b.Unit,c.maxDate,a.quantity,b.UnitPrice,a.quantity*b.UnitPrice Amount from  (select Goods_no,goods_name,Sum(sumQua) quantity from " + tempTableName + " Group by Goods_no,goods_name) a");
                    sqlString.AppendLine("                          inner join Goods b on  a.Goods_no=b.Goods_no");
                    sqlString.AppendLine("                          Left join (select MAX(Receipt_Date) maxDate,a.Goods_No from  PuReceiptGoods a join PuReceipt b on a.PureceiptID=b.PureceiptID");
                    sqlString.AppendLine("                            inner join " + tempTableName + " c on b.Warehouse_No=c.sysid and systype='仓库' and a.Goods_No = c.Goods_No");
                    sqlString.AppendLine("                            Group by a.Goods_No) c on a.Goods_No=c.Goods_No");
                }
                cmd = db.GetSqlStringCommand(sqlString.ToString());
                cmd.Connection = conn;
                return db.ExecuteDataSet(cmd);
            }
        }

        /// <summary>
        /// 查询指定渠道的库存
        /// </summary>
        /// <param name="customerID"></param>
        public static DataSet GetCustomerStock(string customerID)
        {
            string sqlSizeFields = string.Empty;

            StringBuilder sqlString = new StringBuilder();

            Database db = DatabaseService.NewDatabase();

            int MaxSizeCount = Generic.GetMaxSizeCount();
            // sqlString is used first only to build the size list and is cleared again before the
            // query itself.
            sqlString.Length = 0;
            // Each size is summed with nulls counted as 0. For example, 2 sizes give ",
            // SUM(ISNULL(s1,0)) AS s1, SUM(ISNULL(s2,0)) AS s2".
            for (int size_i = 1; size_i <= MaxSizeCount; size_i++)
            {
                sqlString.AppendFormat(", SUM(ISNULL(s{0},0)) AS s{0}", size_i.ToString());
            }
            sqlSizeFields = sqlString.ToString();

            string tmpCustomerStockTable = string.Empty;
            DataSet ds = null;
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();

                // The db/conn overload of ReCalcStockByCustomer receives customerID as its second
                // argument and returns the name of the recalculated table.
                tmpCustomerStockTable = ReCalcStockByCustomer(db, conn, "", customerID, "", "", DateTime.MinValue, DateTime.MinValue);
                sqlString.Clear();
                // Keys are trimmed in the output but grouped on their stored values. The WHERE
                // repeats the customer filter on the recalculated table.
                sqlString.AppendLine("SELECT RTRIM(LTRIM(A.Customer_ID)) AS Customer_ID, LTRIM(RTRIM(A.Goods_No)) AS Goods_No, LTRIM(RTRIM(A.ColorID)) AS ColorID, RTRIM(LTRIM(A.Long)) AS Long " + sqlSizeFields);
                sqlString.AppendLine("FROM " + tmpCustomerStockTable + " A");
                sqlString.AppendLine("WHERE A.Customer_ID = @Customer_ID");
                sqlString.AppendLine("GROUP BY A.Customer_ID, A.Goods_No, A.ColorID, A.Long");
                DbCommand cmd = db.GetSqlStringCommand(sqlString.ToString());
                db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, customerID);
                cmd.Connection = conn;
                ds = db.ExecuteDataSet(cmd);
            }

            // This runs after the connection is closed and changes only the in-memory DataSet.
            ds.Tables[0].TableName = "CustomerStock";

            return ds;
        }

        /// <summary>
        /// 获取仓库库存（用于条码导出数据）
        /// Modified on 2016/11/28
        /// 1、过滤掉不可用的货品
        /// 2、重新计算后没有客户货品的仓库，会在仓库下单时报错（客户对仓库许可时过滤）
        /// </summary>
        /// <param name="userNo">用户工号</param>
        /// <param name="dsGoods">筛选的货号（在渠道开单已许可的货号）</param>
        /// <param name="dsWarehouse">筛选的仓库（在渠道开单已许可的仓库）</param>
        /// <param name="customerId">渠道Id（查询价格）</param>
        public static DataSet GetWarehouseStockForBarcodeExport(string userNo, DataSet dsGoods, DataSet dsWarehouse, string customerId)
        {
            // MaxSize sets how many per-size INSERTs run below.
            int MaxSize = Generic.GetMaxSizeCount();
            string priceName = Price.GetDpPriceFieldName(customerId);

            Database db = DatabaseService.NewDatabase(true);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbCommand cmd;

                #region 最后的结果表
                string tmpLastTable = DatabaseService.NewTempTableName();
                // The result table holds one row per warehouse, goods, colour, length and size.
                // SizeIndex keeps the size order used by the final ORDER BY.
                string createSql = string.Format(@"CREATE TABLE [{0}](
                        SizeIndex INT,Warehouse_No VARCHAR(50),
                        Goods_No VARCHAR(50),ColorID VARCHAR(50),
                        Long VARCHAR(50),[Size] VARCHAR(50),
                        Quantity INT
                    )", tmpLastTable);

                cmd = db.GetSqlStringCommand(createSql);
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();
                #endregion

                #region 填充仓库
                string fromDtName = string.Empty, goodsDtName = string.Empty;

                if (dsWarehouse != null && dsWarehouse.Tables.Count > 0)
                {
                    // The first column of the caller's warehouse table is renamed in place, so the
                    // caller's DataSet changes too. The column must hold warehouse numbers.
                    dsWarehouse.Tables[0].Columns[0].ColumnName = "Warehouse_No";
                    fromDtName = DatabaseService.NewTempTableName();
                    string whTableName = DatabaseService.DataTableToSqlTmpTable(db, conn, dsWarehouse.Tables[0]);

                    // Keeps caller warehouses that are not shut out and that the user may see
                    // through RightWare, either by a row for that warehouse or by a 全部 row. A
                    // warehouse missing from Warehouse has null ShutOut after the LEFT JOIN and
                    // still passes.
                    string sql = string.Format(@"SELECT a.Warehouse_No INTO [{0}]
                        FROM {2} a Left Join Warehouse b On a.Warehouse_No = b.Warehouse_No
                        WHERE (ShutOut IS NULL OR ShutOut=0)
                            AND EXISTS(SELECT 0 FROM {1} WHERE UserNo=@UserNo AND (Warehouse_No='全部' OR Warehouse_No=a.Warehouse_No))
                    ", fromDtName, "RightWare", whTableName);
                    cmd = db.GetSqlStringCommand(sql);
                    cmd.Connection = conn;
                    db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
                    cmd.ExecuteNonQuery();
                }
                else
                {
                    fromDtName = DatabaseService.NewTempTableName();
                    // Without a caller list, every open warehouse the user has rights to is used.
                    string sql = string.Format(@"SELECT Warehouse_No INTO [{0}]
                        FROM Warehouse 
                        WHERE (ShutOut IS NULL OR ShutOut=0)
                            AND EXISTS(SELECT 0 FROM {1} WHERE UserNo=@UserNo AND (Warehouse_No='全部' OR Warehouse_No=Warehouse.Warehouse_No))
                    ", fromDtName, "RightWare");
                    cmd = db.GetSqlStringCommand(sql);
                    cmd.Connection = conn;
                    db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
                    cmd.ExecuteNonQuery();
                }
                #endregion

                #region 填充货号
                if (dsGoods != null && dsGoods.Tables.Count > 0)
                {
                    // Caller goods are used as given after their first column is renamed; no
                    // ShutOut or brand check is applied to them.
                    dsGoods.Tables[0].Columns[0].ColumnName = "Goods_No";
                    goodsDtName = DatabaseService.DataTableToSqlTmpTable(db, conn, dsGoods.Tables[0]);
                }
                else
                {
                    goodsDtName = DatabaseService.NewTempTableName();

                    // Otherwise all goods that are not shut out and whose brand the user holds in
                    // RightBrand, or every brand through a 全部 row, are used.
                    string sql = string.Format(@"SELECT Goods_No INTO [{0}]
                        FROM Goods 
                        WHERE (ShutOut IS NULL OR ShutOut=0)
                            AND EXISTS(SELECT 0 FROM RightBrand WHERE UserNo=@UserNo AND (Brand='全部' OR Brand=Goods.Brand))
                    ", goodsDtName);
                    cmd = db.GetSqlStringCommand(sql);
                    cmd.Connection = conn;
                    db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
                    cmd.ExecuteNonQuery();
                }
                #endregion

                #region 重新计算
                // Stock is recalculated for the chosen warehouses and goods up to today. The
                // returned table supplies the S1..Sn columns that the inserts below read.
                string CustomerStockTable = ReCalcStockByWarehouse(db, conn, fromDtName, string.Empty, goodsDtName, string.Empty, DateTime.MinValue, DateTime.Today.Date);
                #endregion

                // In the template, {0} is the result table, {1} the size index and {2} the stock
                // table. The DictSize join picks the size label whose FieldName is S{1} for the
                // goods' size class, so goods whose class has no entry for that index add no row.
                string insertSqlTemp = @"INSERT INTO [{0}](SizeIndex,Warehouse_No,Goods_No,ColorID,Long,[Size],Quantity)
                            SELECT {1},a.Warehouse_No,a.Goods_No,a.ColorID,a.Long,s.[Size],S{1}
                            FROM [{2}] a
                                INNER JOIN Goods g ON a.Goods_No=g.Goods_No
                                INNER JOIN DictSize s ON g.Size_Class=s.Size_Class AND s.FieldName='S{1}'                            
                    ";
                // One INSERT per size index turns size columns into rows. For example, MaxSize = 3
                // runs three inserts that read S1, S2 and S3 in turn with SizeIndex 1, 2 and 3.
                for (int s = 1; s <= MaxSize; s++)
                {
                    cmd = db.GetSqlStringCommand(string.Format(insertSqlTemp, tmpLastTable, s, CustomerStockTable));
                    cmd.Connection = conn;
                    cmd.ExecuteNonQuery();
                }

                #region 价格
                string dpPriceTable = DatabaseService.NewTempTableName();
                bool sqlPermission = true;

                if (sqlPermission)
                {
                    // p_GetPriceByRetail is given this customer, an empty Goods_No, the goods
                    // table by name, and dpPriceTable as its output table name.
                    cmd = db.GetStoredProcCommand("p_GetPriceByRetail");
                    db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, customerId);
                    db.AddInParameter(cmd, "Goods_No", DbType.AnsiString, "");
                    db.AddInParameter(cmd, "GoodsTable", DbType.AnsiString, goodsDtName);
                    db.AddInParameter(cmd, "DataTable", DbType.AnsiString, dpPriceTable);
                    cmd.Connection = conn;
                    cmd.ExecuteNonQuery();
                }
                #endregion

                // Warehouse_No is not in the GROUP BY, so quantities are added across all chosen
                // warehouses for each goods, colour, length and size. The INNER JOIN to Warehouse
                // drops rows for warehouses not listed there.
                string sql2 = string.Format(@"SELECT CAST(0 AS bit) AS [Select],
                            a.Goods_No,g.Goods_Name,a.ColorID,clr.Color,a.Long,a.[Size],
                            SUM(a.Quantity) Quantity
                        FROM [{0}] a
                            INNER JOIN Goods g ON a.Goods_No=g.Goods_No
                            INNER JOIN Warehouse w ON a.Warehouse_No=w.Warehouse_No
                            LEFT JOIN vGoodsColor clr ON a.Goods_No=clr.Goods_No AND a.ColorID=clr.ColorID
                            LEFT JOIN vGoodsDpPrice C ON C.Customer_ID = W.AccountCustomer_ID AND A.Goods_No = C.Goods_No
                        WHERE 1=1 
                        GROUP BY a.SizeIndex, a.Goods_No,g.Goods_Name,a.ColorID,clr.Color,a.Long,a.[Size]
                        {1}                        
                        ORDER BY  a.Goods_No,g.Goods_Name,a.ColorID,clr.Color,a.Long,a.SizeIndex     
                    ", tmpLastTable, "HAVING SUM(a.Quantity)>=" + 1.ToString());

                // The HAVING clause becomes SUM(a.Quantity)>=1, which leaves out sizes whose total
                // is zero or negative. Each row starts with a constant false bit column named
                // Select.
                cmd = db.GetSqlStringCommand(sql2);
                cmd.Connection = conn;
                // The returned DataSet has a single table, ordered by goods, colour and length,
                // with sizes in SizeIndex order.
                return db.ExecuteDataSet(cmd);
            }
        }
    }
}
