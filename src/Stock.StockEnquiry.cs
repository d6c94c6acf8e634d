/*
 * Builds a stock enquiry by staging data in a chain of temp tables, all created and read on one
 * open connection. Flags and filters are read from the ID/DATA rows of the condition table.
 * Warehouse, customer (store) and goods-number scopes are then written to temp tables. Store stock
 * and warehouse stock are each computed by helper methods, filtered by brand rights, colour,
 * length and size, priced, and appended to one accumulator table tagged '店铺' or '仓库'. That table
 * is joined to goods and colour names, optionally pivoted into one column per store or warehouse,
 * optionally given in-transit stock, and returned as a DataSet.
 */
using System;
using System.Data;
using System.Text;
using System.Data.SqlTypes;
using System.Data.SqlClient;
using System.Data.OleDb;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data.Common;
using Torvoza.Core;

namespace Torvoza.Fgs.DAL
{
    /// <summary>
    /// 库存 数据访问
    /// </summary>
    public partial class Stock
    {

        /// <summary>
        /// 获取库存
        /// <para>
        ///     按店铺、仓库分别计算库存，放入临时表，最后从临时表中取出符合条件的数据。
        ///     可选显示零售价、可用库存、在途库存。
        /// </para>
        /// </summary>
        /// <param name="dsFindCondition">
        ///     查询条件<br />
        ///     dsFindCondition.Tables(0) 定长<br />
        /// <para>
        ///     ID              TEXT(20)   ID<br />
        ///     DATA            VARCHAR()   数据<br />
        /// </para>
        /// </param>
        /// <returns>
        ///     返回查询结果
        /// <br />
        ///     dsReturn.Tables(0) 查找结果<br />
        ///     <para>
        ///     Mode  模式（店铺，仓库）<br />
        ///     ItemID 编号（批发店铺编号，仓库编号）<br />
        ///     ItemName 名称（批发店铺名称，仓库名称）
        ///     Goods_No 货号<br />
        ///     Goods_Name 款号<br />
        ///     ColorID            VARCHAR( 5) NULL   颜色<br />
        ///     Color              VARCHAR(50) NULL   颜色名称<br />
        ///     [Long]             VARCHAR( 5) NULL   长度级别<br />
        ///     <br />
        ///     Size               VARCHAR(50)  尺寸
        ///     </para>
        /// </returns>
        public static DataSet GetStockData(DataSet dsFindCondition)
        {
            // When a barcode is given but matches nothing, the method returns null directly;
            // otherwise this receives the result of the final SELECT, so callers must handle a
            // null return.
            DataSet dsReturn = null;

            StringBuilder builder = new StringBuilder();
            // The size-column count drives every SizeField helper below and is read again later as
            // sizeQuantityCount. sizeSumField has no table prefix and is spliced into the SELECT
            // lists that read the recalculated stock tables.
            int maxSizeCount = Generic.GetMaxSizeCount();
            string sizeSumField = SizeField.GetSizeSinglSumField( maxSizeCount, string.Empty, string.Empty );
            string sqlString = "" ;
            DbCommand cmd = null;
            // Every command below is bound to this single connection, so each temp table created
            // by one step is visible to the next. The using block closes the connection on every
            // exit, including the early null return after a barcode miss.
            Database db = DatabaseService.NewDatabase(true);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();

                // Condition rows are ID/DATA pairs. An ID may appear several times, because
                // warehouses and customers are read as lists, but each flag uses only its first
                // row.
                DataTable dtCondition =dsFindCondition.Tables[0];

                #region 参数

                //显示零库存
                bool HasEmpty = false;
                // Every flag follows the same pattern: with no row it keeps its false default, and
                // only a DATA value that DataConvert.ToInt turns into 1 switches it on.
                DataRow[] rows = dtCondition.Select("ID = 'ShowZeroStock'");
                if (rows.Length != 0)
                {
                    HasEmpty = DataConvert.ToInt(rows[0]["DATA"]) == 1;
                }

                //是否显示零售价
                bool IsShowRetailPrice = false;
                rows = dtCondition.Select("ID = 'ShowRetailPrice'");
                if (rows.Length != 0)
                {
                    IsShowRetailPrice = DataConvert.ToInt(rows[0]["DATA"]) == 1;
                }

                //是否按仓库计算可用库存
                bool CalcUsableStockByWarehouse = false;
                rows = dtCondition.Select("ID = 'CalcUsableStockByWarehouse'");
                if (rows.Length != 0)
                {
                    CalcUsableStockByWarehouse = DataConvert.ToInt(rows[0]["DATA"]) == 1;
                }

                //是否纵向显示库存数据
                bool IsCustWareVertical = false;
                rows = dtCondition.Select("ID = 'IsCustWareVertical'");
                if (rows.Length != 0)
                {
                    IsCustWareVertical = DataConvert.ToInt(rows[0]["DATA"]) == 1;
                }

                //是否纵向显示尺码
                bool IsVerticalSize = false;
                rows = dtCondition.Select("ID = 'IsVerticalSize'");
                if (rows.Length != 0)
                {
                    IsVerticalSize = DataConvert.ToInt(rows[0]["DATA"]) == 1;
                }

                //是否显示在途库存
                bool isDisplayWayStock = false;
                rows = dtCondition.Select("ID = 'IsDisplayWayStock'");
                if (rows.Length != 0)
                {
                    isDisplayWayStock = DataConvert.ToInt(rows[0]["DATA"]) == 1;
                }

                //查询人员
                string userNo = string.Empty;
                rows = dtCondition.Select("ID = '__UserNo'");
                if (rows.Length != 0)
                {
                    // The trimmed user number scopes the RightWare warehouse rights, the
                    // RightBrand brand filter and the near-customer lookup.
                    userNo = DataConvert.ToString(rows[0]["DATA"]).Trim();
                }

                //货号
                string goodsNo = string.Empty;
                string colorID = string.Empty;
                string longName = string.Empty;
                string size = string.Empty;

                //条码
                rows = dtCondition.Select("ID = 'Barcode'");
                if (rows.Length != 0)
                {
                    // A barcode takes precedence over the Goods_No, ColorID, Long and Size
                    // conditions. All four keys are then taken from the first row that
                    // GetBarcodeData returns.
                    string barcode = DataConvert.ToString(rows[0]["DATA"]).Trim();
                    DataTable dt = GetBarcodeData(barcode);
                    // A barcode with no match ends the enquiry here with null, before any temp
                    // table is created.
                    if (dt.Rows.Count == 0) return null;
                    DataRow row = dt.Rows[0];
                    goodsNo = row["Goods_No"].ToString();
                    colorID = row["ColorID"].ToString();
                    longName = row["Long"].ToString();
                    size = row["Size"].ToString();
                }
                else
                {
                    // Without a barcode the four keys are read from their own condition rows. The
                    // colour, length and size filters below are added only when their value is
                    // non-empty.
                    Find.GetValue(dsFindCondition.Tables[0], "Goods_No", ref goodsNo);
                    Find.GetValue(dsFindCondition.Tables[0], "ColorID", ref colorID);
                    Find.GetValue(dsFindCondition.Tables[0], "Long", ref longName);
                    Find.GetValue(dsFindCondition.Tables[0], "Size", ref size);
                }

                //批发店铺编号
                string customerNo = string.Empty;
                // customerNo is passed to the stock recalculations. For warehouse rows it is also
                // the first choice of price customer.
                Find.GetValue(dsFindCondition.Tables[0], "M_C_Customer_ID", ref customerNo);

                //仓库编号
                string warehouseNo = string.Empty;
                Find.GetValue(dsFindCondition.Tables[0], "M_W_Warehouse_No", ref warehouseNo);
                //当前批发店铺编号
                string custNoID = string.Empty;
                // When custNoID is present, it replaces each row's own customer in the
                // dealer-price join for store rows. It is also the second choice of price customer
                // for warehouse rows.
                Find.GetValue(dsFindCondition.Tables[0], "CurrentCustomer_ID", ref custNoID);

                #endregion

                //承载仓库的 临时表
                string tableOfWarehouseScope = string.Empty;

                // Every M_W_Warehouse_No row is used, so several warehouses can be requested at
                // once.
                rows = dsFindCondition.Tables[0].Select(" ID = 'M_W_Warehouse_No'");

                //转入仓库
                if (rows.Length != 0)
                {
                    //把用户指定的仓库保存在临时表中
                    tableOfWarehouseScope = DatabaseService.NewTempTableName();
                    // SELECT TOP 0 ... INTO copies only the definition of the Warehouse_No column.
                    // This gives an empty table with a matching type for the inserts below.
                    sqlString = string.Format("SELECT TOP 0 Warehouse_No INTO [{0}] FROM Warehouse", tableOfWarehouseScope);
                    cmd = db.GetSqlStringCommand(sqlString);
                    cmd.Connection = conn;
                    cmd.ExecuteNonQuery();
                    //保存 指定的仓库信息
                    sqlString = string.Format("INSERT INTO [{0}]( Warehouse_No ) VALUES( @Warehouse_No )", tableOfWarehouseScope);

                    cmd = db.GetSqlStringCommand(sqlString);
                    cmd.Connection = conn;
                    // One parameterised INSERT runs per requested warehouse. The command is
                    // reused, and its parameters are cleared each time so that only one
                    // @Warehouse_No is ever bound.
                    foreach (DataRow tempRow in rows)
                    {
                        string warehouseNo_ = DataConvert.ToString(tempRow["DATA"]).Trim();
                        cmd.Parameters.Clear();
                        db.AddInParameter(cmd, "@Warehouse_No", DbType.AnsiString, warehouseNo_);
                        cmd.ExecuteNonQuery();
                    }
                }
                else//没指定转入仓库，则使用有权限到看的仓库
                {
                    //把有权限的仓库保存在临时表中
                    tableOfWarehouseScope = DatabaseService.NewTempTableName();
                    // Without explicit warehouses, the scope takes every warehouse for which the
                    // user has a RightWare row naming it, or a row whose Warehouse_No is '全部'. If
                    // the user has neither, the scope is empty and the warehouse EXISTS filters
                    // below match nothing.
                    sqlString = string.Format(@"SELECT a.Warehouse_No INTO [{0}] 
                                        FROM Warehouse a 
                                        WHERE EXISTS(SELECT 1 FROM RightWare WHERE (Warehouse_No = a.Warehouse_No OR Warehouse_No = '全部') AND UserNo = @UserNo)", tableOfWarehouseScope);
                    cmd = db.GetSqlStringCommand(sqlString);
                    db.AddInParameter(cmd, "@UserNo", DbType.AnsiString, userNo);
                    cmd.Connection = conn;
                    cmd.ExecuteNonQuery();
                }

                //在指定的转入仓库范围内，获取批发客户信息。

                //承载批发客户的 临时表
                string tableOfCustScope = string.Empty;

                //是否只使用 仓库的会计账目客户进行查找
                bool IsCustomerOfNear = false;
                // IsCustomerOfNear only matters when no customer is given explicitly.
                rows = dsFindCondition.Tables[0].Select(" ID = 'IsCustomerOfNear'");
                if (rows.Length != 0)
                {
                    IsCustomerOfNear = DataConvert.ToInt(rows[0]["DATA"]) == 1;
                }

                //先创建临时表
                tableOfCustScope = DatabaseService.NewTempTableName();
                // The customer scope table is always created empty, from the definition of
                // Customer's column, and stays empty unless a branch below fills or replaces it.
                sqlString = string.Format("SELECT TOP 0 Customer_ID INTO [{0}] FROM Customer", tableOfCustScope);
                cmd = db.GetSqlStringCommand(sqlString);
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();


                //获取指定批发店铺
                rows = dsFindCondition.Tables[0].Select(" ID = 'M_C_Customer_ID'");

                // Explicit customers take precedence: each M_C_Customer_ID row becomes one row of
                // the scope. If there are no explicit customers and IsCustomerOfNear is off, the
                // scope stays empty, so the store EXISTS filter keeps no rows and only warehouse
                // rows reach the result.
                if (rows.Length != 0)
                {
                    //把指定批发店铺添加到临时表中
                    sqlString = string.Format("INSERT INTO [{0}]( Customer_ID ) VALUES( @Customer_ID )", tableOfCustScope);
                    cmd = db.GetSqlStringCommand(sqlString);
                    cmd.Connection = conn;
                    foreach (DataRow tempRow in rows)
                    {
                        string customerNo_ = DataConvert.ToString(tempRow["DATA"]).Trim();
                        cmd.Parameters.Clear();
                        db.AddInParameter(cmd, "@Customer_ID", DbType.AnsiString, customerNo_);
                        cmd.ExecuteNonQuery();
                    }
                }
                else
                {
                    //没指定批发店铺，则检测当前进入库存的批发店铺。

                    //如果强制只按参照 转入仓库的会计账目客户
                    if (IsCustomerOfNear)
                    {
                        string warehouseNo_ = string.Empty;
                        rows = dsFindCondition.Tables[0].Select(" ID = 'CurrentCustomer_ID'");
                        if (rows.Length != 0)
                        {
                            // warehouseNo_ here holds the CurrentCustomer_ID condition value,
                            // which is the key passed to GetCustomerOfNear.
                            warehouseNo_ = DataConvert.ToString(rows[0]["DATA"]).Trim();
                        }

                        // From here on, tableOfCustScope names the table returned by
                        // GetCustomerOfNear rather than the one created above.
                        tableOfCustScope = GetCustomerOfNear(db, conn, warehouseNo_, userNo);
                    }
                }

                //在指定的批发客户集中，获取商品信息。

                //承载商品信息的 临时表
                string tableOfGoodsScope = DatabaseService.NewTempTableName();

                //每批次插入库存数据

                int sizeQuantityCount =Generic. GetMaxSizeCount();

                // tableOfGoodsScope collects the store rows and the warehouse rows. The TOP 0
                // SELECT INTO from the arrival tables only defines its columns: Mode, ItemID,
                // ItemName, the goods keys, the size layout, quantity, prices and amounts. No
                // arrival rows are copied.
                builder.Length = 0;
                builder.AppendLine(" SELECT TOP 0 CAST('' AS VARCHAR(50)) As Mode, CAST('' AS VARCHAR(50)) As ItemID, ");
                builder.AppendLine("        CAST('' AS VARCHAR(100)) As ItemName, B.Goods_No, C.ColorID, C.Long ");
                if (IsVerticalSize)
                {
                    // In vertical size mode the table carries Size_Class and the SizeField size
                    // fields instead of a single Size column. This must match the INSERT column
                    // lists built later with the same sizeQuantityCount.
                    builder.AppendLine(",CAST('' AS VARCHAR(20)) As Size_Class," + SizeField.GetSizeSinglSumField(sizeQuantityCount,"",""));
                }
                else
                {
                    builder.AppendLine(" , CAST('' AS VARCHAR(50)) As Size ");
                }
                builder.AppendLine("        ,B.Quantity, Price As DpPrice, CAST(0 AS NUMERIC(18,2)) As DpAmount, Price As RetailPrice, CAST(0 AS NUMERIC(18,2)) As RetailAmount");
                builder.AppendLine(" INTO " + tableOfGoodsScope);
                builder.AppendLine(" FROM Arrival A, ArrivalGoods B, ArrivalDetail C");
                if (IsVerticalSize) builder.AppendLine("  GROUP BY B.Goods_No, C.ColorID, C.Long,B.Quantity, Price ");

                cmd = db.GetSqlStringCommand(builder.ToString());
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();

                //选择出商品
                bool bSpecifiedGoodsNo = true;
                //未同时指定货号和颜色时，货号按模糊匹配
                if (!string.IsNullOrEmpty(goodsNo))
                {
                    // A goods number given alone is matched as a substring with LIKE '%x%'. Given
                    // together with a colour, it must match exactly. For example, 'A12' with no
                    // colour matches 'A120' and 'XA12', but 'A12' with colour '01' matches only
                    // 'A12'.
                    if (!string.IsNullOrEmpty(colorID))
                    {
                        bSpecifiedGoodsNo = false;
                    }
                }
                // tableOfGoodsInfoA holds the candidate goods numbers. It is passed to every
                // stock, usable-stock, way-stock and retail-price helper to limit their work.
                string tableOfGoodsInfoA = DatabaseService.NewTempTableName();
                //构建每批次插入库存数据
                builder.Length = 0;
                builder.AppendLine(" SELECT Goods_No");
                builder.AppendLine(" INTO [" + tableOfGoodsInfoA + "]");
                builder.AppendLine(" FROM Goods WHERE 1 = 1");                

                // Every later stock query repeats the same LIKE-or-equality choice and the same
                // parameter value, so all scopes filter goods the same way.
                if( bSpecifiedGoodsNo && !string.IsNullOrEmpty( goodsNo ) ) builder.AppendLine(" AND Goods_No LIKE @Goods_No "); 
                else builder.AppendLine(" AND Goods_No = @Goods_No ");

                cmd = db.GetSqlStringCommand(builder.ToString());
                // The wildcards are added to the parameter value, not to the SQL text, so the
                // goods number stays a bound parameter.
                if (bSpecifiedGoodsNo && !string.IsNullOrEmpty(goodsNo)) db.AddInParameter(cmd, "@Goods_No", DbType.AnsiString, string.Format("%{0}%",goodsNo));
                else db.AddInParameter(cmd, "@Goods_No", DbType.AnsiString, goodsNo);
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();

                string rightBrandTable = "RightBrand";
                // When ExistsAllRightForBrand returns false, each stock query below joins Goods
                // and RightBrand for this user and keeps only goods whose brand is listed. When it
                // returns true, no brand filter is added.
                bool bRightForGoodsInfo = ExistsAllRightForBrand(userNo,false,out rightBrandTable);

                string tablecustomerStock=DatabaseService.NewTempTableName();
                // Store stock is computed only when a customer scope table name exists.
                // ReCalcStockByCustomer receives the scope, the customer number, the candidate
                // goods and a date range from the earliest SQL Server datetime to today, which is
                // the whole history up to today.
                if (!string.IsNullOrEmpty(tableOfCustScope))
                {
                    //根据值 计算出库存数据
                    string customerStockTable = ReCalcStockByCustomer(db, conn, tableOfCustScope, customerNo,
                           tableOfGoodsInfoA,string.Empty,SqlDateTime.MinValue.Value
                           ,DateTime.Today.Date);

                    builder.Length = 0;
                    // The recalculated rows are regrouped per customer, goods, colour and length.
                    // The vertical layout also adds Quantity as the sum of the size fields.
                    builder.AppendLine(" SELECT A.Customer_ID, A.Goods_No, A.ColorID, A.Long, " + sizeSumField);
                    if (IsVerticalSize)
                        builder.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(sizeQuantityCount, "A."));
                    builder.AppendLine(" INTO " + tablecustomerStock);
                    builder.AppendLine(" FROM " + customerStockTable + " A ");
                    if (!bRightForGoodsInfo)
                    {
                        builder.AppendLine(" INNER JOIN Goods G ON A.Goods_No = G.Goods_no");
                        builder.AppendLine(" INNER JOIN RightBrand rb ON g.Brand = rb.Brand");
                    }
                    builder.AppendLine(" WHERE 1 = 1");

                    if (!bRightForGoodsInfo)
                    {
                    builder.AppendLine(" AND rb.UserNo = @UserNo");
                    }

                    if (!string.IsNullOrEmpty(tableOfCustScope))
                    {
                        // The EXISTS test against the customer scope keeps only customers in
                        // scope, so an empty scope table leaves no store rows.
                        builder.AppendLine(" AND EXISTS( SELECT 1 FROM " + tableOfCustScope + " WHERE A.Customer_ID = Customer_ID )");
                    }

                    if (bSpecifiedGoodsNo && !string.IsNullOrEmpty(goodsNo)) builder.AppendLine(" AND A.Goods_No LIKE @Goods_No "); 
                    else builder.AppendLine(" AND A.Goods_No = @Goods_No ");
                    if (!string.IsNullOrEmpty(colorID))
                    {
                        builder.AppendLine(" AND A.ColorID = @ColorID ");
                    }

                    if (!string.IsNullOrEmpty(longName))
                    {
                        builder.AppendLine(" AND A.Long = @Long ");
                    }
                    builder.AppendLine(" GROUP BY A.Customer_ID, A.Goods_No, A.ColorID, A.Long");

                    cmd = db.GetSqlStringCommand(builder.ToString());

                    // Each parameter is added under the same condition that added its placeholder
                    // to the SQL. When a filter changes, both places must change together.
                    if (!bRightForGoodsInfo) db.AddInParameter(cmd, "@UserNo", DbType.AnsiString, userNo);
                    if (bSpecifiedGoodsNo && !string.IsNullOrEmpty(goodsNo)) db.AddInParameter(cmd, "@Goods_No", DbType.AnsiString, string.Format("%{0}%", goodsNo)); 
                    else db.AddInParameter(cmd, "@Goods_No", DbType.AnsiString, goodsNo);

                    if (!string.IsNullOrEmpty(colorID))
                    {
                        db.AddInParameter(cmd, "@ColorID", DbType.AnsiString, colorID);
                    }

                    if (!string.IsNullOrEmpty(longName))
                    {
                        db.AddInParameter(cmd, "@Long", DbType.AnsiString, longName);
                    }

                    cmd.Connection = conn;
                    cmd.ExecuteNonQuery();

                    #region 获取库存信息

                    //构造批发客户数据              
                    //处理格式相关
                    string tableOfCustomerStockInfo = DatabaseService.NewTempTableName();
                    string tableOfCustomerStockInfoEx = DatabaseService.NewTempTableName();
                    // In the horizontal layout, Generic.GetColDataFromSize writes the stock into a
                    // new table, which the next query reads by A.Size and A.Quantity. In vertical
                    // mode the regrouped table is used as it is.
                    if (!IsVerticalSize)
                    {
                        Generic.GetColDataFromSize(db, conn, tablecustomerStock, tableOfCustomerStockInfoEx);
                    }
                    else tableOfCustomerStockInfoEx = tablecustomerStock;

                    builder.Length = 0;
                    // This step attaches the dealer price DpPriceByRetail and sets RetailPrice to
                    // 0. RetailPrice stays 0 unless the retail-price block below runs.
                    builder.AppendLine(" SELECT A.Customer_ID, A.Goods_No, A.ColorID, A.Long  ");
                    if (IsVerticalSize)
                    {
                        builder.AppendLine("," + SizeField.GetSizeSinglSumField(sizeQuantityCount,"A.",""));
                    }
                    else
                    {
                        builder.AppendLine(" , A.Size ");
                    }

                    builder.AppendLine(" , A.Quantity, C.DpPriceByRetail As DpPrice, CAST(0 As Numeric(18,2)) As RetailPrice");
                    builder.AppendLine(" INTO " + tableOfCustomerStockInfo);
                    // Without CurrentCustomer_ID, each store row is priced with its own customer.
                    // With it, every store row is priced as that one customer. Because of the LEFT
                    // JOIN, a missing price row leaves DpPrice NULL.
                    builder.AppendLine(" FROM " + tableOfCustomerStockInfoEx + " A");

                    //通过会计账目客户，商品查询零售价格
                    if (string.IsNullOrWhiteSpace(custNoID))
                        builder.AppendLine("      LEFT  JOIN vGoodsDpPrice C ON A.Customer_ID = C.Customer_ID AND A.Goods_No = C.Goods_No");
                    else
                        builder.Append("      LEFT  JOIN vGoodsDpPrice C ON A.Goods_No = C.Goods_No AND C.Customer_ID = @PriceCustomer_ID");

                    builder.AppendLine(" WHERE 1 = 1");
                    if (!IsVerticalSize)
                    {
                        if (!string.IsNullOrEmpty(size)) builder.AppendLine("   AND A.Size = @Size");
                    }
                    // Zero-quantity rows are dropped unless ShowZeroStock is 1. Negative
                    // quantities are always kept.
                    if (!HasEmpty)
                    {
                        builder.AppendLine("   AND A.Quantity <> 0");
                    }
            
                

                    if (IsVerticalSize) builder.AppendLine(" GROUP BY A.Customer_ID, A.Goods_No, A.ColorID, A.Long  , A.Quantity, C.DpPriceByRetail");

                    cmd = db.GetSqlStringCommand(builder.ToString());
                    if (!string.IsNullOrEmpty(size)) db.AddInParameter(cmd, "@Size", DbType.AnsiString, size);
                    if (!string.IsNullOrWhiteSpace(custNoID)) db.AddInParameter(cmd, "@PriceCustomer_ID", DbType.AnsiString, custNoID);
                    cmd.Connection = conn;
                    cmd.ExecuteNonQuery();

                    // Retail prices are filled in two passes. The first sets a general price per
                    // customer and goods. The second overrides it with a colour-specific price,
                    // but only where the procedure reports a promotion id.
                    if (IsShowRetailPrice)
                    {
                        #region 设置零售价

                        #region 根据会计账目客户、把货品的零售价更新出来
                        string tableOfTemp = DatabaseService.NewTempTableName();

                        // p_GetCustomerGoodsRetailPrice receives temp table names and today's date
                        // as a yyyy-MM-dd string. Its result lands in the table named by the
                        // DataTable parameter, which the UPDATE below then joins.
                        cmd = db.GetStoredProcCommand("p_GetCustomerGoodsRetailPrice");
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "@CustomerTable", DbType.AnsiString, tableOfCustScope);
                        db.AddInParameter(cmd, "GoodsTable", DbType.AnsiString, tableOfGoodsInfoA);
                        db.AddInParameter(cmd, "Date", DbType.AnsiString, System.DateTime.Now.ToString("yyyy-MM-dd"));
                        db.AddInParameter(cmd, "DataTable", DbType.AnsiString, tableOfTemp);

                        cmd.ExecuteNonQuery();

                        builder.Length = 0;
                        // A matching price row sets RetailPrice to its price, and no match falls
                        // back to DpPrice. For example, DpPrice 120 with no procedure row gives
                        // RetailPrice 120, while a row with price 99 gives 99.
                        builder.AppendLine(" UPDATE A SET RetailPrice = CASE WHEN B.Price IS NULL THEN A.DpPrice ELSE ISNULL(B.Price,0) END");
                        builder.AppendLine(" FROM " + tableOfCustomerStockInfo + " A");
                        builder.AppendLine("      LEFT JOIN " + tableOfTemp + " B ON A.Goods_No = B.Goods_No AND A.Customer_ID = B.Customer_ID ");
                        builder.AppendLine(" WHERE 1=1");
                        builder.AppendLine("     AND EXISTS (SELECT 1 FROM " + tableOfCustScope + " x WHERE A.Customer_ID = x.Customer_ID)");

                        cmd = db.GetSqlStringCommand(builder.ToString());
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                        #endregion

                        #region 根据会计账目客户、把货品的特定色码零售价更新出来
                        tableOfTemp = DatabaseService.NewTempTableName();

                        // The colour pass passes the stock info table itself as its goods source,
                        // rather than the candidate goods table.
                        cmd = db.GetStoredProcCommand("p_GetCustomerGoodsRetailPriceByColorID");
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "@CustomerTable", DbType.AnsiString, tableOfCustScope);
                        db.AddInParameter(cmd, "@GoodsTable", DbType.AnsiString, tableOfCustomerStockInfo);
                        db.AddInParameter(cmd, "@Date", DbType.AnsiString, System.DateTime.Now.ToString("yyyy-MM-dd"));
                        db.AddInParameter(cmd, "@DataTable", DbType.AnsiString, tableOfTemp);
                        cmd.ExecuteNonQuery();

                        builder.Length = 0;
                        builder.AppendLine(" UPDATE A SET RetailPrice = CASE WHEN B.Price IS NULL THEN A.DpPrice ELSE ISNULL(B.Price,0) END");
                        builder.AppendLine(" FROM " + tableOfCustomerStockInfo + " A");
                        builder.AppendLine("      LEFT JOIN " + tableOfTemp + " B ON A.Goods_No = B.Goods_No  AND A.ColorID = B.ColorID AND A.Customer_ID = B.Customer_ID ");
                        builder.AppendLine(" WHERE 1=1");
                        // Only rows whose procedure result carries a non-empty SpromoID are
                        // updated, so colours without one keep the price from the first pass.
                        builder.AppendLine("      AND ISNULL(B.SpromoID,'') <> '' ");
                        builder.AppendLine("     AND EXISTS (SELECT 1 FROM " + tableOfCustScope + " x WHERE A.Customer_ID = x.Customer_ID)");
                        cmd = db.GetSqlStringCommand(builder.ToString());
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                        #endregion

                        #endregion
                    }

