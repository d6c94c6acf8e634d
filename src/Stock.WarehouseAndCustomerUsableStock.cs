/*
 * Builds usable-stock DataSets for warehouses and for customers. Each method stages its filters in
 * temporary tables, passes the table names to a stored procedure that fills a result table, and
 * joins that result with goods, color and price data. The warehouse query runs on one opened
 * Enterprise Library connection: it resolves the warehouse and goods scopes, calls
 * p_GetUsableStock, turns the S1..Sn size columns into one row per size, then groups and filters
 * the rows. The first three customer overloads share one flow on a DataAccess object in
 * manual-connection mode and differ only in how many document IDs they send to
 * p_GetUsableStockByCustomer. The two-argument overload joins names onto a table name returned by
 * a helper.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using Regent.DB;
namespace Torvoza.Fgs.DAL {
    public partial class Stock {
        /// <summary>
        /// 查询仓库可用库存
        /// </summary>
        /// <param name="dsWarehouse">用户权限库对应的仓库</param>
        /// <param name="dsGoods">查询品牌权限库对应的商品资料数据集</param>
        /// <param name="verticalSize">以数值相同或倍数的为皆为同一种SIZE</param>
        /// <param name="likeGoodsNo">货号模糊查询</param>
        /// <param name="gt0">是否显示数量大于0的数据</param>
        public static DataSet GetWarehouseUsableStock(
            string userNo,string warehouse_no, DataSet dsWarehouse
            ,string goods_no, DataSet dsGoods, string colorid, string glong, string gsize
            , string customer_id,bool exportRetailPrice
            ,bool verticalSize, bool likeGoodsNo,bool editRight,bool gt0
            ,string registerKey) {

            // Only verticalSize true is supported. False throws before any connection is opened or
            // any table is created.
            if (!verticalSize) { throw new Exception("未实现,预留的参数."); }

            // maxSizeCount sets how many S-columns the loop below reads from the procedure's
            // output table. dpPriceFieldName, chosen from customer_id, names the Goods column used
            // as the fallback price in the final query.
            int maxSizeCount = Generic.GetMaxSizeCount();
            string dpPriceFieldName = Price.GetDpPriceFieldName(customer_id);

            


            // Every command below is bound to this one open connection, so the temp tables built
            // by earlier steps are reachable by later steps in the same session. The using block
            // closes the connection when the method returns or throws.
            Microsoft.Practices.EnterpriseLibrary.Data.Database regentDb = Torvoza.Core.DatabaseService.NewDatabase(true);
            using (DbConnection regentDbConn = regentDb.CreateConnection()) {
                regentDbConn.Open();

                //初始化存放临时结果集的表
                string tmpResultTableName = Torvoza.Core.DatabaseService.NewTempTableName();

                // The result table holds one row per warehouse, goods, color, length and size
                // slot. SizeIndex records which S-column the quantity came from.
                DbCommand command;
                command = regentDb.GetSqlStringCommand(
                    string.Format(@"CREATE TABLE [{0}](
                        SizeIndex INT,Warehouse_No VARCHAR(50),
                        Goods_No VARCHAR(50),ColorID VARCHAR(50),
                        Long VARCHAR(50),[Size] VARCHAR(50),
                        Quantity INT
                    )",tmpResultTableName));
                command.Connection = regentDbConn;
                // The table is created before any scoping work so that the size loop can insert
                // into it later.
                command.ExecuteNonQuery();

                //查询用户权限的仓库
                string procTmpTable = Torvoza.Core.DatabaseService.NewTempTableName();

                // A name stays empty when an exact warehouse_no or goods_no is given. The
                // procedure then gets the single value and an empty table name for that scope.
                string warehouseTable = string.Empty;
                string goodsTable = string.Empty;
                    
                        

                // The warehouse scope is built only when no single warehouse is requested. Both
                // branches keep warehouses whose ShutOut is NULL or 0 and that the user reaches
                // through RightWare, or through RightWareEdit when editRight is set. A right row
                // of '全部' matches every warehouse.
                if (string.IsNullOrEmpty(warehouse_no)) {
                    string sqlForRightWare;
                    if (dsWarehouse != null) {
                        // The first column is renamed in place so the SQL can refer to it as
                        // Warehouse_No. Because DataTable is a reference type, the caller's
                        // DataSet changes too.
                        dsWarehouse.Tables[0].Columns[0].ColumnName = "Warehouse_No";
                        warehouseTable = Torvoza.Core.DatabaseService.NewTempTableName();
                        // rightWareTableName holds the raw uploaded list and is used only inside
                        // the SELECT below. warehouseTable receives the filtered copy and is the
                        // one passed to the procedure.
                        string rightWareTableName = Torvoza.Core.DatabaseService.DataTableToSqlTmpTable(regentDb,regentDbConn,dsWarehouse.Tables[0]);
                        // The right-table name is one of two fixed strings chosen by editRight.
                        // userNo goes in as the @UserNo parameter, so only that user's right rows
                        // count.
                        sqlForRightWare = string.Format(
                            @"SELECT a.Warehouse_No INTO [{0}]
                            FROM {2} a Left Join Warehouse b On a.Warehouse_No = b.Warehouse_No
                            WHERE (ShutOut IS NULL OR ShutOut=0)
                                AND EXISTS(SELECT 0 FROM {1} WHERE UserNo=@UserNo AND (Warehouse_No='全部' OR Warehouse_No=a.Warehouse_No))
                        ",warehouseTable,(editRight?"RightWareEdit":"RightWare"), rightWareTableName);
                        command = regentDb.GetSqlStringCommand(sqlForRightWare);
                        command.Connection = regentDbConn;
                        regentDb.AddInParameter(command,"UserNo",DbType.AnsiString,userNo);
                        command.ExecuteNonQuery();
                    }
                    else {
                        // With no caller list, every Warehouse row is tested against the user's
                        // rights.
                        warehouseTable = Torvoza.Core.DatabaseService.NewTempTableName();
                        sqlForRightWare = string.Format(
                            @"SELECT Warehouse_No INTO [{0}]
                            FROM Warehouse 
                            WHERE (ShutOut IS NULL OR ShutOut=0)
                                AND EXISTS(SELECT 0 FROM {1} WHERE UserNo=@UserNo AND (Warehouse_No='全部' OR Warehouse_No=Warehouse.Warehouse_No))
                        ",warehouseTable, (editRight ? "RightWareEdit" : "RightWare"));
                        command = regentDb.GetSqlStringCommand(sqlForRightWare);
                        command.Connection = regentDbConn;
                        regentDb.AddInParameter(command, "UserNo", DbType.AnsiString, userNo);
                        command.ExecuteNonQuery();
                    }
                        
                }

                //判断查询商品资料是否是按品牌权限查找
                if (string.IsNullOrEmpty(goods_no)) {
                    // With no goods_no, the goods scope comes either from the caller's
                    // brand-filtered list or from a new list built from RightBrand. In RightBrand,
                    // '全部' grants every brand, and shut-out goods are excluded.
                    if (dsGoods != null) {
                        //已传入品牌权限查找出的商品资料
                        dsGoods.Tables[0].Columns[0].ColumnName = "Goods_No";
                        // The generated name of the uploaded table becomes goodsTable directly. No
                        // ShutOut or rights filter is applied to the caller's list here.
                        goodsTable = Torvoza.Core.DatabaseService.DataTableToSqlTmpTable(regentDb,regentDbConn,dsGoods.Tables[0]);
                    }
                    else {

                        //没有传入按品牌权限查找出的商品资料则需要查找
                        goodsTable = Torvoza.Core.DatabaseService.NewTempTableName();
                        // Goods is filtered by ShutOut and by the user's RightBrand rows.
                        // Brand='全部' matches every goods item.
                        string sqlForRightBrand = string.Format(
                            @"SELECT Goods_No INTO [{0}]
                            FROM Goods 
                            WHERE (ShutOut IS NULL OR ShutOut=0)
                                AND EXISTS(SELECT 0 FROM RightBrand WHERE UserNo=@UserNo AND (Brand='全部' OR Brand=Goods.Brand))
                        ",goodsTable);
                        command = regentDb.GetSqlStringCommand(sqlForRightBrand);
                        command.Connection = regentDbConn;
                        regentDb.AddInParameter(command,"UserNo",DbType.AnsiString,userNo);
                        command.ExecuteNonQuery();
                    }
                } else if (likeGoodsNo) {
                    //编辑状态查询库存使用货号模糊查询
                    //如果是编辑模式因为传入的品牌权限无用,应根据货号模糊查询去日去商品临时表
                    goodsTable = Torvoza.Core.DatabaseService.NewTempTableName();
                    // The search term is wrapped in % on both sides, so 'A12' matches any goods
                    // number containing it, such as 'XA123'. The ShutOut and brand-right filters
                    // still apply.
                    string sqlForRightBrand = string.Format(
                        @"SELECT Goods_No INTO [{0}]
                            FROM Goods 
                            WHERE (ShutOut IS NULL OR ShutOut=0)
                                AND Goods_No LIKE @Goods_No
                                AND EXISTS(SELECT 0 FROM RightBrand WHERE UserNo=@UserNo AND (Brand='全部' OR Brand=Goods.Brand))
                        ", goodsTable);
                    command = regentDb.GetSqlStringCommand(sqlForRightBrand);
                    command.Connection = regentDbConn;
                    regentDb.AddInParameter(command, "UserNo", DbType.AnsiString, userNo);
                    // The term is sent as a parameter, so it is not spliced into the SQL text.
                    regentDb.AddInParameter(command, "Goods_No", DbType.AnsiString, "%"+goods_no+"%");
                    command.ExecuteNonQuery();
                    //Goods_No 通过模糊查询临时表查询,不需要再向存储过程传递,否则则需要先查找临时表再存储过程查找.
                    goods_no=string.Empty;
                }

                //获取计算可用库存的单据
                command = regentDb.GetStoredProcCommand("p_GetUsableStock");
                // For each scope the procedure gets both a single value and a table name. At most
                // one of the two is non-empty in any branch above.
                regentDb.AddInParameter(command,"Warehouse_No",DbType.AnsiString,warehouse_no);
                regentDb.AddInParameter(command,"WarehouseTable",DbType.AnsiString,warehouseTable);
                regentDb.AddInParameter(command,"Goods_No",DbType.AnsiString,goods_no);
                regentDb.AddInParameter(command,"GoodsTable",DbType.AnsiString,goodsTable);
                regentDb.AddInParameter(command, "SpID", DbType.Int16, 0);
                regentDb.AddInParameter(command,"RegisterKey",DbType.AnsiString,registerKey);
                regentDb.AddInParameter(command, "IsTotal", DbType.Int16, 0);
                // DataTable passes the name of the table the procedure writes to. The size loop
                // below reads columns S1..Sn from that table.
                regentDb.AddInParameter(command,"DataTable",DbType.AnsiString,procTmpTable);

                command.Connection = regentDbConn;
                // After this call, procTmpTable must hold the procedure's rows, because every
                // INSERT in the loop selects from it.
                command.ExecuteNonQuery();

                // Template for one size slot. {1} is the slot number: it becomes SizeIndex, picks
                // column S{1}, and picks the DictSize row with FieldName 'S{1}'. The inner join to
                // DictSize on the goods' Size_Class drops any slot that class does not define.
                string sqlForInsertToTmpResultTable = @"INSERT INTO [{0}](SizeIndex,Warehouse_No,Goods_No,ColorID,Long,[Size],Quantity)
                            SELECT {1},a.Warehouse_No,a.Goods_No,a.ColorID,a.Long,s.[Size],S{1}
                            FROM [{2}] a
                                INNER JOIN Goods g ON a.Goods_No=g.Goods_No
                                INNER JOIN DictSize s ON g.Size_Class=s.Size_Class AND s.FieldName='S{1}'                            
                    ";
                // One INSERT runs per slot. Example: maxSizeCount is 3, a procedure row has S1=5,
                // S2=0, S3=2, and its size class defines only S1 and S2. Two rows go in: (1, S1's
                // size, 5) and (2, S2's size, 0). Every S{i} up to maxSizeCount must exist as a
                // column in procTmpTable, or the statement fails.
                for (int i = 1; i <= maxSizeCount; i++) {
                    command = regentDb.GetSqlStringCommand(string.Format(sqlForInsertToTmpResultTable, tmpResultTableName, i, procTmpTable));
                    command.Connection = regentDbConn;
                    command.ExecuteNonQuery();
                }

                //获取款号零售价
                string priceRetailTable = Torvoza.Core.DatabaseService.NewTempTableName();
                // The retail price table is filled only when exportRetailPrice is set. After a
                // fuzzy search goods_no is already empty here, so the scope comes from goodsTable
                // alone.
                if (exportRetailPrice) {
                    command = regentDb.GetStoredProcCommand("p_GetPriceByRetail");
                    regentDb.AddInParameter(command,"Customer_ID",DbType.AnsiString,customer_id);
                    regentDb.AddInParameter(command,"Goods_No",DbType.AnsiString,goods_no);
                    regentDb.AddInParameter(command,"GoodsTable",DbType.AnsiString,goodsTable);
                    regentDb.AddInParameter(command,"DataTable",DbType.AnsiString,priceRetailTable);
                    command.Connection = regentDbConn;
                    command.ExecuteNonQuery();
                }

                //返回数据
                string sql = string.Format(@"SELECT a.SizeIndex,a.Warehouse_No,w.Warehouse_Na,
                            a.Goods_No,g.Goods_Name,a.ColorID,clr.Color,a.Long,a.[Size],
                            SUM(a.Quantity) Quantity,ISNULL(C.DpPriceByRetail,g.[{0}]) DpPrice{1}
                        FROM [{2}] a
                            INNER JOIN Goods g ON a.Goods_No=g.Goods_No
                            INNER JOIN Warehouse w ON a.Warehouse_No=w.Warehouse_No
                            LEFT JOIN vGoodsColor clr ON a.Goods_No=clr.Goods_No AND a.ColorID=clr.ColorID
                            LEFT JOIN vGoodsDpPrice C ON C.Customer_ID = W.AccountCustomer_ID AND A.Goods_No = C.Goods_No
                            {3}
                        WHERE 1=1 {4} {5} {6}
                        GROUP BY a.SizeIndex,a.Warehouse_No,w.Warehouse_Na,
                            a.Goods_No,g.Goods_Name,a.ColorID,clr.Color,a.Long,a.[Size],ISNULL(C.DpPriceByRetail,g.[{0}]) {7}
                        {8}                        
                    ",dpPriceFieldName
                    ,(exportRetailPrice?",p.UnitPrice RetailPrice":"")
                    ,tmpResultTableName
                    ,exportRetailPrice?string.Format("LEFT JOIN [{0}] p ON a.Goods_No=p.Goods_No",priceRetailTable):""
                    ,string.IsNullOrEmpty(colorid)?"":"AND a.ColorID=@ColorID"
                    ,string.IsNullOrEmpty(glong)?"":"AND a.Long=@Long"
                    ,string.IsNullOrEmpty(gsize)?"":"AND a.Size=@Size"                    
                    ,(exportRetailPrice?",p.UnitPrice":"")
                    , gt0?"HAVING SUM(a.Quantity)>=1":"HAVING SUM(a.Quantity)<>0");

                // How the query above is built. {0} is the Goods price column, used when
                // vGoodsDpPrice has no DpPriceByRetail for the warehouse's account customer. {1},
                // {3} and {7} add the retail price column, its join and its GROUP BY entry, and
                // must stay in step with each other. {4} to {6} add a filter only for a non-empty
                // value. {8} always drops zero totals, and with gt0 also drops negative ones.
                // Example: totals -2, 0 and 3 return -2 and 3 without gt0, and only 3 with it.
                command = regentDb.GetSqlStringCommand(sql);
                command.Connection = regentDbConn;
                // All three parameters are added even when their filter was left out of the query
                // text. In that case they are simply not referenced.
                regentDb.AddInParameter(command,"ColorID",DbType.AnsiString,colorid);
                regentDb.AddInParameter(command,"Long",DbType.AnsiString,glong);
                regentDb.AddInParameter(command,"Size",DbType.AnsiString,gsize);

                // Rows are grouped by warehouse, goods, color, length, size and price. Quantities
                // from several procedure rows with the same key are therefore summed into one row.
                return regentDb.ExecuteDataSet(command);
            }
        }

        /// <summary>
        /// 查询客户可用库存
        /// </summary>
        /// <param name="renoticeID">建议出货</param>
        /// <param name="shopApplyOutID">商店出货</param>
        /// <param name="checkOrderID">查货订单</param>
        /// <param name="shopToutID">直营出货</param>
        /// <param name="dealeReturnID">经销商退货</param>
        public static DataSet GetCustomerUsableStock(string userNo, string customer_id, DataSet dsCustomer
                                                    , string goods_No, DataSet dsGoods
                                                    , string renoticeID, string shopApplyOutID
                                                    , string checkOrderID, string shopToutID, string dealeReturnID) {

            // ManualConnection is switched on for the whole method. The finally block closes the
            // object and switches the flag off, whether the method returns or throws.
            DataAccess db = new DataAccess();
            try {
                db.ManualConnection = true;
                
                //获取需要查询的商品资料
                string goodsTable = string.Empty;
                // The goods scope is built only when no single goods number is given. With a
                // number, goodsTable stays empty and the procedure gets the number instead.
                if (string.IsNullOrEmpty(goods_No)) {
                    if (dsGoods == null) {
                        string rightBrandTable = "RightBrand";
                        // When ExistsAllRightForBrand returns true, the whole Goods table is the
                        // scope. Otherwise the user's brands are expanded into a goods list.
                        if (!ExistsAllRightForBrand(userNo
                            , false, out rightBrandTable)) {
                            // The '##' prefix makes a SQL Server global temporary table. A GUID in
                            // "N" format (32 hex digits, no hyphens) keeps the name unique across
                            // concurrent calls.
                            goodsTable = "##" + Guid.NewGuid().ToString("N");
                            StringBuilder sqlForRightBrand = new StringBuilder();
                            // DISTINCT removes duplicates when the user has several RightBrand
                            // rows for one brand. Only exact brand matches count here, and there
                            // is no ShutOut filter, unlike the warehouse query.
                            sqlForRightBrand.AppendFormat("SELECT DISTINCT g.Goods_No INTO [{0}] FROM Goods g", goodsTable);
                            sqlForRightBrand.AppendLine();
                            sqlForRightBrand.AppendLine("INNER JOIN RightBrand rb ON g.Brand=rb.Brand");
                            sqlForRightBrand.AppendLine("WHERE rb.UserNo=@UserNo");

                            IDataParameter[] parameters = new IDataParameter[] { db.AddParameter("@UserNo", DataAccess.DataType.String) };
                            parameters[0].Value = userNo;

                            DataAccess.CommandStruct command = new DataAccess.CommandStruct();
                            command.CommandText = sqlForRightBrand.ToString();
                            command.Parameters = parameters;
                            command.CommandType = CommandType.Text;
                            db.ExecuteNonQuery(command);
                        }
                        else {
                            goodsTable = "Goods";
                        }
                    }
                    else {
                        //条件中已提供了品牌权限下的商品资料
                        DataTable dtGoods = dsGoods.Tables[0];
                        // The first column is renamed in place so the procedure can read it as
                        // Goods_No. The caller's DataSet is changed as well.
                        dtGoods.Columns[0].ColumnName = "Goods_No";
                        goodsTable = db.DataTableToSqlTmpTable(string.Empty, dtGoods);
                    }
                }

                string customerTable = string.Empty;
                string rightCustTable;

                // When ExistsAllRightForWarehouse returns true there is no else branch, so
                // customerTable stays empty. The goods scope, by contrast, falls back to the Goods
                // table.
                if (string.IsNullOrEmpty(customer_id)) {
                    if (dsCustomer == null) {
                        rightCustTable = "RightCust";
                        // rightCustTable is passed by ref, so the call can replace the default
                        // "RightCust". Whatever it holds afterwards is the table joined below.
                        if (!Torvoza.Fgs.DAL.Generic.ExistsAllRightForWarehouse(userNo
                            , true, ref rightCustTable)) {
                            customerTable = "##" + Guid.NewGuid().ToString("N");
                            StringBuilder sqlForRightCust = new StringBuilder();
                            sqlForRightCust.AppendFormat("SELECT DISTINCT C.Customer_ID INTO [{0}] FROM Customer C", customerTable);
                            sqlForRightCust.AppendLine();
                            // Only {1} appears in this format string, so the join uses
                            // rightCustTable and customerTable has no effect on this line.
                            sqlForRightCust.AppendFormat("INNER JOIN [{1}] rc ON C.Customer_ID=rc.Customer_ID", customerTable, rightCustTable);
                            sqlForRightCust.AppendLine();
                            sqlForRightCust.AppendLine("WHERE rc.UserNo=@UserNo");

                            IDataParameter[] parameters = new IDataParameter[] { db.AddParameter("@UserNo", DataAccess.DataType.String) };
                            parameters[0].Value = userNo;

                            DataAccess.CommandStruct command = new DataAccess.CommandStruct();
                            command.CommandText = sqlForRightCust.ToString();
                            command.Parameters = parameters;
                            command.CommandType = CommandType.Text;
                            db.ExecuteNonQuery(command);
                        }
                    }
                    else {
                        //条件中已提供了客户权限下的客户资料,只需要保存成临时表名即可.
                        DataTable dtCustomer = dsCustomer.Tables[0];
                        // The uploaded customer list is used as-is. No rights join is applied to
                        // it here.
                        dtCustomer.Columns[0].ColumnName = "Customer_ID";
                        customerTable = db.DataTableToSqlTmpTable(string.Empty, dtCustomer);
                    }
                }

                //获取可用库存的单据
                string procTmpTable = "##" + Guid.NewGuid().ToString("N");

                // Values are assigned by position below, so the list order and indexes 0 to 9 must
                // stay aligned. @DataTable carries the name of the table read right after the
                // call.
                var parameterList = new System.Collections.Generic.List<IDataParameter> {
                    db.AddParameter("@Customer_ID", DataAccess.DataType.String),
                    db.AddParameter("@CustomerTable", DataAccess.DataType.String),
                    db.AddParameter("@Goods_No", DataAccess.DataType.String),
                    db.AddParameter("@GoodsTable", DataAccess.DataType.String),
                    db.AddParameter("@RenoticeID", DataAccess.DataType.String),
                    db.AddParameter("@ShopApplyOutID", DataAccess.DataType.String),
                    db.AddParameter("@CheckOrderID", DataAccess.DataType.String),
                    db.AddParameter("@ShopToutID", DataAccess.DataType.String),
                    db.AddParameter("@DealeReturnID", DataAccess.DataType.String),
                    db.AddParameter("@DataTable", DataAccess.DataType.String)
                };
                // Customer and goods each get a single value and a table name, and at most one of
                // the pair is non-empty. With customer_id empty and all rights granted, both
                // customer values are empty.
                parameterList[0].Value = customer_id;
                parameterList[1].Value = customerTable;
                parameterList[2].Value = goods_No;
                parameterList[3].Value = goodsTable;
                parameterList[4].Value = renoticeID;
                parameterList[5].Value = shopApplyOutID;
                parameterList[6].Value = checkOrderID;
                parameterList[7].Value = shopToutID;
                parameterList[8].Value = dealeReturnID;
                parameterList[9].Value = procTmpTable;

                DataAccess.CommandStruct commandStruct = new DataAccess.CommandStruct();
                commandStruct.CommandText = "p_GetUsableStockByCustomer";
                commandStruct.Parameters = parameterList.ToArray();
                commandStruct.CommandType = CommandType.StoredProcedure;
                // After this returns, procTmpTable must exist, because the next statement selects
                // from it.
                db.ExecuteNonQuery(commandStruct);

                // A second temp table copies the procedure rows with Goods_Name, Color and
                // Size_Class attached. The inner joins drop any row whose goods number, or goods
                // and color pair, has no match.
                string tmpTable = Torvoza.Fgs.DAL.Generic.GetTempTableName();
                var sql = new StringBuilder();
                //取出本次存储过程结果集,并且关联临时表的商品资料
                sql.AppendLine("SELECT a.*,g.Goods_Name,clr.Color,g.Size_Class");
                sql.AppendFormat("INTO {0} \n", tmpTable);
                sql.AppendFormat("FROM [{0}] a", procTmpTable);
                sql.AppendLine();
                sql.AppendLine("INNER JOIN Goods g ON a.Goods_No=g.Goods_No");
                sql.AppendLine("INNER JOIN vGoodsColor clr ON a.Goods_No=clr.Goods_No AND a.ColorID=clr.ColorID");
                db.ExecuteNonQuery(sql.ToString());

                //TRIM掉回车键
                sql.Clear();
                // Spaces are trimmed from both ends, then every CR character in the value is
                // removed. Example: ' AB12\r ' becomes 'AB12\r' after trimming, then 'AB12'. Line
                // feeds are left alone. This runs after the joins, so those joins matched on the
                // values as the procedure wrote them.
                sql.AppendLine("UPDATE A SET A.Goods_No = REPLACE(RTRIM(LTRIM(A.Goods_No)),CHAR(13),'')");
                sql.AppendLine("     ,A.ColorID = REPLACE(RTRIM(LTRIM(A.ColorID)),CHAR(13),'')");
                sql.AppendLine("     ,A.Long = REPLACE(RTRIM(LTRIM(A.Long)),CHAR(13),'')");
                sql.AppendLine("FROM " + tmpTable + " A ");
                db.ExecuteNonQuery(sql.ToString());


                sql.Clear();
                sql.AppendLine("SELECT * FROM " + tmpTable);
                // The first table of this DataSet holds every procedure column plus Goods_Name,
                // Color and Size_Class.
                DataSet ds = db.ExecuteQueryDataSet(sql.ToString());
                //调整字段显示次序,将主键字段调至前端
                DataTable dtResult = ds.Tables[0];
                // SetOrdinal moves a column to the given position and shifts the others right. The
                // five calls run in order 0 to 4, so the leading columns end up as Goods_No,
                // Goods_Name, ColorID, Color, Long. If a name is missing, the indexer returns null
                // and the call throws.
                dtResult.Columns["Goods_No"].SetOrdinal(0);
                dtResult.Columns["Goods_Name"].SetOrdinal(1);
                dtResult.Columns["ColorID"].SetOrdinal(2);
                dtResult.Columns["Color"].SetOrdinal(3);
                dtResult.Columns["Long"].SetOrdinal(4);
                return ds;
            }
            catch (Exception ex) {
                // The failure goes back to the caller unchanged, and the finally block still runs
                // first.
                throw ex;
            }
            finally {
                // Close runs on every path, including after a failure in any step above.
                db.Close();
                db.ManualConnection = false;
            }
            
        }

        public static DataSet GetCustomerUsableStock(string userNo, string customer_id, DataSet dsCustomer
                                                    , string goods_No, DataSet dsGoods
                                                    , string renoticeID, string shopApplyOutID
                                                    , string CheckOrderID) {

            DataAccess db = new DataAccess();
            try {
                db.ManualConnection = true;
                
                //获取需要查询的商品资料
                string goodsTable = string.Empty;
                // The goods scope is built exactly as in the overload above: either a single
                // number, the whole Goods table, a RightBrand-derived global temp table, or the
                // caller's uploaded list.
                if (string.IsNullOrEmpty(goods_No)) {
                    if (dsGoods == null) {
                        string rightBrandTable = "RightBrand";
                        if (!ExistsAllRightForBrand(userNo
                            , false, out rightBrandTable)) {
                            // A fresh GUID-based '##' name keeps this list from colliding with one
                            // built by a concurrent call.
                            goodsTable = "##" + Guid.NewGuid().ToString("N");
                            StringBuilder sqlForRightBrand = new StringBuilder();
                            sqlForRightBrand.AppendFormat("SELECT DISTINCT g.Goods_No INTO [{0}] FROM Goods g", goodsTable);
                            sqlForRightBrand.AppendLine();
                            sqlForRightBrand.AppendLine("INNER JOIN RightBrand rb ON g.Brand=rb.Brand");
                            sqlForRightBrand.AppendLine("WHERE rb.UserNo=@UserNo");

                            IDataParameter[] parameters = new IDataParameter[] { db.AddParameter("@UserNo", DataAccess.DataType.String) };
                            parameters[0].Value = userNo;

                            DataAccess.CommandStruct command = new DataAccess.CommandStruct();
                            command.CommandText = sqlForRightBrand.ToString();
                            command.Parameters = parameters;
                            command.CommandType = CommandType.Text;
                            db.ExecuteNonQuery(command);
                        }
                        else {
                            goodsTable = "Goods";
                        }
                    }
                    else {
                        //条件中已提供了品牌权限下的商品资料
                        DataTable dtGoods = dsGoods.Tables[0];
                        // Renaming the first column changes the caller's DataSet, as in the
                        // overload above.
                        dtGoods.Columns[0].ColumnName = "Goods_No";
                        goodsTable = db.DataTableToSqlTmpTable(string.Empty, dtGoods);
                    }
                }

                string customerTable = string.Empty;
                string rightCustTable;

                // If the user holds all customer rights, no customer table is built and both
                // customer values reach the procedure empty.
                if (string.IsNullOrEmpty(customer_id)) {
                    if (dsCustomer == null) {
                        rightCustTable = "RightCust";
                        if (!Torvoza.Fgs.DAL.Generic.ExistsAllRightForWarehouse(userNo
                            , true, ref rightCustTable)) {
                            customerTable = "##" + Guid.NewGuid().ToString("N");
                            StringBuilder sqlForRightCust = new StringBuilder();
                            sqlForRightCust.AppendFormat("SELECT DISTINCT C.Customer_ID INTO [{0}] FROM Customer C", customerTable);
                            sqlForRightCust.AppendLine();
                            // The join uses rightCustTable, which ExistsAllRightForWarehouse may
                            // have replaced through the ref argument.
                            sqlForRightCust.AppendFormat("INNER JOIN [{1}] rc ON C.Customer_ID=rc.Customer_ID", customerTable, rightCustTable);
                            sqlForRightCust.AppendLine();
                            sqlForRightCust.AppendLine("WHERE rc.UserNo=@UserNo");

                            IDataParameter[] parameters = new IDataParameter[] { db.AddParameter("@UserNo", DataAccess.DataType.String) };
                            parameters[0].Value = userNo;

                            DataAccess.CommandStruct command = new DataAccess.CommandStruct();
                            command.CommandText = sqlForRightCust.ToString();
                            command.Parameters = parameters;
                            command.CommandType = CommandType.Text;
                            db.ExecuteNonQuery(command);
                        }
                    }
                    else {
                        //条件中已提供了客户权限下的客户资料,只需要保存成临时表名即可.
                        DataTable dtCustomer = dsCustomer.Tables[0];
                        dtCustomer.Columns[0].ColumnName = "Customer_ID";
                        customerTable = db.DataTableToSqlTmpTable(string.Empty, dtCustomer);
                    }
                }

                //获取可用库存的单据
                string procTmpTable = "##" + Guid.NewGuid().ToString("N");

                // This list has eight parameters, so @DataTable sits at index 7. Adding or
                // removing one shifts every index after it.
                var parameterList = new System.Collections.Generic.List<IDataParameter> {
                    db.AddParameter("@Customer_ID", DataAccess.DataType.String),
                    db.AddParameter("@CustomerTable", DataAccess.DataType.String),
                    db.AddParameter("@Goods_No", DataAccess.DataType.String),
                    db.AddParameter("@GoodsTable", DataAccess.DataType.String),
                    db.AddParameter("@RenoticeID", DataAccess.DataType.String),
                    db.AddParameter("@ShopApplyOutID", DataAccess.DataType.String),
                    db.AddParameter("@CheckOrderID", DataAccess.DataType.String),
                    db.AddParameter("@DataTable", DataAccess.DataType.String)
                };
                parameterList[0].Value = customer_id;
                parameterList[1].Value = customerTable;
                parameterList[2].Value = goods_No;
                parameterList[3].Value = goodsTable;
                parameterList[4].Value = renoticeID;
                parameterList[5].Value = shopApplyOutID;
                parameterList[6].Value = CheckOrderID;
                parameterList[7].Value = procTmpTable;

                DataAccess.CommandStruct commandStruct = new DataAccess.CommandStruct();
                commandStruct.CommandText = "p_GetUsableStockByCustomer";
                commandStruct.Parameters = parameterList.ToArray();
                commandStruct.CommandType = CommandType.StoredProcedure;
                // procTmpTable must be filled when this returns, because the SELECT INTO below
                // reads from it.
                db.ExecuteNonQuery(commandStruct);

                string tmpTable = Torvoza.Fgs.DAL.Generic.GetTempTableName();
                var sql = new StringBuilder();
                //取出本次存储过程结果集,并且关联临时表的商品资料
                sql.AppendLine("SELECT a.*,g.Goods_Name,clr.Color,g.Size_Class");
                sql.AppendFormat("INTO {0} \n", tmpTable);
                sql.AppendFormat("FROM [{0}] a", procTmpTable);
                sql.AppendLine();
                sql.AppendLine("INNER JOIN Goods g ON a.Goods_No=g.Goods_No");
                sql.AppendLine("INNER JOIN vGoodsColor clr ON a.Goods_No=clr.Goods_No AND a.ColorID=clr.ColorID");
                // The inner joins drop rows with no matching goods or goods and color pair before
                // any trimming happens.
                db.ExecuteNonQuery(sql.ToString());

                //TRIM掉回车键
                sql.Clear();
                // Trims spaces at both ends, then removes CR characters. For example, 'C01\r'
                // becomes 'C01'.
                sql.AppendLine("UPDATE A SET A.Goods_No = REPLACE(RTRIM(LTRIM(A.Goods_No)),CHAR(13),'')");
                sql.AppendLine("     ,A.ColorID = REPLACE(RTRIM(LTRIM(A.ColorID)),CHAR(13),'')");
                sql.AppendLine("     ,A.Long = REPLACE(RTRIM(LTRIM(A.Long)),CHAR(13),'')");
                sql.AppendLine("FROM " + tmpTable + " A ");
                db.ExecuteNonQuery(sql.ToString());


                sql.Clear();
                sql.AppendLine("SELECT * FROM " + tmpTable);
                DataSet ds = db.ExecuteQueryDataSet(sql.ToString());
                //调整字段显示次序,将主键字段调至前端
                DataTable dtResult = ds.Tables[0];
                // Moves the five key columns to the front in order. This throws if any of them is
                // missing from the result.
                dtResult.Columns["Goods_No"].SetOrdinal(0);
                dtResult.Columns["Goods_Name"].SetOrdinal(1);
                dtResult.Columns["ColorID"].SetOrdinal(2);
                dtResult.Columns["Color"].SetOrdinal(3);
                dtResult.Columns["Long"].SetOrdinal(4);
                return ds;
            }
            catch (Exception ex) {
                throw ex;
            }
            finally {
                // Closes the DataAccess object on every path, success or failure.
                db.Close();
                db.ManualConnection = false;
            }
            
        }

        public static DataSet GetCustomerUsableStock(string userNo, string customer_id, DataSet dsCustomer
                                                    , string goods_No, DataSet dsGoods
                                                    , string renoticeID, string shopApplyOutID) {

            DataAccess db = new DataAccess();
            try {
                db.ManualConnection = true;
                
                //获取需要查询的商品资料
                string goodsTable = string.Empty;
                // The goods scope follows the same four cases as the other customer overloads.
                if (string.IsNullOrEmpty(goods_No)) {
                    if (dsGoods == null) {
                        string rightBrandTable = "RightBrand";
                        if (!ExistsAllRightForBrand(userNo
                            , false, out rightBrandTable)) {
                            goodsTable = "##" + Guid.NewGuid().ToString("N");
                            StringBuilder sqlForRightBrand = new StringBuilder();
                            sqlForRightBrand.AppendFormat("SELECT DISTINCT g.Goods_No INTO [{0}] FROM Goods g", goodsTable);
                            sqlForRightBrand.AppendLine();
                            sqlForRightBrand.AppendLine("INNER JOIN RightBrand rb ON g.Brand=rb.Brand");
                            sqlForRightBrand.AppendLine("WHERE rb.UserNo=@UserNo");

                            IDataParameter[] parameters = new IDataParameter[] { db.AddParameter("@UserNo", DataAccess.DataType.String) };
                            parameters[0].Value = userNo;

                            DataAccess.CommandStruct command = new DataAccess.CommandStruct();
                            command.CommandText = sqlForRightBrand.ToString();
                            command.Parameters = parameters;
                            command.CommandType = CommandType.Text;
                            db.ExecuteNonQuery(command);
                        }
                        else {
                            goodsTable = "Goods";
                        }
                    }
                    else {
                        //条件中已提供了品牌权限下的商品资料
                        DataTable dtGoods = dsGoods.Tables[0];
                        dtGoods.Columns[0].ColumnName = "Goods_No";
                        goodsTable = db.DataTableToSqlTmpTable(string.Empty, dtGoods);
                    }
                }

                string customerTable = string.Empty;
                string rightCustTable;

                // The customer scope follows the same rules. If all rights are granted,
                // customerTable stays empty.
                if (string.IsNullOrEmpty(customer_id)) {
                    if (dsCustomer == null) {
                        rightCustTable = "RightCust";
                        if (!Torvoza.Fgs.DAL.Generic.ExistsAllRightForWarehouse(userNo
                            , true, ref rightCustTable)) {
                            customerTable = "##" + Guid.NewGuid().ToString("N");
                            StringBuilder sqlForRightCust = new StringBuilder();
                            sqlForRightCust.AppendFormat("SELECT DISTINCT C.Customer_ID INTO [{0}] FROM Customer C", customerTable);
                            sqlForRightCust.AppendLine();
                            sqlForRightCust.AppendFormat("INNER JOIN [{1}] rc ON C.Customer_ID=rc.Customer_ID", customerTable, rightCustTable);
                            sqlForRightCust.AppendLine();
                            sqlForRightCust.AppendLine("WHERE rc.UserNo=@UserNo");

                            IDataParameter[] parameters = new IDataParameter[] { db.AddParameter("@UserNo", DataAccess.DataType.String) };
                            parameters[0].Value = userNo;

                            DataAccess.CommandStruct command = new DataAccess.CommandStruct();
                            command.CommandText = sqlForRightCust.ToString();
                            command.Parameters = parameters;
                            command.CommandType = CommandType.Text;
                            db.ExecuteNonQuery(command);
                        }
                    }
                    else {
                        //条件中已提供了客户权限下的客户资料,只需要保存成临时表名即可.
                        DataTable dtCustomer = dsCustomer.Tables[0];
                        dtCustomer.Columns[0].ColumnName = "Customer_ID";
                        customerTable = db.DataTableToSqlTmpTable(string.Empty, dtCustomer);
                    }
                }

                //获取可用库存的单据
                string procTmpTable = "##" + Guid.NewGuid().ToString("N");

                // This list has seven parameters, so @DataTable sits at index 6. The assignments
                // below must follow this order.
                var parameterList = new System.Collections.Generic.List<IDataParameter> {
                    db.AddParameter("@Customer_ID", DataAccess.DataType.String),
                    db.AddParameter("@CustomerTable", DataAccess.DataType.String),
                    db.AddParameter("@Goods_No", DataAccess.DataType.String),
                    db.AddParameter("@GoodsTable", DataAccess.DataType.String),
                    db.AddParameter("@RenoticeID", DataAccess.DataType.String),
                    db.AddParameter("@ShopApplyOutID", DataAccess.DataType.String),
                    db.AddParameter("@DataTable", DataAccess.DataType.String)
                };
                parameterList[0].Value = customer_id;
                parameterList[1].Value = customerTable;
                parameterList[2].Value = goods_No;
                parameterList[3].Value = goodsTable;
                parameterList[4].Value = renoticeID;
                parameterList[5].Value = shopApplyOutID;
                parameterList[6].Value = procTmpTable;

                DataAccess.CommandStruct commandStruct = new DataAccess.CommandStruct();
                commandStruct.CommandText = "p_GetUsableStockByCustomer";
                commandStruct.Parameters = parameterList.ToArray();
                commandStruct.CommandType = CommandType.StoredProcedure;
                // The procedure must have filled procTmpTable by the time this returns.
                db.ExecuteNonQuery(commandStruct);

                string tmpTable = Torvoza.Fgs.DAL.Generic.GetTempTableName();
                var sql = new StringBuilder();
                //取出本次存储过程结果集,并且关联临时表的商品资料
                sql.AppendLine("SELECT a.*,g.Goods_Name,clr.Color,g.Size_Class");
                sql.AppendFormat("INTO {0} \n", tmpTable);
                sql.AppendFormat("FROM [{0}] a", procTmpTable);
                sql.AppendLine();
                sql.AppendLine("INNER JOIN Goods g ON a.Goods_No=g.Goods_No");
                sql.AppendLine("INNER JOIN vGoodsColor clr ON a.Goods_No=clr.Goods_No AND a.ColorID=clr.ColorID");
                // Inner joins here drop procedure rows without a matching goods or color entry.
                db.ExecuteNonQuery(sql.ToString());

                //TRIM掉回车键
                sql.Clear();
                sql.AppendLine("UPDATE A SET A.Goods_No = REPLACE(RTRIM(LTRIM(A.Goods_No)),CHAR(13),'')");
                sql.AppendLine("     ,A.ColorID = REPLACE(RTRIM(LTRIM(A.ColorID)),CHAR(13),'')");
                sql.AppendLine("     ,A.Long = REPLACE(RTRIM(LTRIM(A.Long)),CHAR(13),'')");
                sql.AppendLine("FROM " + tmpTable + " A ");
                // CR characters and surrounding spaces are removed from Goods_No, ColorID and Long
                // in the copied table.
                db.ExecuteNonQuery(sql.ToString());


                sql.Clear();
                sql.AppendLine("SELECT * FROM " + tmpTable);
                DataSet ds = db.ExecuteQueryDataSet(sql.ToString());
                //调整字段显示次序,将主键字段调至前端
                DataTable dtResult = ds.Tables[0];
                // The leading columns become Goods_No, Goods_Name, ColorID, Color, Long, in that
                // order.
                dtResult.Columns["Goods_No"].SetOrdinal(0);
                dtResult.Columns["Goods_Name"].SetOrdinal(1);
                dtResult.Columns["ColorID"].SetOrdinal(2);
                dtResult.Columns["Color"].SetOrdinal(3);
                dtResult.Columns["Long"].SetOrdinal(4);
                return ds;
            }
            catch (Exception ex) {
                throw ex;
            }
            finally {
                // Cleanup runs whether the query succeeded or threw.
                db.Close();
                db.ManualConnection = false;
            }
            
        }

        /// <summary>
        /// 经销商可用库存查询[未考虑主仓与二级仓的情况]
        /// </summary>
        public static DataSet GetCustomerUsableStock(string customer_id, string goods_no) {
            DataSet ds = null;
            // Opens its own connection with NewDatabase() without the argument the warehouse query
            // passes. The using block closes it before the method returns.
            Microsoft.Practices.EnterpriseLibrary.Data.Database regentDb = Torvoza.Core.DatabaseService.NewDatabase();
            using (DbConnection regentDbConn = regentDb.CreateConnection()) {
                regentDbConn.Open();

                // The helper runs on this connection and returns a table name, which is placed in
                // FROM below. Only customer_id and goods_no are supplied; the other filter
                // arguments are empty strings.
                string strTmpTbl = GetCustomerUsableStock( regentDb, regentDbConn
                                        , customer_id, string.Empty, goods_no,string.Empty,string.Empty, string.Empty);
                System.Text.StringBuilder strSql = new StringBuilder();
                strSql.Length = 0;
                strSql.AppendLine(" SELECT A.*, G.Goods_Name, GC.Color");
                strSql.AppendLine(" FROM " + strTmpTbl + " A ");
                // The LEFT JOINs keep rows with no goods or color match and leave Goods_Name or
                // Color null there. The other customer overloads drop such rows.
                strSql.AppendLine("     LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
                strSql.AppendLine("     LEFT JOIN vGoodsColor GC ON A.Goods_No = GC.Goods_No AND A.ColorID = GC.ColorID");

                DbCommand command = regentDb.GetSqlStringCommand(strSql.ToString());
                command.Connection = regentDbConn;
                // No trimming or column reordering happens here. Columns come out as A.* followed
                // by Goods_Name and Color.
                ds = regentDb.ExecuteDataSet(command);
            }
            return ds;
        }
    }
}
