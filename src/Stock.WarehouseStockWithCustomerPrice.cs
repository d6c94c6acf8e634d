/*
 * Builds stock result sets for warehouses and customers. Filter lists are staged into SQL Server
 * temporary tables, and stored procedures compute stock or prices into named temp tables that are
 * then read back with joins to goods, color, warehouse and price data. Two access styles appear:
 * the Enterprise Library Database with a using-scoped connection, and DataAccess with a manually
 * opened connection closed in finally. Each method keeps its temp tables on one open connection
 * until it closes. Per-size stock columns S1..Sn become one row per size by repeating an INSERT
 * for each n up to Generic.GetMaxSizeCount(), with the size label taken from DictSize.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data.SqlClient;
using Torvoza.Core;
using Regent.DB;
namespace Torvoza.Fgs.DAL
{
    public partial class Stock
    {
        /// <summary>
        /// 根据客户与货品限制条件来查询当前客户可用库存
        /// </summary>
        /// <param name="dtCustomer">客户表</param>
        /// <param name="dtGoods">货品表</param>
        public static DataSet GetCustomerUsableStock(DataTable dtCustomer, DataTable dtGoods
            )
        {
            DataSet ds = null;
            Database db = DatabaseService.NewDatabase();
            // The connection stays open for the whole method, so the staged filter tables and the
            // procedure's result table all live in one session until the using block disposes it.
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                // When no customer filter table is given, the name of the Customer table itself is
                // passed to the procedure in its place; Goods is handled the same way below.
                string customerTable = "Customer";
                if (dtCustomer != null)
                {
                    customerTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dtCustomer);
                }
                string goodsTable = "Goods";
                if (dtGoods != null)
                {
                    goodsTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dtGoods);
                }
                // The four single-value arguments are passed as empty strings. The returned name
                // is the temp table the procedure filled, and it is read below on this same
                // connection.
                string table = GetCustomerUsableStock(db, conn,"", customerTable, "", goodsTable,"","");
                //查询

                StringBuilder sb = new StringBuilder();
                sb.Length = 0;
                // Every column of the procedure's result table is returned, with size class, goods
                // name and color added. LEFT JOINs keep stock rows that have no matching goods or
                // color, leaving those columns null.
                sb.AppendLine(" SELECT A.*,G.Size_Class, G.Goods_Name, GC.Color");
                sb.AppendLine(" FROM " + table + " A ");
                sb.AppendLine("     LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
                sb.AppendLine("     LEFT JOIN vGoodsColor GC ON A.Goods_No = GC.Goods_No AND A.ColorID = GC.ColorID");

                DbCommand cmd = db.GetSqlStringCommand(sb.ToString());
                cmd.Connection = conn;
                ds = db.ExecuteDataSet(cmd);
            }
            return ds;
        }

        /// <summary>
        /// 计算客户可用库存，返回存放结果的临时表名
        /// </summary>
        public static string GetCustomerUsableStock(Database db, DbConnection conn, string customer_id, string customerTable, string goods_no, string goodsTable, string renoticeId, string shopApplyOutId)
        {
            // A fresh temp table name is passed to the procedure as DataTable and returned to the
            // caller, who reads the result through that name on the same connection.
            string dataTable = Generic.GetTempTableName();
            DbCommand cmd = db.GetStoredProcCommand("p_GetUsableStockByCustomer");
            db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, customer_id);
            db.AddInParameter(cmd, "CustomerTable", DbType.AnsiString, customerTable);
            db.AddInParameter(cmd, "Goods_No", DbType.AnsiString, goods_no);
            db.AddInParameter(cmd, "GoodsTable", DbType.AnsiString, goodsTable);
            db.AddInParameter(cmd, "DataTable", DbType.AnsiString, dataTable);
            db.AddInParameter(cmd, "RenoticeID", DbType.AnsiString, renoticeId);
            db.AddInParameter(cmd, "ShopApplyOutID", DbType.AnsiString, shopApplyOutId);
            // The command is bound to the caller's already open connection, so temp tables named
            // in the arguments, created in that session, are visible to the procedure.
            cmd.Connection = conn;
            cmd.ExecuteNonQuery();
            return dataTable;
        }

        /// <summary>
        /// 获取指定仓库，并限制当前登录人员可见品牌的，查其存货的货品与数量
        /// </summary>
        /// <param name="warehouse_no">仓库编号</param>
        public static DataSet GetWarehouseStockByNoZero(string warehouse_no)
        {
            DataSet ds = null;
            string stockTable = Generic.GetTempTableName();//库存临时表
            StringBuilder sb = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                sb.Clear();
                conn.Open();
                // Stock is recalculated for this one warehouse, with both dates set to
                // DateTime.MinValue, and the query below reads the table name this call returns.
                stockTable = Stock.ReCalcStockByWarehouse(db, conn, "", warehouse_no, "", "", DateTime.MinValue, DateTime.MinValue);
                sb.Length = 0;
                // The size-sum expression from SizeField.GetSizeSumField spans GetMaxSizeCount()
                // size columns with the A. prefix. Repeating it in HAVING leaves out goods whose
                // total is exactly 0, while negative totals are kept.
                sb.AppendLine(" SELECT A.Goods_No, B.Goods_Name, " + SizeField.GetSizeSumField(Generic.GetMaxSizeCount(), "A.") + " As Quantity");
                sb.AppendLine(" FROM " + stockTable + " A INNER JOIN Goods B ON A.Goods_No = B.Goods_No");
                // The warehouse is also filtered here as a parameter, on top of the warehouse
                // passed to the recalculation.
                sb.AppendLine(" WHERE A.Warehouse_No = @Warehouse_No");
                sb.AppendLine(" GROUP BY A.Goods_No, B.Goods_Name");
                sb.AppendLine(" HAVING " + SizeField.GetSizeSumField(Generic.GetMaxSizeCount(), "A.") + " <> 0");

                DbCommand cmd = db.GetSqlStringCommand(sb.ToString());
                db.AddInParameter(cmd, "Warehouse_No", DbType.AnsiString, warehouse_no);
                cmd.Connection = conn;
                ds = db.ExecuteDataSet(cmd);
            }
            return ds;
        }

        /// <summary>
        /// 获取指定仓库中与货品的实际库存
        /// </summary>
        public static DataSet GetWarehouseUsableStock(string userNo, string warehouse_no,DataSet dsWarehouse, string goods_no, DataSet dsGoods, string colorid, string glong, string gsize, string customer_id, bool exportRetailPrice, bool verticalSize, bool likeGoodsNo)
        {
            // Forwards to the fuller overload with its last two flags set to false.
            return GetWarehouseUsableStock(userNo, warehouse_no, dsWarehouse, goods_no, dsGoods, colorid, glong, gsize, customer_id, exportRetailPrice, verticalSize, likeGoodsNo, false, false);        
        }

        /// <summary>
        /// Returns warehouse stock with customer prices for a barcode. The flag chooses between two
        /// paths: resolving the barcode to goods numbers and reusing the goods-based query, or
        /// passing the barcode straight to a stored procedure together with a staged warehouse
        /// list.
        /// </summary>
        public static DataSet GetWarehouseBarcodeStockByUser2HasCustomerPrice(string userId, string barcode ,DataSet dsWarehouse, string customerId,bool queryGoodsStockByBarcode) 
        {
            DataAccess da = new DataAccess();
            DataSet ds;
            if (queryGoodsStockByBarcode)
            {
                DataAccess.CommandStruct cstruct = new DataAccess.CommandStruct();
                cstruct.CommandText = "SELECT Goods_No FROM Barcode WHERE Barcode=@Barcode";
                cstruct.CommandType = CommandType.Text;
                cstruct.Parameters = new IDataParameter[] 
                {
                    da.AddParameter("Barcode", DataAccess.DataType.VarChar)
                };
                cstruct.Parameters[0].Value = barcode;
                // The result becomes dsGoods. One matching goods number takes the single-goods
                // LIKE path in GetWarehouseStockByUser3HasCustomerPrice, while zero or several
                // matches take its copy-rows path.
                DataSet goodsDataSet = da.ExecuteQueryDataSet(cstruct);

                return GetWarehouseStockByUser3HasCustomerPrice(userId, goodsDataSet, dsWarehouse, customerId);
            }
            else
            {
                ds = null;
                try
                {
                    // A ## global temporary table lasts only while the session that created it is
                    // open. The connection is therefore opened once here and kept until Close in
                    // finally, so creation, filling and the procedure call all happen within it.
                    da.ManualConnection = true;
                    da.Connection = da.NewConnection();
                    da.Open();
                    // The name is '##' plus a hyphen-free GUID, giving each call its own global
                    // temp table instead of one shared name.
                    string warehouseTable = string.Format("##{0}", Guid.NewGuid().ToString().Replace("-", ""));
                    // SELECT TOP 0 INTO copies only the Warehouse_No column definition from
                    // Warehouse, creating an empty table with the same type.
                    da.ExecuteNonQuery(string.Format("SELECT TOP 0 Warehouse_No INTO [{0}] FROM Warehouse", warehouseTable));

                    IDataAdapter adapter = da.NewDataAdapater(string.Format("SELECT * FROM [{0}]", warehouseTable), da.Connection);
                    // The SqlCommandBuilder generates the INSERT that Update uses. The cast throws
                    // unless the adapter is a SqlDataAdapter.
                    DbCommandBuilder cb = new SqlCommandBuilder((SqlDataAdapter)adapter);
                    DataSet warehouse_ds = new DataSet();
                    adapter.Fill(warehouse_ds);
                    foreach (DataRow dr in dsWarehouse.Tables[0].Rows)
                    {
                        // Each ItemArray goes into a one-column table, so every row of
                        // dsWarehouse's first table must carry exactly one value, the warehouse
                        // number; a wider row makes Rows.Add throw.
                        warehouse_ds.Tables[0].Rows.Add(dr.ItemArray);
                    }
                    // Update writes every added row into the temp table through the generated
                    // INSERT, before the procedure reads it by name.
                    adapter.Update(warehouse_ds);

                    IDataParameter[] parameters = new IDataParameter[]{
                        da.AddParameter("@userId",DataAccess.DataType.VarChar),
                        da.AddParameter("@barcode", DataAccess.DataType.VarChar),
                        da.AddParameter("@WarehouseTable", DataAccess.DataType.VarChar),
                        da.AddParameter("@CustomerId",DataAccess.DataType.VarChar)
                    };
                    parameters[0].Value = userId;
                    parameters[1].Value = barcode;
                    parameters[2].Value = warehouseTable;
                    parameters[3].Value = customerId;

                    DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
                    cs.CommandText = "pn_GetWarehouseBarcodeStockByUserHasCustomerPrice";
                    cs.CommandType = CommandType.StoredProcedure;
                    cs.Parameters = parameters;
                    ds = da.ExecuteQueryDataSet(cs);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    da.ManualConnection = false;
                    da.Close();
                }
                return ds;
            }
        }

        /// <summary>
        /// Stages the goods and warehouse lists into ## temp tables on one connection and hands
        /// both to GetWareGoodsStock. Returns null when dsGoods is null or has no tables. The first
        /// column of each input table must hold goods and warehouse numbers respectively.
        /// </summary>
        public static DataSet GetWarehouseStockByUser3HasCustomerPrice(string userId, DataSet dsGoods, DataSet dsWarehouse, string customerId) 
        {
            //参数dsGoods、dsWarehouse的首列分别为货品编号与仓库编号
            DataSet ds = null;
            if (dsGoods == null || dsGoods.Tables.Count <= 0)
                return ds;
            DataAccess da = new DataAccess();
            try
            {
                da.ManualConnection = true;
                da.Connection = da.NewConnection();
                da.Open();

                string goods_no = string.Empty;
                // Exactly one goods row switches to pattern matching. That value is used as LIKE
                // '%value%', so for example 'A12' also picks up 'A123' and 'XA12'. Zero or several
                // rows are copied as given.
                if (dsGoods.Tables[0].Rows.Count == 1)
                {
                    goods_no = dsGoods.Tables[0].Rows[0][0].ToString();
                }
                string warehouse_no = string.Empty;
                if (dsWarehouse.Tables[0].Rows.Count == 1)
                {
                    warehouse_no = dsWarehouse.Tables[0].Rows[0][0].ToString();
                }

                string goodsTable = string.Format("##{0}", Guid.NewGuid().ToString().Replace("-", ""));
                // The goods temp table is created empty, with the goods_no type copied from goods,
                // and is filled by one of the two branches below.
                da.ExecuteNonQuery(string.Format("SELECT TOP 0 goods_no INTO [{0}] FROM goods", goodsTable));
                // Zero rows also land here, leaving the temp table empty. The INNER JOIN on it in
                // GetWareGoodsStock then returns no stock.
                if (string.IsNullOrEmpty(goods_no))
                {
                    IDataAdapter adapter2 = da.NewDataAdapater(string.Format("SELECT * FROM [{0}]", goodsTable), da.Connection);
                    DbCommandBuilder cb2 = new SqlCommandBuilder((SqlDataAdapter)adapter2);
                    DataSet goods_ds = new DataSet();
                    adapter2.Fill(goods_ds);                    
                    // Each row's ItemArray must hold only the goods number, to fit the one-column
                    // temp table.
                    foreach (DataRow dr in dsGoods.Tables[0].Rows)
                    {
                        goods_ds.Tables[0].Rows.Add(dr.ItemArray);
                    }
                    adapter2.Update(goods_ds);
                }
                else 
                {
                    StringBuilder sbGoods = new StringBuilder();
                    // This is one batch. If the user has a RightBrand row for '全部', every goods
                    // whose number contains the value is inserted; otherwise only goods whose
                    // brand appears in the user's RightBrand rows. DISTINCT stops a goods from
                    // being inserted twice when several of the user's rows share its brand.
                    sbGoods.Append("IF EXISTS (SELECT * FROM RightBrand WHERE UserNo=@userId AND Brand='全部')");
                    sbGoods.AppendLine();
                    sbGoods.AppendFormat("INSERT INTO [{0}] (Goods_No) SELECT Goods_No FROM Goods WHERE Goods_No LIKE '%'+@goodsNo+'%'",goodsTable);//拥有全部品牌权限，将匹配的货品插入临时表
                    sbGoods.AppendLine();
                    sbGoods.AppendFormat("ELSE INSERT INTO [{0}] (Goods_No) SELECT DISTINCT g.Goods_No FROM Goods g", goodsTable);//否则只插入当前用户可见品牌中匹配的货品
                    sbGoods.AppendLine();                                                        
                    sbGoods.AppendLine("INNER JOIN RightBrand rb ON g.Brand=rb.Brand");
                    sbGoods.Append("WHERE rb.UserNo=@userId AND Goods_No LIKE '%'+@goodsNo+'%'");

                    DataAccess.CommandStruct goodsCs = new DataAccess.CommandStruct();
                    goodsCs.CommandText = sbGoods.ToString();
                    goodsCs.CommandType = CommandType.Text;
                    goodsCs.Parameters = new IDataParameter[]
                    {
                        da.AddParameter("@userId", DataAccess.DataType.VarChar),
                        da.AddParameter("@goodsNo", DataAccess.DataType.VarChar)
                    };
                    goodsCs.Parameters[0].Value = userId;
                    goodsCs.Parameters[1].Value = goods_no;
                    da.ExecuteNonQuery(goodsCs);
                }
                // The warehouse list is staged the same way as in the barcode method. An empty
                // dsWarehouse table gives an empty temp table, and the warehouse join in
                // GetWareGoodsStock then yields no rows.
                string warehouseTable = string.Format("##{0}", Guid.NewGuid().ToString().Replace("-", ""));
                da.ExecuteNonQuery(string.Format("SELECT TOP 0 Warehouse_No INTO [{0}] FROM Warehouse", warehouseTable));
                
                IDataAdapter adapter = da.NewDataAdapater(string.Format("SELECT * FROM [{0}]", warehouseTable), da.Connection);
                DbCommandBuilder cb = new SqlCommandBuilder((SqlDataAdapter)adapter);
                DataSet warehouse_ds = new DataSet();
                adapter.Fill(warehouse_ds);
                foreach (DataRow dr in dsWarehouse.Tables[0].Rows)
                {
                    warehouse_ds.Tables[0].Rows.Add(dr.ItemArray);
                }
                adapter.Update(warehouse_ds);

                // GetWareGoodsStock closes da in its own finally, before the finally below runs.
                ds = GetWareGoodsStock(da, userId, goodsTable,warehouseTable, customerId);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally 
            {
                da.ManualConnection = false;
                da.Close();
            }
            return ds;
        }

        /// <summary>
        /// Turns per-size stock into one row per warehouse, goods, color, length and size. Rows are
        /// filtered by the staged goods table, an optional warehouse table and the user's rights,
        /// and DpPrice and RetailPrice are filled only when a customer is given. It closes the
        /// passed DataAccess when done.
        /// </summary>
        public static DataSet GetWareGoodsStock(DataAccess dataAccess, string userId, string goodsTable, string warehouseTable,string customerId) 
        {
            // Nulls become empty strings and values are trimmed. An empty warehouseTable turns off
            // the warehouse join, and an empty customerId selects the query without prices.
            userId = userId == null ? "" : userId.Trim();
            goodsTable = goodsTable == null ? "" : goodsTable.Trim();
            warehouseTable = warehouseTable == null ? "" : warehouseTable.Trim();
            customerId = customerId == null ? "" : customerId.Trim();

            int maxSize = Generic.GetMaxSizeCount();
            DataSet ds = new DataSet();            
            string tempStockDataSource = DatabaseService.NewTempTableName();
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandType = CommandType.Text;
            string vstock = DatabaseService.NewTempTableName();
            try
            {
                // The cross join of barcode and warehouse under WHERE 1 = 2 selects no rows. It
                // still lets SELECT INTO copy the column types of warehouse_no, goods_no, colorId,
                // size and long, plus two nullable INT columns.
                string sql = string.Format(
@"SELECT  warehouse_no ,goods_no ,colorId ,[size] ,
                           long ,CAST(NULL AS INT) sizeIndex ,CAST(NULL AS INT) quantity
                           INTO    {0}
                           FROM    barcode ,
                           warehouse
                           WHERE   1 = 2", vstock);
                dataAccess.ExecuteNonQuery(sql);

                sql = "";
                string goodsWhereCause = "";
                // The count is above zero when the user holds a '全部' brand right. In that case no
                // brand filter is added; otherwise goods are limited to the brands listed for the
                // user.
                sql += "SELECT COUNT(*) FROM    rightBrand\r\n                    WHERE   userNo = @userId AND brand = '全部'";
                cs.CommandText = sql;
                cs.Parameters = GetWareGoodsStockParameter(dataAccess, userId, customerId);
                bool allRight = ConvertService.ConvertToInt(dataAccess.ExecuteScalar(cs)) > 0;  

                if (!allRight)
                    goodsWhereCause = " AND b.goods_no IN (SELECT goods_no FROM goods WHERE brand IN (SELECT brand FROM rightBrand WHERE userNo = @userId)) ";

                string warehouseJoin = "";
                if (warehouseTable != "")
                    warehouseJoin = string.Format("INNER JOIN [{0}] wt ON wt.Warehouse_No = b.Warehouse_No",warehouseTable);

                sql = "";
                // One INSERT per size column is appended to a single batch. For maxSize = 3 the
                // batch holds three INSERTs reading c.S1, c.S2 and c.S3, each taking the size
                // label and display index from the DictSize row whose fieldName matches and whose
                // size_class is the goods' class. The ISNULL(s.size,'') test skips size columns
                // with no label for that class.
                if (allRight)
                {
                    for (int i = 1; i <= maxSize; i++)
                    {
                        sql += string.Format(@"INSERT {0} (warehouse_no,goods_no,colorId,[size],sizeIndex,long,quantity)
                                              SELECT b.warehouse_no,b.goods_no,c.colorId,s.size,s.displayIndex,c.long,c.S{1}
                                              FROM stock b LEFT JOIN stockDetail c ON b.stockCode=c.stockCode 
                                              INNER JOIN [{2}] ggg ON b.goods_no=ggg.goods_no {3}
                                              LEFT JOIN goods g ON b.goods_no=g.goods_no 
                                              LEFT JOIN (SELECT * FROM dictSize WHERE fieldName= 'S{1}') s ON g.size_class=s.size_class
                                              WHERE ISNULL(s.size,'') <> '' {4}
                        ", vstock, i, goodsTable, warehouseJoin,goodsWhereCause);
                    }
                }
                else
                {
                    // Without the '全部' brand right, warehouses are also limited to those in the
                    // user's RightWare rows, and goodsWhereCause adds the brand filter.
                    for (int i = 1; i <= maxSize; i++)
                    {
                        sql += string.Format(@"INSERT {0} (warehouse_no,goods_no,colorId,[size],sizeIndex,long,quantity)
                                              SELECT b.warehouse_no,b.goods_no,c.colorId,s.size,s.displayIndex,c.long,c.S{1}
                                              FROM stock b LEFT JOIN stockDetail c ON b.stockCode=c.stockCode
                                              INNER JOIN [{2}] ggg ON b.goods_no=ggg.goods_no {3}
                                              LEFT JOIN goods g ON b.goods_no=g.goods_no
                                              LEFT JOIN (SELECT * FROM dictSize WHERE fieldName= 'S{1}') s ON g.size_class=s.size_class
                                              WHERE ISNULL(s.size,'') <> ''
                                              AND b.warehouse_no IN (SELECT warehouse_no FROM rightware WHERE userNo = @userId) {4}
                        ", vstock,i, goodsTable, warehouseJoin, goodsWhereCause);
                    }
                }
                // The goods temp table is dropped at the end of the same batch, after every INSERT
                // has read it, but only when its name starts with '#'; both local and ## names
                // qualify.
                sql += "IF '" + goodsTable + "' LIKE '#%' DROP TABLE [" + goodsTable + "]";
                cs.CommandText = sql;
                cs.Parameters = GetWareGoodsStockParameter(dataAccess, userId, customerId);
                dataAccess.ExecuteNonQuery(cs);
                
                // Prices are fetched only when a customer is given. p_GetPriceByRetail fills
                // tempStockDataSource for the whole Goods table, and the read joins it together
                // with vGoodsDpPrice.
                if(!string.IsNullOrEmpty(customerId))
                {
                    sql = string.Format("EXEC p_GetPriceByRetail @Customer_ID = @customerId, @GoodsTable = 'Goods',@DataTable = '{0}'",tempStockDataSource);
                    cs.CommandText = sql;
                    cs.Parameters = GetWareGoodsStockParameter(dataAccess, userId, customerId);
                    dataAccess.ExecuteNonQuery(cs);

                    // Rows with null or zero quantity are removed before grouping. A group whose
                    // remaining rows cancel out, such as 3 and -3, therefore still appears with
                    // quantity 0.
                    sql = string.Format(
                        @"SELECT a.sizeIndex,a.warehouse_no warehouseId,wt.warehouse_na warehouseName,a.goods_no goodsId
                                          ,g.goods_name goodsName,a.colorId,clr.color colorName,a.long goodsLong,a.size goodsSize,sum(a.quantity) quantity
                                          ,dp.DpPriceByRetail DpPrice,ppp.UnitPrice RetailPrice 
                                          FROM {0} a  
                                          LEFT JOIN warehouse wt ON a.warehouse_no=wt.warehouse_no 
                                          LEFT JOIN goods g ON a.goods_no=g.goods_no  
                                          LEFT JOIN vGoodsColor clr ON a.goods_no=clr.goods_no AND a.colorId=clr.colorId
                                          LEFT JOIN vGoodsDpPrice dp ON dp.customer_id = @customerid AND a.goods_no=dp.goods_no
                                          LEFT JOIN {1} ppp ON a.goods_no=ppp.goods_no  
                                          WHERE ISNULL(a.quantity,0)<>0
                                          GROUP BY a.warehouse_no,wt.warehouse_na,a.goods_no,g.goods_name,a.colorId,clr.color,a.long,a.sizeIndex,a.size
                                          ,dp.DpPriceByRetail,ppp.UnitPrice
                                          ORDER BY a.warehouse_no,a.goods_no,g.goods_name,a.colorId,clr.color,a.long,a.sizeIndex
                                      
                    ", vstock, tempStockDataSource);
                    cs.CommandText = sql;
                    cs.Parameters = GetWareGoodsStockParameter(dataAccess, userId, customerId);
                    ds = dataAccess.ExecuteQueryDataSet(cs);
                }
                else 
                {
                    // The no-customer result keeps the same columns as the priced one, with
                    // DpPrice and RetailPrice cast to null numeric(10,2), so callers get one shape
                    // either way.
                    sql = string.Format(
                        @"SELECT a.sizeIndex,a.warehouse_no warehouseId,wt.warehouse_na warehouseName,a.goods_no goodsId
                                          ,g.goods_name goodsName,a.colorId,clr.color colorName,a.long goodsLong,a.size goodsSize,sum(a.quantity) quantity
                                          ,cast(null as numeric(10,2)) AS DpPrice,cast(null as numeric(10,2)) AS RetailPrice 
                                          FROM {0} a  
                                          LEFT JOIN warehouse wt ON a.warehouse_no=wt.warehouse_no 
                                          LEFT JOIN goods g ON a.goods_no=g.goods_no  
                                          LEFT JOIN vGoodsColor clr ON a.goods_no=clr.goods_no AND a.colorId=clr.colorId
                                          WHERE ISNULL(a.quantity,0)<>0
                                          GROUP BY a.warehouse_no,wt.warehouse_na,a.goods_no,g.goods_name,a.colorId,clr.color,a.long,a.sizeIndex,a.size                                          
                                          ORDER BY a.warehouse_no,a.goods_no,g.goods_name,a.colorId,clr.color,a.long,a.sizeIndex
                                      
                    ", vstock);
                    cs.CommandText = sql;
                    cs.Parameters = GetWareGoodsStockParameter(dataAccess, userId, customerId);
                    ds = dataAccess.ExecuteQueryDataSet(cs);
                }
            }
            catch (Exception ex) { throw ex; }
            finally
            {
                // This closes the caller's DataAccess. GetWarehouseStockByUser3HasCustomerPrice
                // closes it again in its own finally.
                dataAccess.ManualConnection = false;
                dataAccess.Close();
            }
            return ds;
        }

        private static IDataParameter[] GetWareGoodsStockParameter(DataAccess dataAccess,string userId,string customerId) 
        {
            IDataParameter[] parameters = new IDataParameter[] { 
                dataAccess.AddParameter("@userId",DataAccess.DataType.VarChar),
                dataAccess.AddParameter("@CustomerId",DataAccess.DataType.VarChar)
            };
            parameters[0].Value = userId;
            parameters[1].Value = customerId;
            return parameters;
        }

        /// <summary>
        /// Returns per-size stock with prices for a user, using the Enterprise Library connection.
        /// Optional filters are a warehouse list, a goods number (exact or contained), color, size
        /// and length.
        /// </summary>
        public static DataSet GetWarehouseStock(string userId, string goods_no, string colorid, string glong, string gsize, DataSet dsWarehouse,string customerId
            , bool likeGoodsNo)
        {
            int maxSize = Generic.GetMaxSizeCount();
            DataSet ds = null;
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                string warehouseTable = string.Empty;
                if (dsWarehouse != null)
                {
                    DataTable dt = dsWarehouse.Tables[0];
                    // The first column of the caller's table is renamed in place to Warehouse_No,
                    // because the staged temp table is later matched on that column name.
                    dt.Columns[0].ColumnName = "Warehouse_No";
                    warehouseTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dt);
                }

                string goodsTable = string.Empty;
                // With likeGoodsNo and a non-blank goods_no, every goods whose number contains it
                // is copied into a temp table for the recalculation. Otherwise goodsTable stays
                // empty and only Goods_No is passed.
                if (likeGoodsNo)
                {
                    if (!string.IsNullOrWhiteSpace(goods_no))
                    {
                        goodsTable = DatabaseService.NewTempTableName();
                        string likeSql = string.Format("SELECT Goods_No INTO {0} FROM Goods WHERE Goods_No LIKE '%'+@Goods_No+'%'", goodsTable);
                        DbCommand cmd = db.GetSqlStringCommand(likeSql);
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "Goods_No", DbType.AnsiString, goods_no);
                        cmd.ExecuteNonQuery();
                    }
                }
                //生成库存临时表
                string stockTable = DatabaseService.NewTempTableName();
                // The recalculated stock goes into stockTable. WarehouseTable is added only when a
                // list was staged, and Warehouse_No is always passed empty.
                DbCommand command = db.GetStoredProcCommand("p_ReCalcStockByWarehouse");
                db.AddInParameter(command, "DataTable", DbType.AnsiString, stockTable);
                if (!string.IsNullOrEmpty(warehouseTable)) db.AddInParameter(command, "WarehouseTable", DbType.AnsiString, warehouseTable);
                db.AddInParameter(command, "Warehouse_No", DbType.AnsiString, "");
                db.AddInParameter(command, "GoodsTable", DbType.AnsiString, goodsTable);
                db.AddInParameter(command, "Goods_No", DbType.AnsiString, goods_no);
                command.Connection = conn;
                command.ExecuteNonQuery();

                string newStockTable = DatabaseService.NewTempTableName();
                // newStockTable holds one row per size value with explicit column types, and the
                // loop below fills it.
                string sql2 = string.Format(@"
                        CREATE TABLE [{0}](
                            Warehouse_No VARCHAR(50),
                            Goods_No VARCHAR(50),
                            ColorID VARCHAR(50),
                            [Size] VARCHAR(50),
                            [Long] VARCHAR(50),
                            [SizeIndex] INT,
                            [Quantity] INT
                        )
                    ", newStockTable);
                command = db.GetSqlStringCommand(sql2); command.Connection = conn; command.ExecuteNonQuery();

                // Rights pass when RightWare and RightBrand each hold a row for the user that
                // matches the warehouse or brand exactly or is '全部'. Each optional filter is added
                // only for a non-empty argument, and goods_no is matched by LIKE or by equality
                // according to likeGoodsNo.
                string whereSql = string.Format(@"WHERE
                            EXISTS(SELECT 0 FROM RightWare WHERE (b.Warehouse_No=Warehouse_No OR Warehouse_No='全部') AND UserNo=@UserNo)
                            AND EXISTS(SELECT 0 FROM RightBrand WHERE (g.Brand=Brand OR Brand='全部') AND UserNo=@UserNo)
                            {0} {1} {2} {3} {4}
                            AND s.Size IS NOT NULL"
                            , string.IsNullOrEmpty(warehouseTable) ? "" : string.Format("AND EXISTS(SELECT 0 FROM [{0}] WHERE Warehouse_No=b.Warehouse_No)", warehouseTable)
                            , string.IsNullOrEmpty(goods_no) ? "" : likeGoodsNo ? "AND b.Goods_No LIKE '%'+@Goods_No+'%'" : "AND b.Goods_No = @Goods_No"
                            , string.IsNullOrEmpty(colorid) ? "" : "AND b.ColorID = @ColorID"
                            , string.IsNullOrEmpty(gsize) ? "" : "AND s.Size = @Size"
                            , string.IsNullOrEmpty(glong) ? "" : "AND b.Long = @Long"
                            );
                // {0}, {1} and {2} are filled on each iteration. stockTable is concatenated
                // directly, so only those three placeholders remain. The INNER JOIN to DictSize on
                // FieldName 'S{1}' drops size columns that the goods' size class does not define.
                string sql = @"INSERT INTO [{0}](Warehouse_No,Goods_No,ColorID,[Size],[Long],SizeIndex,Quantity)
                        SELECT b.Warehouse_No,b.Goods_No,b.ColorID,s.Size,b.Long,s.DisplayIndex,b.S{1}
                        FROM " + stockTable + @" b
                            INNER JOIN Goods g ON b.Goods_No=g.Goods_No
                            INNER JOIN DictSize s ON g.Size_Class=s.Size_Class AND s.FieldName='S{1}'
                        {2}
                    ";
                // Each size column runs as its own command. For maxSize = 3 this runs three
                // INSERTs reading S1, S2 and S3. All five parameters are added every time, whether
                // or not whereSql references them.
                for (int i = 1; i <= maxSize; i++)
                {
                    string sql3 = string.Format(sql, newStockTable, i, whereSql);
                    command = db.GetSqlStringCommand(sql3); command.Connection = conn;
                    db.AddInParameter(command, "UserNo", DbType.AnsiString, userId);
                    db.AddInParameter(command, "Goods_No", DbType.AnsiString, goods_no);
                    db.AddInParameter(command, "ColorID", DbType.AnsiString, colorid);
                    db.AddInParameter(command, "Long", DbType.AnsiString, glong);
                    db.AddInParameter(command, "Size", DbType.AnsiString, gsize);
                    command.ExecuteNonQuery();
                }

                // Unlike GetWareGoodsStock, prices are fetched here even when customerId is empty,
                // and the procedure's result table is read by name below.
                string finalStockTable = DatabaseService.NewTempTableName();
                command = db.GetStoredProcCommand("p_GetPriceByRetail");
                command.Connection = conn;
                db.AddInParameter(command, "Customer_ID", DbType.AnsiString, customerId);
                db.AddInParameter(command, "DataTable", DbType.AnsiString, finalStockTable);
                db.AddInParameter(command, "GoodsTable", DbType.AnsiString, "Goods");
                command.ExecuteNonQuery();

                // The INNER JOINs drop stock rows that have no matching Warehouse or Goods row.
                // HAVING removes groups that sum to 0, so 3 and -3 in the same group disappear,
                // unlike the WHERE filter in GetWareGoodsStock.
                sql = string.Format(@"SELECT a.SizeIndex,a.Warehouse_No,wt.Warehouse_Na,a.Goods_No,g.Goods_Name,g.Size_Class
                            ,a.ColorID,clr.Color,a.Long,a.Size,dp.DpPriceByRetail,p.UnitPrice,SUM(a.Quantity) Quantity
                        FROM [{0}] a
                            INNER JOIN Warehouse wt ON a.Warehouse_No=wt.Warehouse_No
                            INNER JOIN Goods g ON a.Goods_No=g.Goods_No
                            LEFT JOIN vGoodsColor clr ON a.Goods_No=clr.Goods_No AND a.ColorID=clr.ColorID
                            LEFT JOIN vGoodsDpPrice dp ON dp.Customer_ID=@Customer_ID AND a.Goods_No=dp.Goods_No
                            LEFT JOIN [{1}] p ON a.Goods_No=p.Goods_No
                        GROUP BY a.SizeIndex,a.Warehouse_No,wt.Warehouse_Na,a.Goods_No,g.Goods_Name,g.Size_Class
                            ,a.ColorID,clr.Color,a.Long,a.Size,dp.DpPriceByRetail,p.UnitPrice
                        HAVING SUM(a.Quantity)<>0
                        ORDER BY a.Warehouse_No,a.Goods_No,a.ColorID,a.Long,a.SizeIndex
                    ", newStockTable, finalStockTable);
                command = db.GetSqlStringCommand(sql);
                command.Connection = conn;
                db.AddInParameter(command, "Customer_ID", DbType.AnsiString, customerId);

                ds = db.ExecuteDataSet(command);
            }
            return ds;
        }


    }
}