                    builder.Length = 0;
                    // Store rows are appended to the accumulator tagged '店铺', with the customer
                    // abbreviation as ItemName. The pivot and way-stock steps later match on this
                    // exact tag.
                    builder.AppendLine(" INSERT INTO " + tableOfGoodsScope + "( Mode, ItemID, ItemName, Goods_No, ColorID, Long  ");
                    if (IsVerticalSize) builder.AppendLine("," + SizeField.GetSizeFieldForInsert( sizeQuantityCount ,"") );
                    else builder.AppendLine(" ,Size");
                        builder.AppendLine("      , Quantity,DpPrice, DpAmount, RetailPrice, RetailAmount )");
                    builder.AppendLine(" SELECT '店铺', A.Customer_ID, CT.Abbrev, A.Goods_No, A.ColorID, A.Long ");
                    if (IsVerticalSize) builder.AppendLine("," + SizeField.GetSizeSinglSumField(sizeQuantityCount, "A.", ""));
                    else builder.AppendLine(" ,A.Size");
                    // Amounts are price times quantity. For example, Quantity 3, DpPrice 120 and
                    // RetailPrice 150 give DpAmount 360 and RetailAmount 450. When the retail
                    // price is not shown, RetailAmount is 0.
                    builder.AppendLine("  , A.Quantity,A.DpPrice, A.DpPrice * A.Quantity, A.RetailPrice, A.RetailPrice * A.Quantity");
                    builder.AppendLine(" FROM " + tableOfCustomerStockInfo + " A");   
                    builder.AppendLine("      LEFT JOIN Customer CT ON A.Customer_ID = CT.Customer_ID");
                    if (IsVerticalSize) builder.AppendLine(" GROUP BY A.Customer_ID, CT.Abbrev, A.Goods_No, A.ColorID, A.Long  , A.Quantity,A.DpPrice, A.DpPrice * A.Quantity, A.RetailPrice, A.RetailPrice * A.Quantity");


