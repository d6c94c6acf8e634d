/*
 * Builds barcode-level stock exports by staging data in work tables on one open database
 * connection and reading the final result back as a DataSet. ExportStockBarCodeDetail uploads
 * caller-supplied stock rows and attaches one barcode and the goods attributes to each SKU. It
 * then fills two customer price columns and selects only the columns the caller listed.
 * GetCustomerStockForBarcodeExport works out the stock itself: it resolves the customers and goods
 * the user may see and has ReCalcStockByCustomer recalculate per-customer stock. It then turns
 * that stock's numbered size columns into one row per size and sums the quantities across
 * customers. In both methods each statement reads work tables made by earlier statements, so the
 * steps must run in the order shown and on the same connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;


namespace Torvoza.Fgs.DAL
{
    public partial class Stock
    {
        /// <summary>
        /// 出货单条码店铺库存包含明细
        /// </summary>
        public static DataSet ExportStockBarCodeDetail(DataSet dsData, string userNo, string customerId)
        {
            // Expects dsData to hold two tables. "OutItem" names the requested output columns in
            // its first column. "Stock" has Goods_No, ColorID, Long, Size and Quantity for each
            // row. The method returns one table with the requested columns, grouped by all of them
            // except Quantity, which is summed.
            DataSet result = null;

            StringBuilder sqlBuilder = new StringBuilder();
            // Holds the requested names in OutItem order, lower-cased so that "Goods_No" or
            // "GOODS_NO" both match the lower-case keys below. This order fixes the column order
            // of the result.
            List<string> selectFields = new List<string>();
            // Maps each requestable lower-case name to the SQL expression used against the
            // combined work table. Requested names that are not keys here are dropped without
            // error, so columns the work table holds but this map lacks, such as WoodPattern or
            // Leather, can't be requested.
            Dictionary<string, string> dictFields = new Dictionary<string, string>();

            foreach (DataRow dr in dsData.Tables["OutItem"].Rows)
            {
                string field = DataConvert.ToString(dr[0]).ToLower();
                selectFields.Add(field);
            }

            dictFields.Add("goods_no", "Goods_No");
            dictFields.Add("goods_name", "Goods_Name");
            dictFields.Add("colorid", "ColorID");
            dictFields.Add("color", "Color");
            dictFields.Add("colorgroup", "ColorGroup");
            dictFields.Add("sizeindex", "SizeIndex");
            dictFields.Add("size", "Size");
            dictFields.Add("long", "Long");
            dictFields.Add("unitprice", "UnitPrice");
            dictFields.Add("dpprice2", "DpPrice2");
            dictFields.Add("dpprice3", "DpPrice3");
            dictFields.Add("dpprice4", "DpPrice4");
            dictFields.Add("dpprice5", "DpPrice5");
            dictFields.Add("dpprice6", "DpPrice6");
            dictFields.Add("dpprice7", "DpPrice7");
            dictFields.Add("dpprice8", "DpPrice8");
            dictFields.Add("dpprice9", "DpPrice9");
            dictFields.Add("dpprice10", "DpPrice10");
            dictFields.Add("dpprice11", "DpPrice11");
            dictFields.Add("dpprice12", "DpPrice12");
            dictFields.Add("brand", "Brand");
            dictFields.Add("category", "Category");
            dictFields.Add("range", "Range");
            dictFields.Add("year", "[Year]");
            dictFields.Add("season", "Season");
            dictFields.Add("pattern", "Pattern");
            dictFields.Add("item", "Item");
            dictFields.Add("sex", "Sex");
            dictFields.Add("unit", "Unit");
            dictFields.Add("producingarea", "ProducingArea");
            dictFields.Add("executestandard", "Executestandard");
            dictFields.Add("material", "Material");
            dictFields.Add("material1", "Material1");
            dictFields.Add("material2", "Material2");
            dictFields.Add("material3", "Material3");
            dictFields.Add("insidematerial", "InsideMaterial");
            dictFields.Add("fillmaterial", "FillMaterial");
            dictFields.Add("newold", "NewOld");
            dictFields.Add("supply_no", "Supply_No");
            dictFields.Add("supply_abv", "Supply_Abv");
            dictFields.Add("helpremember", "HelpRemember");
            dictFields.Add("reserve1", "Reserve1");
            dictFields.Add("reserve2", "Reserve2");
            dictFields.Add("reserve3", "Reserve3");
            dictFields.Add("reserve4", "Reserve4");
            dictFields.Add("authorisation", "Authorisation");
            dictFields.Add("goodsremark", "GoodsRemark");
            dictFields.Add("manufacturer", "Manufacturer");
            dictFields.Add("qiprice", "QiPrice");
            dictFields.Add("buprice", "BuPrice");
            dictFields.Add("puprice", "PuPrice");
            dictFields.Add("maiprice", "MaiPrice");
            dictFields.Add("toplife", "Toplife");
            dictFields.Add("shoeflower", "ShoeFlower");
            dictFields.Add("textlelabel", "TextleLabel");
            dictFields.Add("pack", "Pack");
            dictFields.Add("block", "Block");
            dictFields.Add("machiningtechnics", "MachiningTechnics");
            dictFields.Add("heel", "Heel");
            dictFields.Add("heelhigh", "HeelHigh");
            dictFields.Add("canisterhigh", "CanisterHigh");
            dictFields.Add("category2", "Category2");
            dictFields.Add("returncycle", "ReturnCycle");
            dictFields.Add("backcycle", "BackCycle");
            dictFields.Add("definition1", "Definition1");
            dictFields.Add("definition2", "Definition2");
            dictFields.Add("definition3", "Definition3");
            dictFields.Add("definition4", "Definition4");
            dictFields.Add("definition5", "Definition5");
            dictFields.Add("definition6", "Definition6");
            dictFields.Add("definition7", "Definition7");
            dictFields.Add("definition8", "Definition8");
            // The key "picture1" maps to the Picture column; there is no Picture1 column in the
            // work table.
            dictFields.Add("picture1", "Picture");
            dictFields.Add("picture2", "Picture2");
            dictFields.Add("picture3", "Picture3");
            dictFields.Add("goodsdate", "GoodsDate");
            dictFields.Add("estimateddeliverydate", "EstimatedDeliveryDate");
            dictFields.Add("designer", "Designer");
            dictFields.Add("property", "Property");
            dictFields.Add("xingzhi", "XingZhi");
            dictFields.Add("dppart", "DpPart");
            dictFields.Add("safecategory", "SafeCategory");
            dictFields.Add("customerdpprice", "CustomerDpPrice");
            dictFields.Add("customerunitprice", "CustomerUnitPrice");
            dictFields.Add("barcode", "Barcode");
            // This is the only entry that holds an aggregate. The field loop finds it by the
            // "SUM(" text to keep it out of GROUP BY, so any further aggregate entry must contain
            // that text as well.
            dictFields.Add("quantity", "SUM(Quantity) As Quantity");
            dictFields.Add("sizetypeid", "SizeTypeID");
            dictFields.Add("sizetype", "SizeType");
            dictFields.Add("size_class", "size_class");

            int sizeMaxCount = Generic.GetMaxSizeCount();
            Database db = DatabaseService.NewDatabase();
            // All statements below share this one connection and the work tables created on it.
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();

                // Uploads the caller's Stock rows into a work table whose name every later
                // statement uses as its source of stock rows.
                string stockTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dsData.Tables["Stock"]);

                // Builds one row per Goods_No/ColorID/Long/Size found in stock. MAX picks a single
                // barcode when a SKU has several, so the later join can't multiply stock rows. The
                // INNER JOIN leaves out SKUs that have no barcode, and because = never matches
                // NULL, a row with a NULL Long or Size finds no barcode either. Such rows still
                // reach the next table through its LEFT JOIN, with a NULL Barcode.
                string barcodeTable = Generic.GetTempTableName();
                sqlBuilder.Length = 0;
                sqlBuilder.AppendLine(" SELECT A.Goods_No, A.ColorID, A.Long, A.Size, MAX(B.Barcode) As Barcode");
                sqlBuilder.AppendLine(" INTO " + barcodeTable);
                sqlBuilder.AppendLine(" FROM [" + stockTable + "] A ");
                sqlBuilder.AppendLine("      INNER JOIN [Barcode] B ON A.Goods_No = B.Goods_No");
                sqlBuilder.AppendLine("        AND A.ColorID = B.ColorID AND A.Long = B.Long AND A.Size = B.Size");
                sqlBuilder.AppendLine(" GROUP BY A.Goods_No, A.ColorID, A.Long, A.Size");
                DbCommand cmd = db.GetSqlStringCommand(sqlBuilder.ToString());
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();

                // Attaches goods, supplier, colour, size, made-description and barcode data to
                // each stock row, then groups by every attribute, so stock rows with the same SKU
                // and attributes merge into one row with summed Quantity. The WHERE filters single
                // input rows before grouping. Rows with NULL or zero Quantity never count, but a
                // SKU whose rows net to zero still gets a row. Both customer price columns start
                // as 0 typed Numeric(18,2), so the updates below have a typed column to write.
                string allDataTable = Generic.GetTempTableName();
                sqlBuilder.Length = 0;
                sqlBuilder.AppendLine(" SELECT A.Goods_No, G.Goods_Name, A.ColorID, GC.Color, GS.DisplayIndex As SizeIndex,");
                sqlBuilder.AppendLine("        A.Size, A.Long, G.UnitPrice, G.DpPrice2, G.DpPrice3, G.DpPrice4, G.DpPrice5,");
                sqlBuilder.AppendLine("        G.DpPrice6, G.DpPrice7, G.DpPrice8, G.DpPrice9, G.DpPrice10, G.DpPrice11, G.DpPrice12,");
                sqlBuilder.AppendLine("        G.Brand, G.Category, G.Range, G.[Year], G.Season, G.Pattern, G.Item, G.Sex, G.Unit, ");
                sqlBuilder.AppendLine("        G.ProducingArea, G.Executestandard, G.Material, G.Material1, G.Material2, G.Material3,");
                sqlBuilder.AppendLine("        G.InsideMaterial, G.FillMaterial, G.NewOld, G.Supply_No, S.Supply_Abv, ");
                sqlBuilder.AppendLine("        G.HelpRemember, G.Reserve1, G.Reserve2, G.Reserve3, G.Reserve4, G.Authorisation,");
                sqlBuilder.AppendLine("        G.GoodsRemark, G.Manufacturer, G.QiPrice, G.BuPrice, G.PuPrice, G.MaiPrice,");
                sqlBuilder.AppendLine("        GD.WoodPattern, GD.Leather, GD.LeatherName, GD.Inwardly, GD.OuterBottom, GD.Undersole, GD.Halfsole, ");
                sqlBuilder.AppendLine("        GD.Toplife, GD.ShoeFlower, GD.TextleLabel, GD.Pack, GD.Block, GD.MachiningTechnics, GD.Heel, ");
                sqlBuilder.AppendLine("        GD.HeelHigh, GD.CanisterHigh, G.Category2, G.ReturnCycle, G.BackCycle, ");
                sqlBuilder.AppendLine("        G.Definition1, G.Definition2, G.Definition3, G.Definition4, G.Definition5, G.Definition6,");
                sqlBuilder.AppendLine("        G.Definition7, G.Definition8, G.Picture, G.Picture2, G.Picture3, G.GoodsDate, ");
                sqlBuilder.AppendLine("        G.EstimatedDeliveryDate, G.Designer, G.Property, G.XingZhi, G.DpPart, G.SafeCategory,");
                sqlBuilder.AppendLine("        CAST(0 AS Numeric(18,2)) As CustomerDpPrice, CAST(0 AS Numeric(18,2)) As CustomerUnitPrice,");
                sqlBuilder.AppendLine("        BR.Barcode, SUM(A.Quantity) As Quantity, G.SizeTypeID, DST.SizeType");
                // ColorGroup comes from DictColor joined on the colour view's ColorID, so it stays
                // NULL when vGoodsColor has no row for that goods and colour.
                sqlBuilder.AppendLine("        , g.Size_class,dc.ColorGroup");
                sqlBuilder.AppendLine(" INTO " + allDataTable);
                sqlBuilder.AppendLine(" FROM [" + stockTable + "] A");
                sqlBuilder.AppendLine("      LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
                sqlBuilder.AppendLine("      LEFT JOIN Supply S ON G.Supply_No = S.Supply_No");
                sqlBuilder.AppendLine("      LEFT JOIN vGoodsColor GC ON A.Goods_No = GC.Goods_No AND A.ColorID = GC.ColorID");
                sqlBuilder.AppendLine("      LEFT JOIN DictColor DC ON DC.ColorID = GC.ColorID");
                sqlBuilder.AppendLine("      LEFT JOIN GoodsMadeDescription GD ON A.Goods_No = GD.Goods_No AND A.ColorID = GD.ColorID");
                sqlBuilder.AppendLine("      LEFT JOIN vGoodsSize GS ON A.Goods_No = GS.Goods_No AND A.Size = GS.Size");
                sqlBuilder.AppendLine("      LEFT JOIN DictSizeType DST ON G.SizeTypeID = DST.SizeTypeID AND GS.FieldName = DST.FieldName");
                sqlBuilder.AppendLine("      LEFT JOIN [" + barcodeTable + "] BR ON A.Goods_No = BR.Goods_No AND A.ColorID = BR.ColorID ");
                sqlBuilder.AppendLine("                                 AND A.Long = BR.Long AND A.Size = BR.Size");
                sqlBuilder.AppendLine(" WHERE ISNULL(A.Quantity,0) != 0 ");
                sqlBuilder.AppendLine(" GROUP BY ");
                sqlBuilder.AppendLine("        A.Goods_No, G.Goods_Name, A.ColorID, GC.Color, GS.DisplayIndex,");
                sqlBuilder.AppendLine("        A.Size, A.Long, G.UnitPrice, G.DpPrice2, G.DpPrice3, G.DpPrice4, G.DpPrice5,");
                sqlBuilder.AppendLine("        G.DpPrice6, G.DpPrice7, G.DpPrice8, G.DpPrice9, G.DpPrice10, G.DpPrice11, G.DpPrice12,");
                sqlBuilder.AppendLine("        G.Brand, G.Category, G.Range, G.[Year], G.Season, G.Pattern, G.Item, G.Sex, G.Unit, ");
                sqlBuilder.AppendLine("        G.ProducingArea, G.Executestandard, G.Material, G.Material1, G.Material2, G.Material3,");
                sqlBuilder.AppendLine("        G.InsideMaterial, G.FillMaterial, G.NewOld, G.Supply_No, S.Supply_Abv, ");
                sqlBuilder.AppendLine("        G.HelpRemember, G.Reserve1, G.Reserve2, G.Reserve3, G.Reserve4, G.Authorisation,");
                sqlBuilder.AppendLine("        G.GoodsRemark, G.Manufacturer, G.QiPrice, G.BuPrice, G.PuPrice, G.MaiPrice,");
                sqlBuilder.AppendLine("        GD.WoodPattern, GD.Leather, GD.LeatherName, GD.Inwardly, GD.OuterBottom, GD.Undersole, GD.Halfsole, ");
                sqlBuilder.AppendLine("        GD.Toplife, GD.ShoeFlower, GD.TextleLabel, GD.Pack, GD.Block, GD.MachiningTechnics, GD.Heel, ");
                sqlBuilder.AppendLine("        GD.HeelHigh, GD.CanisterHigh, G.Category2, G.ReturnCycle, G.BackCycle, ");
                sqlBuilder.AppendLine("        G.Definition1, G.Definition2, G.Definition3, G.Definition4, G.Definition5, G.Definition6,");
                sqlBuilder.AppendLine("        G.Definition7, G.Definition8, G.Picture, G.Picture2, G.Picture3, G.GoodsDate, ");
                sqlBuilder.AppendLine("        G.EstimatedDeliveryDate, G.Designer, G.Property, G.XingZhi, G.DpPart, G.SafeCategory, ");
                sqlBuilder.AppendLine("        BR.Barcode, G.SizeTypeID, DST.SizeType");
                sqlBuilder.AppendLine("        , g.Size_class,dc.ColorGroup");
                cmd = db.GetSqlStringCommand(sqlBuilder.ToString());
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();

                sqlBuilder.Length = 0;
                // Sets CustomerUnitPrice from the view's DpPriceByRetail for the given customer,
                // using 0 when that value is NULL. Goods with no view row for that customer keep
                // the initial 0. This statement runs whether or not customerId is empty.
                sqlBuilder.AppendLine(" UPDATE A SET CustomerUnitPrice = ISNULL(B.DpPriceByRetail,0)");
                sqlBuilder.AppendLine(" FROM [" + allDataTable + "] A");
                sqlBuilder.AppendLine("      INNER JOIN vGoodsDpPrice B ON A.Goods_No = B.Goods_No");
                sqlBuilder.AppendLine(" WHERE B.Customer_ID = @Customer_ID");
                cmd = db.GetSqlStringCommand(sqlBuilder.ToString());
                db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, customerId);
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();

                string customerGoodsPriceTable = string.Empty;
                // Runs only when a customer id is given. It collects the distinct goods numbers,
                // gets a per-goods price table for them from Price.GetPriceTableByRetail, and
                // copies that table's UnitPrice into CustomerDpPrice. Without a customer id,
                // CustomerDpPrice stays 0 on every row.
                if (!String.IsNullOrEmpty(customerId))
                {
                    string goodsIdTable = Generic.GetTempTableName();
                    // Reads goods numbers from the uploaded stock table, so goods whose rows were
                    // all filtered out for zero quantity are included too. The update that follows
                    // only touches goods present in allDataTable.
                    string getGoodsId = string.Format("SELECT DISTINCT Goods_No INTO [{0}] FROM [{1}]", goodsIdTable, stockTable);
                    cmd = db.GetSqlStringCommand(getGoodsId);
                    cmd.Connection = conn;
                    cmd.ExecuteNonQuery();

                    customerGoodsPriceTable = Price.GetPriceTableByRetail(db, conn, null, customerId, goodsIdTable);
                    sqlBuilder.Length = 0;
                    sqlBuilder.AppendLine(" UPDATE A SET CustomerDpPrice = ISNULL(B.UnitPrice,0)");
                    sqlBuilder.AppendLine(" FROM [" + allDataTable + "] A");
                    sqlBuilder.AppendLine("      INNER JOIN [" + customerGoodsPriceTable + "] B ON A.Goods_No = B.Goods_No");
                    cmd = db.GetSqlStringCommand(sqlBuilder.ToString());
                    cmd.Connection = conn;
                    cmd.ExecuteNonQuery();
                }


                StringBuilder fieldBuilder = new StringBuilder();
                StringBuilder groupFieldBuilder = new StringBuilder();

                fieldBuilder.Length = 0;
                groupFieldBuilder.Length = 0;
                // Walks the requested names in order. For example, OutItem rows "Barcode",
                // "Quantity", "Size" give ", Barcode, SUM(Quantity) As Quantity, Size" as the
                // select text and ", Barcode, Size" as the group text. A name listed twice is
                // appended twice, producing a repeated column.
                foreach (string field in selectFields)
                {
                    if (dictFields.ContainsKey(field))
                    {
                        fieldBuilder.AppendFormat(", {0}", dictFields[field]);
                        if (!dictFields[field].ToUpper().Contains("SUM("))
                        {
                            groupFieldBuilder.AppendFormat(", {0}", dictFields[field]);
                        }
                    }
                }


                // Substring(1) strips the leading ", " comma left by the loop. It throws
                // ArgumentOutOfRangeException when no entry in OutItem matches a key in
                // dictFields, so at least one known column must be requested.
                string fieldStr = fieldBuilder.ToString().Substring(1);
                // The GROUP BY holds every chosen column except the SUM one. If only "quantity" is
                // chosen, there is no GROUP BY and the one row holds the total.
                string groupStr = groupFieldBuilder.Length == 0 ? string.Empty : string.Format(" GROUP BY {0}", groupFieldBuilder.ToString().Substring(1));

                // The result has one row per distinct combination of the requested non-sum
                // columns. For example, requesting only Goods_No and Quantity gives one row per
                // goods number, with its stock totalled over all colours, lengths and sizes.
                // Without "quantity", the GROUP BY still merges the rows into distinct
                // combinations, but no total is returned.
                sqlBuilder.Length = 0;
                sqlBuilder.AppendLine(" SELECT " + fieldStr);
                sqlBuilder.AppendLine(" FROM [" + allDataTable + "]");
                sqlBuilder.AppendLine(groupStr);

                cmd = db.GetSqlStringCommand(sqlBuilder.ToString());
                cmd.Connection = conn;
                // Runs the final query through the Enterprise Library Database, with the command
                // bound to the connection that built the work tables.
                result = db.ExecuteDataSet(cmd);
            }

            return result;
        }

        /// <summary>
        /// Returns per-size stock summed across the customers and goods the user has rights to.
        /// When dsCustomer is given, its first table must carry a Customer_Id column and narrows
        /// the customer set. When dsGoods is given, its first table's first column is taken as the
        /// goods number and narrows the goods set. The result is one row per goods, colour, length
        /// and size whose total is at least 1.
        /// </summary>
        public static DataSet GetCustomerStockForBarcodeExport(string userNo, DataSet dsGoods,DataSet dsCustomer, string customerId)
        {            
            // Sets the highest size-column number read in the size loop of the extraction step.
            int sizeMaxCount = Generic.GetMaxSizeCount();

            string priceFieldName = Price.GetDpPriceFieldName(customerId);

            Database db = DatabaseService.NewDatabase(true);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbCommand cmd;
                #region STEP1:创建临时表
                string sqlString;
                // Holds the long form of the stock: one row per customer, goods, colour, length
                // and size. SizeIndex records which numbered size column each quantity came from.
                string backTable=Core.DatabaseService.NewTempTableName();
                sqlString = string.Format(@"CREATE TABLE [{0}](
                        SizeIndex INT,Customer_Id VARCHAR(50),
                        Goods_No VARCHAR(50),ColorID VARCHAR(50),
                        Long VARCHAR(50),[Size] VARCHAR(50),
                        Quantity INT
                    )", backTable);
                cmd = db.GetSqlStringCommand(sqlString);
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();

                #endregion

                #region STEP2:提取店铺
                string tempTable=string.Empty;
                // A DataSet with at least one table takes this branch even when that table has no
                // rows. That gives an empty customer set and so an empty result, instead of
                // falling back to all customers. A customer passes the RightCust check when the
                // user has a row for that customer or a row whose Customer_Id is '全部'; the latter
                // admits every customer.
                if (dsCustomer != null && dsCustomer.Tables.Count > 0)
                {
                    tempTable=Core.DatabaseService.NewTempTableName();
                    string sqlTmpTable =Core.DatabaseService.DataTableToSqlTmpTable(db, conn, dsCustomer.Tables[0]);
                    sqlString = string.Format(@"SELECT a.Customer_Id INTO [{0}]
                        FROM {2} a Left Join Customer b On a.Customer_Id = b.Customer_Id
                        WHERE (ShutOut IS NULL OR ShutOut=0)
                            AND EXISTS(SELECT 0 FROM {1} WHERE UserNo=@UserNo AND (Customer_Id='全部' OR Customer_Id=a.Customer_Id))
                    ", tempTable, "RightCust", sqlTmpTable);
                    cmd = db.GetSqlStringCommand(sqlString);
                    cmd.Connection = conn;
                    db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
                    cmd.ExecuteNonQuery();
                }
                else
                {
                    // Without a customer list, every customer that isn't shut out and is covered
                    // by the user's RightCust rows is used.
                    tempTable = Core.DatabaseService.NewTempTableName();
                    string sqlTempTable = string.Format(@"SELECT Customer_Id INTO [{0}]
                        FROM Customer 
                        WHERE (ShutOut IS NULL OR ShutOut=0)
                            AND EXISTS(SELECT 0 FROM {1} WHERE UserNo=@UserNo AND (Customer_Id='全部' OR Customer_Id=Customer.Customer_Id))
                    ", tempTable, "RightCust");
                    cmd = db.GetSqlStringCommand(sqlTempTable);
                    cmd.Connection = conn;
                    db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
                    cmd.ExecuteNonQuery();
                }
                #endregion

                #region STEP3:拷贝款号列表
                string dataTable;
                if (dsGoods != null && dsGoods.Tables.Count > 0)
                {
                    // Renames the caller's first column in place, so the uploaded table exposes
                    // Goods_No to the SQL below. The new name stays on the caller's DataSet
                    // afterwards. As with customers, an existing but empty table yields no goods.
                    dsGoods.Tables[0].Columns[0].ColumnName = "Goods_No";
                    dataTable=Core.DatabaseService.DataTableToSqlTmpTable(db, conn, dsGoods.Tables[0]);
                }
                else
                {
                    // Without a goods list, every goods that isn't shut out and whose brand the
                    // user may see through RightBrand is used. A Brand of '全部' there admits every
                    // brand.
                    dataTable = Core.DatabaseService.NewTempTableName();
                    string sqlDataTable = string.Format(@"SELECT Goods_No INTO [{0}]
                        FROM Goods 
                        WHERE (ShutOut IS NULL OR ShutOut=0)
                            AND EXISTS(SELECT 0 FROM RightBrand WHERE UserNo=@UserNo AND (Brand='全部' OR Brand=Goods.Brand))
                    ", dataTable);
                    cmd = db.GetSqlStringCommand(sqlDataTable);
                    cmd.Connection = conn;
                    db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
                    cmd.ExecuteNonQuery();
                }
                #endregion

                #region STEP3: 从尺码明细抽取
                // Passes the customer and goods tables and a date range from DateTime.MinValue to
                // today. The returned table name replaces tempTable. The insert below reads
                // Customer_Id, Goods_No, ColorID, Long and the numbered columns S1 to
                // S{sizeMaxCount} from that table, so it must have all of them.
                tempTable = ReCalcStockByCustomer(db, conn, tempTable, string.Empty, dataTable, string.Empty,
                      DateTime.MinValue, DateTime.Today.Date);
                // In this template, {0} is backTable, {1} is the size number, used both as
                // SizeIndex and in the S{1} column and FieldName, and {2} is the recalculated
                // stock table.
                sqlString = @"INSERT INTO [{0}](SizeIndex,Customer_Id,Goods_No,ColorID,Long,[Size],Quantity)
                            SELECT {1},a.Customer_Id,a.Goods_No,a.ColorID,a.Long,s.[Size],S{1}
                            FROM [{2}] a
                                INNER JOIN Goods g ON a.Goods_No=g.Goods_No
                                INNER JOIN DictSize s ON g.Size_Class=s.Size_Class AND s.FieldName='S{1}'                            
                    ";
                // Turns the numbered size columns into rows, one statement per column. For i = 3,
                // column S3 becomes Quantity with SizeIndex 3. The size label comes from the
                // DictSize row for the goods' Size_Class whose FieldName is 'S3'. Goods whose size
                // class has no entry for a number get no rows for it. Zero quantities are still
                // inserted and are dropped later by HAVING.
                for (int i = 1; i <= sizeMaxCount; i++)
                {
                    cmd = db.GetSqlStringCommand(string.Format(sqlString, backTable, i, tempTable));
                    cmd.Connection = conn;
                    cmd.ExecuteNonQuery();
                }
                #endregion

                #region STEP4: 提取零售价
                string priceTable=Core.DatabaseService.NewTempTableName();
                var calcPriceWhileGetStockPrice = true;
                if (calcPriceWhileGetStockPrice)
                {
                    cmd = db.GetStoredProcCommand("p_GetPriceByRetail");
                    db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, customerId );
                    db.AddInParameter(cmd, "Goods_No", DbType.AnsiString, "" );
                    db.AddInParameter(cmd, "GoodsTable", DbType.AnsiString,dataTable ); 
                    db.AddInParameter(cmd, "DataTable", DbType.AnsiString,priceTable );
                    cmd.Connection = conn;
                    cmd.ExecuteNonQuery();
                }
                #endregion

                #region STEP5:提取返回计算后数据
                // Sums quantities across all customers for each goods, colour, length and size.
                // SizeIndex is in GROUP BY and ORDER BY, so sizes come out in size-column order
                // rather than sorted by label text. HAVING drops totals below 1, removing zero and
                // net-negative stock. The INNER JOIN to Customer leaves out rows whose customer is
                // not in Customer. [Select] is a constant false bit column added to every row.
                sqlString = string.Format(@"SELECT CAST(0 AS bit) AS [Select],
                            a.Goods_No,g.Goods_Name,a.ColorID,clr.Color,a.Long,a.[Size],
                            SUM(a.Quantity) Quantity
                        FROM [{0}] a
                            INNER JOIN Goods g ON a.Goods_No=g.Goods_No
                            INNER JOIN Customer w ON a.Customer_Id=w.Customer_Id
                            LEFT JOIN vGoodsColor clr ON a.Goods_No=clr.Goods_No AND a.ColorID=clr.ColorID
                            LEFT JOIN vGoodsDpPrice C ON C.Customer_ID = W.AccountCustomer_ID AND A.Goods_No = C.Goods_No
                        WHERE 1=1 
                        GROUP BY a.SizeIndex, a.Goods_No,g.Goods_Name,a.ColorID,clr.Color,a.Long,a.[Size]
                        {1}                        
                        ORDER BY  a.Goods_No,g.Goods_Name,a.ColorID,clr.Color,a.Long,a.SizeIndex     
                    ", backTable, "HAVING SUM(a.Quantity)>=1");

                cmd = db.GetSqlStringCommand(sqlString);
                cmd.Connection = conn;
                // Returns from inside the using block, so the connection is disposed only after
                // the DataSet has been read.
                return db.ExecuteDataSet(cmd);
                #endregion
            }
        }

		

    }

    
}