                    cmd = db.GetSqlStringCommand(builder.ToString());
                    cmd.Connection = conn;
                    cmd.ExecuteNonQuery();
                    #endregion

                }

                #region 计算仓库

                //构造批发仓库数据
                //承载仓库数据的 临时表
                string tableOfWarehouseStockInfo = DatabaseService.NewTempTableName();

                // Warehouse stock runs whenever the warehouse scope has a table name, and both
                // warehouse branches above assign one.
                if (!string.IsNullOrEmpty(tableOfWarehouseScope))
                {
                    //计算出仓库的数据
                    //根据值 计算出库存数据

                    #region 计算 可用库存

                    if (CalcUsableStockByWarehouse)
                    {
                        //根据值 计算出库存数据
                        string usableTableName = GetUsableStockTable(db, conn, string.Empty, tableOfWarehouseScope, string.Empty, tableOfGoodsInfoA);
                        // The same brand restriction as the other stock queries: goods of brands
                        // not listed for the user in RightBrand are dropped.
                        if (!bRightForGoodsInfo)
                        {
                            cmd = db.GetSqlStringCommand("DELETE A FROM " + usableTableName + " A WHERE NOT EXISTS(SELECT 1 FROM Goods G INNER JOIN RightBrand rb ON G.Brand = rb.Brand WHERE G.Goods_No = A.Goods_No AND rb.UserNo = @UserNo)");
                            db.AddInParameter(cmd, "@UserNo", DbType.AnsiString, userNo);
                            cmd.Connection = conn;
                            cmd.ExecuteNonQuery();
                        }

                        // On this usable-stock path, the goods-number, colour and length filters
                        // are not applied to the stock table; only the final warehouse INSERT
                        // applies colour and length. Vertical mode copies the usable table with a
                        // computed Quantity and then drops the source. Horizontal mode uses the
                        // usable table directly as the warehouse stock table.
                        if (IsVerticalSize)
                        {
                            builder.Length = 0;
                            // SELECT * copies every usable-stock column and appends Quantity,
                            // built from SizeField.GetSizeAddField.
                            builder.AppendLine( string.Format( "SELECT *, {0} AS Quantity INTO {1} FROM {2}", SizeField.GetSizeAddField(sizeQuantityCount,""),tableOfWarehouseStockInfo ,usableTableName));
                            cmd = db.GetSqlStringCommand(builder.ToString());
                            cmd.Connection = conn;
                            cmd.ExecuteNonQuery();
                            

                            //删除可用库存临时表
                            Generic.DropTable(db, conn, usableTableName);
                        }
                        else
                        {
                            tableOfWarehouseStockInfo = usableTableName;
                        }
                    }
                    else
                    {
                        //根据值 计算出库存数据
                        string customerStockTable = ReCalcStockByWarehouse(db, conn, tableOfWarehouseScope, warehouseNo,
                                       tableOfGoodsInfoA, string.Empty, SqlDateTime.MinValue.Value
                                       , DateTime.Today.Date);

                        // This mirrors the store step: it regroups per warehouse, goods, colour
                        // and length, with the same brand, goods-number, colour and length filters
                        // and the same parameter rules.
                        builder.Length = 0;
                        builder.AppendLine(" SELECT A.Warehouse_No, A.Goods_No, A.ColorID, A.Long, " + sizeSumField);
                        if (IsVerticalSize)
                            builder.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(sizeQuantityCount, "A."));
                        builder.AppendLine(" INTO " + tableOfWarehouseStockInfo);
                        builder.AppendLine(" FROM " + customerStockTable + " A");
                        if (!bRightForGoodsInfo)
                        {
                            builder.AppendLine(" INNER JOIN Goods G ON A.Goods_No = G.Goods_no");
                            builder.AppendLine(" INNER JOIN RightBrand rb ON g.Brand = rb.Brand");
                        }
                        builder.AppendLine(" WHERE 1 = 1");

                        if (!bRightForGoodsInfo)
                        {
                        builder.AppendLine(" AND rb.UserNo = @UserNo");
                        }

                        if (!string.IsNullOrEmpty(tableOfWarehouseScope))
                        {
                            builder.AppendLine(" AND EXISTS( SELECT 1 FROM " + tableOfWarehouseScope + " WHERE A.Warehouse_No = Warehouse_No )");
                        }

                        if (bSpecifiedGoodsNo && !string.IsNullOrEmpty(goodsNo)) builder.AppendLine(" AND A.Goods_No LIKE @Goods_No "); 
                        else builder.AppendLine(" AND A.Goods_No = @Goods_No ");

                        if (!string.IsNullOrEmpty(colorID))
                        {
                            builder.AppendLine(" AND A.ColorID = @ColorID ");
                        }

                        if (!string.IsNullOrEmpty(longName))
                        {
                            builder.AppendLine(" AND A.Long = @Long ");
                        }
                        builder.AppendLine(" GROUP BY A.Warehouse_No, A.Goods_No, A.ColorID, A.Long");

                        cmd = db.GetSqlStringCommand(builder.ToString());

                        if (!bRightForGoodsInfo) db.AddInParameter(cmd, "@UserNo", DbType.AnsiString, userNo);
                        
                        if (bSpecifiedGoodsNo && !string.IsNullOrEmpty(goodsNo)) db.AddInParameter(cmd, "@Goods_No", DbType.AnsiString, string.Format("%{0}%", goodsNo)); 
                        else db.AddInParameter(cmd, "@Goods_No", DbType.AnsiString, goodsNo);

                        if (!string.IsNullOrEmpty(colorID))
                        {
                            db.AddInParameter(cmd, "@ColorID", DbType.AnsiString, colorID);
                        }

                        if (!string.IsNullOrEmpty(longName))
                        {
                            db.AddInParameter(cmd, "@Long", DbType.AnsiString, longName);
                        }

                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }

                    #endregion

                    #region 获取库存信息

                    // As for stores, the horizontal layout splits sizes into rows through
                    // GetColDataFromSize before the final insert.
                    string tableOfWarehouseStockInfoEx = DatabaseService.NewTempTableName();
                    if (!IsVerticalSize)
                    {
                        Generic.GetColDataFromSize(db, conn, tableOfWarehouseStockInfo, tableOfWarehouseStockInfoEx);
                    }
                    else 
                        tableOfWarehouseStockInfoEx = tableOfWarehouseStockInfo;

                    builder.Length = 0;
                    builder.AppendLine(" INSERT INTO " + tableOfGoodsScope + "( Mode, ItemID, ItemName, Goods_No, ColorID, Long  ");
                    if( IsVerticalSize ) builder.AppendLine("," + SizeField.GetSizeFieldForInsert(sizeQuantityCount,""));
                    else builder.AppendLine(" , Size ");
                    builder.AppendLine("                      , Quantity,DpPrice, DpAmount, RetailPrice, RetailAmount )");
                    // Warehouse rows are tagged '仓库', with the warehouse name as ItemName.
                    builder.AppendLine(" SELECT '仓库', A.Warehouse_No, W.Warehouse_Na, A.Goods_No, A.ColorID, A.Long ");
                    if (IsVerticalSize) builder.AppendLine("," + SizeField.GetSizeSinglSumField(sizeQuantityCount, "A.", ""));
                    else builder.AppendLine(" , A.Size ");
                    // Warehouse rows use one price for both dealer and retail columns, whatever
                    // ShowRetailPrice says: the view's dealer price, or Goods.UnitPrice when the
                    // view has none. For example, with no view row, UnitPrice 99 and Quantity 2
                    // give 99 in both price columns and 198 in both amount columns.
                    builder.AppendLine("       , A.Quantity ,ISNULL(C.DpPriceByRetail,G.UnitPrice), ISNULL(C.DpPriceByRetail,G.UnitPrice) * A.Quantity, ISNULL(C.DpPriceByRetail,G.UnitPrice), ISNULL(C.DpPriceByRetail,G.UnitPrice) * A.Quantity");
                    builder.AppendLine(" FROM " + tableOfWarehouseStockInfoEx + " A");
                    builder.AppendLine("      LEFT JOIN Warehouse W ON A.Warehouse_No = W.Warehouse_No");
                    builder.AppendLine("      LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
                    // The price customer is chosen in this order: the explicit customer number,
                    // then CurrentCustomer_ID, then the warehouse's own AccountCustomer_ID.
                    if (!string.IsNullOrWhiteSpace(customerNo))
                        builder.Append("      LEFT  JOIN vGoodsDpPrice C ON A.Goods_No = C.Goods_No AND C.Customer_ID = @PriceCustomer_ID");
                    else if (!string.IsNullOrWhiteSpace(custNoID))
                        builder.Append("      LEFT  JOIN vGoodsDpPrice C ON A.Goods_No = C.Goods_No AND C.Customer_ID = @PriceCustomer_ID");
                    else
                        builder.AppendLine("      LEFT JOIN vGoodsDpPrice C ON C.Customer_ID = W.AccountCustomer_ID AND A.Goods_No = C.Goods_No");
                    builder.AppendLine(" WHERE 1 = 1");
                    // Colour and length are filtered again here. This also covers the usable-stock
                    // path, which did not filter them earlier.
                    if (!string.IsNullOrEmpty(colorID)) builder.AppendLine(" AND A.ColorID = @ColorID ");
                    if (!string.IsNullOrEmpty(longName)) builder.AppendLine(" AND A.Long = @Long ");

                    if (!IsVerticalSize)
                    {
                        if (!string.IsNullOrEmpty(size)) builder.AppendLine("   AND A.Size = @Size");
                    }
                    if (!HasEmpty) builder.AppendLine("   AND A.Quantity <> 0");                

                    if (IsVerticalSize) builder.AppendLine(" GROUP BY A.Warehouse_No, W.Warehouse_Na, A.Goods_No, A.ColorID, A.Long  , A.Quantity ,ISNULL(C.DpPriceByRetail,G.UnitPrice), ISNULL(C.DpPriceByRetail,G.UnitPrice) * A.Quantity, ISNULL(C.DpPriceByRetail,G.UnitPrice), ISNULL(C.DpPriceByRetail,G.UnitPrice) * A.Quantity");

                    cmd = db.GetSqlStringCommand(builder.ToString());

                    if (!string.IsNullOrEmpty(size)) db.AddInParameter(cmd, "@Size", DbType.AnsiString, size);
                    if (!string.IsNullOrEmpty(colorID)) db.AddInParameter(cmd, "@ColorID", DbType.AnsiString, colorID);
                    if (!string.IsNullOrEmpty(longName)) db.AddInParameter(cmd, "@Long", DbType.AnsiString, longName);
                    if (!string.IsNullOrWhiteSpace(customerNo)) db.AddInParameter(cmd, "@PriceCustomer_ID", DbType.AnsiString, customerNo);
                    else if (!string.IsNullOrWhiteSpace(custNoID)) db.AddInParameter(cmd, "@PriceCustomer_ID", DbType.AnsiString, custNoID);
                    cmd.Connection = conn;
                    cmd.ExecuteNonQuery();
                    
                    #endregion
                }

                #endregion

                #region 获取 格式化数据

                //格式化数据
                //获取最终工作表
                string tableOfGoodsScopeEx = DatabaseService.NewTempTableName();
                // The accumulated rows are joined to goods names and colour names and written to
                // tableOfGoodsScopeEx, which is returned unless the pivot or way-stock steps
                // change it. The LEFT JOINs keep rows even when a goods or colour record is
                // missing.
                builder.Length = 0;
                builder.AppendLine(" SELECT A.Mode, A.ItemID, A.ItemName, A.Goods_No, G.Goods_Name, A.ColorID, GC.Color, A.Long ");
                if (IsVerticalSize)
                {
                    builder.AppendLine(",G.Size_Class," + SizeField.GetSizeSinglSumField(sizeQuantityCount, "A.", ""));
                }
                else
                {
                    builder.AppendLine(" , A.Size");
                }
                builder.AppendLine("        ,A.Quantity, A.DpPrice, A.DpAmount, A.RetailPrice, A.RetailAmount");
                builder.AppendLine(" INTO " + tableOfGoodsScopeEx);
                builder.AppendLine(" FROM " + tableOfGoodsScope + " A");
                builder.AppendLine("      LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
                builder.AppendLine("      LEFT JOIN vGoodsColor GC ON A.Goods_No = GC.Goods_No AND A.ColorID = GC.ColorID");
                if (IsVerticalSize) builder.AppendLine(" GROUP BY A.Mode, A.ItemID, A.ItemName, A.Goods_No, G.Goods_Name, A.ColorID, GC.Color, A.Long ,G.Size_Class,A.Quantity, A.DpPrice, A.DpAmount, A.RetailPrice, A.RetailAmount");

                cmd = db.GetSqlStringCommand(builder.ToString());
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();

                // IsCustWareVertical reshapes the result into one row per goods, colour, length
                // and size, with one quantity column per store or warehouse.
                if (IsCustWareVertical)
                {
                    //Ware#编号
                    //Cust#编号
                    string tableOfTemp = DatabaseService.NewTempTableName();

                    //获取本次操作涉及的店铺和仓库清单
                    builder.Clear();
                    // The distinct channels present in the result decide which columns the pivot
                    // table gets, so a store or warehouse with no rows gets no column.
                    builder.AppendLine("SELECT DISTINCT Mode, ItemID, ItemName ");
                    builder.AppendLine("FROM " + tableOfGoodsScopeEx + " A ");
                    cmd = db.GetSqlStringCommand(builder.ToString());
                    cmd.Connection = conn;
                    DataTable dtChannel = db.ExecuteDataSet(cmd).Tables[0];


                    //获取结果集的基础字段
                    string dt1 = DatabaseService.NewTempTableName();
                    builder.Clear();
                    builder.AppendLine("SELECT Goods_No, Goods_Name, ColorID, Color, Long, Size");
                    foreach (DataRow row in dtChannel.Rows)
                    {
                        switch (row["Mode"].ToString().Trim())
                        {
                            case "店铺":
                                // Each column name is built from the item id inside brackets, with
                                // any ']' doubled so the name stays one quoted identifier. 'Cust#'
                                // marks stores and 'Ware#' marks warehouses. A row with any other
                                // Mode adds no column.
                                builder.AppendFormat(",CAST(0 AS INT) AS [Cust#{0}]\n", row["ItemID"].ToString().Trim().Replace("]", "]]"));
                                break;
                            case "仓库":
                                builder.AppendFormat(",CAST(0 AS INT) AS [Ware#{0}]\n", row["ItemID"].ToString().Trim().Replace("]", "]]"));
                                break;
                        }

                    }
                    //合计零售金额
                    builder.AppendLine(",CAST(0 AS NUMERIC(16,4)) AS RetailAmount");
                    builder.AppendLine("INTO " + dt1);
                    builder.AppendLine("FROM " + tableOfGoodsScopeEx + " A ");
                    // Grouping by the goods keys gives one base row per combination, with every
                    // channel column and RetailAmount starting at 0.
                    builder.AppendLine("GROUP BY Goods_No, Goods_Name, ColorID, Color, Long, Size");
                    cmd = db.GetSqlStringCommand(builder.ToString());
                    cmd.Connection = conn;
                    cmd.ExecuteNonQuery();


                    // One UPDATE per channel fills that channel's column, while RetailAmount adds
                    // up across channels. For example, store S1 with quantity 2 and amount 200,
                    // plus warehouse W1 with quantity 5 and amount 500, give Cust#S1 2, Ware#W1 5
                    // and RetailAmount 700 on the same row.
                    foreach (DataRow row in dtChannel.Rows)
                    {
                        //索引：类型（店铺 | 仓库）、编号
                        string itemType = row["Mode"].ToString().Trim();
                        string sItem = row["ItemID"].ToString().Trim();
                        string sqlCmd;
                        builder.Clear();
                        builder.AppendLine(";WITH cteChannelData ");
                        builder.AppendLine("AS (");
                        // The CTE sums quantity and retail amount for this channel, so several
                        // source rows with the same goods key fold into one value.
                        builder.AppendLine("    SELECT Goods_No, Goods_Name, ColorID, Color, Long, Size, SUM(Quantity) AS Qty,SUM(RetailAmount) AS Amt");
                        builder.AppendLine("    FROM " + tableOfGoodsScopeEx + " A ");
                        builder.AppendLine("    WHERE ItemID = @ItemID AND Mode = @Mode");
                        builder.AppendLine("    GROUP BY Goods_No, Goods_Name, ColorID, Color, Long, Size");
                        builder.AppendLine(")");

                        // The target column name uses the same prefix and the same bracket
                        // escaping as the SELECT INTO above. Both must be built identically for
                        // the UPDATE to hit an existing column.
                        sqlCmd = "UPDATE A SET A.[" + (itemType == "店铺" ? "Cust" : "Ware") + "#" + sItem.Replace("]", "]]") + "] = B.Qty, A.RetailAmount = ISNULL(RetailAmount,0) + ISNULL(B.Amt,0)";
                        builder.AppendLine(sqlCmd);
                        builder.AppendLine("FROM " + dt1 + " A ");
                        // Base rows with no data for this channel keep the 0 they were created
                        // with.
                        builder.AppendLine("INNER JOIN cteChannelData B ON A.Goods_No = B.Goods_No AND A.ColorID = B.ColorID AND A.Long = B.Long AND A.Size = B.Size ");
                        cmd = db.GetSqlStringCommand(builder.ToString());
                        db.AddInParameter(cmd, "@ItemID", DbType.AnsiString, sItem);
                        db.AddInParameter(cmd, "@Mode", DbType.String, itemType);
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();

                    }

                    // From here on, the working result is the pivot table, which holds only the
                    // goods keys, the channel columns and RetailAmount.
                    tableOfGoodsScopeEx = dt1;

                }


                // Each way-stock table name stays empty unless its scope is processed below, and
                // an empty name skips that scope's merge step.
                string tableOfWayStock = string.Empty, tableOfWarehouseWayStock = string.Empty;
                //是否显示在途库存
                if (isDisplayWayStock)
                {

                    // In-transit stock for stores comes from ReCalcStockByCustomerForWay over the
                    // same scopes and goods. It then goes through the same regrouping, brand
                    // filter and goods filters as on-hand stock.
                    if (!string.IsNullOrEmpty(tableOfCustScope))
                    {
                        string tableOfCustScopeWayStock = DatabaseService.NewTempTableName();
                        tableOfWayStock = DatabaseService.NewTempTableName();
                        //根据值 计算出库存数据
                        string customerWayStockTable = ReCalcStockByCustomerForWay(db, conn,
                               tableOfCustScope, customerNo, tableOfGoodsInfoA, goodsNo, SqlDateTime.MinValue.Value
                               , DateTime.Today.Date ,false , string.Empty );

                        builder.Length = 0;
                        builder.AppendLine(" SELECT A.Customer_ID, A.Goods_No, A.ColorID, A.Long, " + sizeSumField);
                        if (IsVerticalSize)
                            builder.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(sizeQuantityCount, "A."));
                        builder.AppendLine(" INTO " + tableOfCustScopeWayStock);
                        builder.AppendLine(" FROM " + customerWayStockTable + " A ");
                        if (!bRightForGoodsInfo)
                        {
                            builder.AppendLine(" INNER JOIN Goods G ON A.Goods_No = G.Goods_no");
                            builder.AppendLine(" INNER JOIN RightBrand rb ON g.Brand = rb.Brand");
                        }
                        builder.AppendLine(" WHERE 1 = 1");

                        if (!bRightForGoodsInfo)
                        {
                        builder.AppendLine(" AND rb.UserNo = @UserNo");
                        }

                        if (!string.IsNullOrEmpty(tableOfCustScope))
                        {
                            builder.AppendLine(" AND EXISTS( SELECT 1 FROM " + tableOfCustScope + " WHERE A.Customer_ID = Customer_ID )");
                        }

                        if (bSpecifiedGoodsNo && !string.IsNullOrEmpty(goodsNo)) builder.AppendLine(" AND A.Goods_No LIKE @Goods_No "); 
                        else builder.AppendLine(" AND A.Goods_No = @Goods_No ");


                        if (!string.IsNullOrEmpty(colorID))
                        {
                            builder.AppendLine(" AND A.ColorID = @ColorID ");
                        }

                        if (!string.IsNullOrEmpty(longName))
                        {
                            builder.AppendLine(" AND A.Long = @Long ");
                        }
                        builder.AppendLine(" GROUP BY A.Customer_ID, A.Goods_No, A.ColorID, A.Long");

                        cmd = db.GetSqlStringCommand(builder.ToString());

                        if (!bRightForGoodsInfo) db.AddInParameter(cmd, "@UserNo", DbType.AnsiString, userNo);
                        if (bSpecifiedGoodsNo && !string.IsNullOrEmpty(goodsNo)) db.AddInParameter(cmd, "@Goods_No", DbType.AnsiString, string.Format("%{0}%", goodsNo)); 
                        else db.AddInParameter(cmd, "@Goods_No", DbType.AnsiString, goodsNo);

                        if (!string.IsNullOrEmpty(colorID))
                        {
                            db.AddInParameter(cmd, "@ColorID", DbType.AnsiString, colorID);
                        }

                        if (!string.IsNullOrEmpty(longName))
                        {
                            db.AddInParameter(cmd, "@Long", DbType.AnsiString, longName);
                        }
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();

                        // Way stock is split into size rows only in the horizontal layout, which
                        // is also the only layout in which it is merged below.
                        if (!IsVerticalSize)
                        {
                            Generic.GetColDataFromSize(db, conn, tableOfCustScopeWayStock, tableOfWayStock);
                        }

                    }

                    // Warehouse in-transit stock follows the same steps, using
                    // ReCalcStockByWarehouseForWay.
                    if (!string.IsNullOrEmpty(tableOfWarehouseScope))
                    {
                        string tableOfWarehouseScopeWayStock = DatabaseService.NewTempTableName();
                        tableOfWarehouseWayStock = DatabaseService.NewTempTableName();

                        //根据值 计算出库存数据
                        string warehouseWayStockTable = ReCalcStockByWarehouseForWay(db, conn,
                                tableOfWarehouseScope, warehouseNo, tableOfGoodsInfoA, goodsNo, SqlDateTime.MinValue.Value
                                , DateTime.Today.Date, false, "");

                        builder.Length = 0;
                        builder.AppendLine(" SELECT A.Warehouse_No, A.Goods_No, A.ColorID, A.Long, " + sizeSumField);
                        if (IsVerticalSize)
                            builder.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(sizeQuantityCount, "A."));
                        builder.AppendLine(" INTO " + tableOfWarehouseScopeWayStock);
                        builder.AppendLine(" FROM " + warehouseWayStockTable + " A");
                        if (!bRightForGoodsInfo)
                        {
                            builder.AppendLine(" INNER JOIN Goods G ON A.Goods_No = G.Goods_no");
                            builder.AppendLine(" INNER JOIN RightBrand rb ON g.Brand = rb.Brand");
                        }
                        builder.AppendLine(" WHERE 1 = 1");

                        if (!bRightForGoodsInfo)
                        {
                        builder.AppendLine(" AND rb.UserNo = @UserNo");
                        }

                        if (!string.IsNullOrEmpty(tableOfWarehouseScope))
                        {
                            builder.AppendLine(" AND EXISTS( SELECT 1 FROM " + tableOfWarehouseScope + " WHERE A.Warehouse_No = Warehouse_No )");
                        }

                        if (bSpecifiedGoodsNo && !string.IsNullOrEmpty(goodsNo)) builder.AppendLine(" AND A.Goods_No LIKE @Goods_No ");
                        else builder.AppendLine(" AND A.Goods_No = @Goods_No ");

                        if (!string.IsNullOrEmpty(colorID))
                        {
                            builder.AppendLine(" AND A.ColorID = @ColorID ");
                        }

                        if (!string.IsNullOrEmpty(longName))
                        {
                            builder.AppendLine(" AND A.Long = @Long ");
                        }
                        builder.AppendLine(" GROUP BY A.Warehouse_No, A.Goods_No, A.ColorID, A.Long");

                        cmd = db.GetSqlStringCommand(builder.ToString());

                        if (!bRightForGoodsInfo) db.AddInParameter(cmd, "@UserNo", DbType.AnsiString, userNo);
                        if (bSpecifiedGoodsNo && !string.IsNullOrEmpty(goodsNo)) db.AddInParameter(cmd, "@Goods_No", DbType.AnsiString, string.Format("%{0}%", goodsNo)); 
                        else db.AddInParameter(cmd, "@Goods_No", DbType.AnsiString, goodsNo);

                        if (!string.IsNullOrEmpty(colorID))
                        {
                            db.AddInParameter(cmd, "@ColorID", DbType.AnsiString, colorID);
                        }

                        if (!string.IsNullOrEmpty(longName))
                        {
                            db.AddInParameter(cmd, "@Long", DbType.AnsiString, longName);
                        }
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();

                        if (!IsVerticalSize)
                        {
                            Generic.GetColDataFromSize(db, conn, tableOfWarehouseScopeWayStock, tableOfWarehouseWayStock);
                        }

                    }

                    // Way stock is merged only in the horizontal layout, where rows are keyed by
                    // Size.
                    if (!IsVerticalSize)
                    {

                        builder.Clear();
                        // WayStock is added as a nullable INT, so on-hand rows with no matching
                        // in-transit row keep NULL.
                        builder.AppendLine("ALTER TABLE [" + tableOfGoodsScopeEx + "] ADD [WayStock] INT");
                        cmd = db.GetSqlStringCommand(builder.ToString());
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();

                        if (!string.IsNullOrEmpty(tableOfWayStock))
                        {
                            builder.Clear();
                            // Items that are in transit but have no on-hand row are inserted
                            // first, with unit price as both prices and NULL quantity and amounts,
                            // so the UPDATE below has a row to fill. The INNER JOINs drop
                            // way-stock rows whose customer, goods or colour record is missing.
                            builder.AppendLine("INSERT INTO [" + tableOfGoodsScopeEx + "](Mode, ItemID, ItemName, Goods_No, Goods_Name, ColorID, Color, Long,Size,DpPrice,RetailPrice)");
                            builder.AppendLine("SELECT '店铺',A.Customer_ID,C.Abbrev,A.Goods_No,G.Goods_Name,A.ColorID,GC.Color,A.Long,A.Size,G.UnitPrice,G.UnitPrice");
                            builder.AppendLine("FROM [" + tableOfWayStock + "] A ");
                            builder.AppendLine("INNER JOIN Customer C ON A.Customer_ID = C.Customer_ID ");
                            builder.AppendLine("INNER JOIN Goods G ON A.Goods_No = G.Goods_No ");
                            builder.AppendLine("INNER JOIN vGoodsColor GC ON A.Goods_No = GC.Goods_No AND A.ColorID = GC.ColorID ");
                            // The NOT EXISTS test on mode, item and all goods keys stops rows that
                            // already exist from being inserted twice.
                            builder.AppendLine("WHERE NOT EXISTS(SELECT 1 FROM [" + tableOfGoodsScopeEx + "] RT WHERE RT.Mode = '店铺' AND RT.ItemID = A.Customer_ID AND RT.Goods_No = A.Goods_No AND A.ColorID = RT.ColorID AND A.Long = RT.Long AND A.Size = RT.Size)");
                            cmd = db.GetSqlStringCommand(builder.ToString());
                            cmd.Connection = conn;
                            cmd.ExecuteNonQuery();



                            builder.Clear();
                            // Every store row that matches a way-stock row on customer and all
                            // goods keys then receives its in-transit quantity.
                            builder.AppendLine("UPDATE A SET A.WayStock = ISNULL(B.Quantity,0)");
                            builder.AppendLine("FROM [" + tableOfGoodsScopeEx + "] A ");
                            builder.AppendLine("INNER JOIN [" + tableOfWayStock + "] B ON A.ItemID = B.Customer_ID AND A.Goods_No = B.Goods_No AND A.ColorID = B.ColorID AND A.Long = B.Long AND A.Size = B.Size");
                            builder.AppendLine("WHERE A.Mode = '店铺' ");
                            cmd = db.GetSqlStringCommand(builder.ToString());
                            cmd.Connection = conn;
                            cmd.ExecuteNonQuery();

                        }

                        // Warehouse way stock is merged the same way, tagged '仓库' and named from
                        // Warehouse_Na.
                        if (!string.IsNullOrEmpty(tableOfWarehouseWayStock))
                        {
                            builder.Clear();
                            builder.AppendLine("INSERT INTO [" + tableOfGoodsScopeEx + "](Mode, ItemID, ItemName, Goods_No, Goods_Name, ColorID, Color, Long,Size,DpPrice,RetailPrice)");
                            builder.AppendLine("SELECT '仓库',A.Warehouse_No,C.Warehouse_Na,A.Goods_No,G.Goods_Name,A.ColorID,GC.Color,A.Long,A.Size,G.UnitPrice,G.UnitPrice");
                            builder.AppendLine("FROM [" + tableOfWarehouseWayStock + "] A ");
                            builder.AppendLine("INNER JOIN Warehouse C ON A.Warehouse_No = C.Warehouse_No ");
                            builder.AppendLine("INNER JOIN Goods G ON A.Goods_No = G.Goods_No ");
                            builder.AppendLine("INNER JOIN vGoodsColor GC ON A.Goods_No = GC.Goods_No AND A.ColorID = GC.ColorID ");
                            builder.AppendLine("WHERE NOT EXISTS(SELECT 1 FROM [" + tableOfGoodsScopeEx + "] RT WHERE  RT.Mode = '仓库' AND RT.ItemID = A.Warehouse_No AND RT.Goods_No = A.Goods_No AND A.ColorID = RT.ColorID AND A.Long = RT.Long AND A.Size = RT.Size)");
                            cmd = db.GetSqlStringCommand(builder.ToString());
                            cmd.Connection = conn;
                            cmd.ExecuteNonQuery();

                            builder.Clear();
                            builder.AppendLine("UPDATE A SET A.WayStock = ISNULL(B.Quantity,0)");
                            builder.AppendLine("FROM [" + tableOfGoodsScopeEx + "] A ");
                            builder.AppendLine("INNER JOIN [" + tableOfWarehouseWayStock + "] B ON A.ItemID = B.Warehouse_No  AND A.Goods_No = B.Goods_No AND A.ColorID = B.ColorID AND A.Long = B.Long AND A.Size = B.Size");
                            builder.AppendLine("WHERE A.Mode = '仓库' ");
                            cmd = db.GetSqlStringCommand(builder.ToString());
                            cmd.Connection = conn;
                            cmd.ExecuteNonQuery();
                        }
                    }
                }

                #endregion

                // The whole working table is returned as the first table of the DataSet. Its
                // columns depend on the flags: size fields or a Size column, optionally the pivot
                // columns, optionally WayStock.
                builder.Clear();
                builder.AppendLine("SELECT * FROM " + tableOfGoodsScopeEx);
                cmd = db.GetSqlStringCommand(builder.ToString());
                cmd.Connection = conn;
                dsReturn = db.ExecuteDataSet(cmd);

             

            }
            return dsReturn;
		}


    }
}
