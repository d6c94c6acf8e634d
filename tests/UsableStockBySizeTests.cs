/*
 * Checks the size-by-size stock queries of Stock by registering canned scalar and table answers on
 * StandInServer, making one Stock call, and then inspecting the recorded commands. Sent and
 * SentAll pick commands by a fragment of their text, and IntoTable pulls the ## temp table out of
 * a SELECT ... INTO. The tests then check that the temp table one command creates is the same one
 * a later procedure parameter or FROM clause names. Tests that call Stock twice clear
 * StandInServer.Sent in between, so that Sent finds the second call's commands and not the
 * first's.
 */
using System;
using System.Data;
using System.Linq;
using Regent.DB;
using SqlServerStandIn;
using Xunit;

namespace Torvoza.Fgs.DAL.Tests
{
    /// <summary>
    /// Warehouse usable stock by size, customer usable stock, warehouse stock with a
    /// customer's prices.
    /// </summary>
    public class UsableStockBySizeTests : StockTestBase
    {
        [Fact]
        public void Warehouse_usable_stock_needs_vertical_sizes_before_any_database_work()
        {
            // Assert.Throws matches the exact type, so the method must throw System.Exception
            // itself and not a subclass. The empty Sent list then shows the throw happens before
            // any command is sent.
            Assert.Throws<Exception>(() => Stock.GetWarehouseUsableStock("u1", "W01", null, "G1", null, "", "", "", "C1", false, false, false, false, false, ""));
            Assert.Empty(StandInServer.Sent);
        }

        [Fact]
        public void Warehouse_usable_stock_turns_sizes_into_rows_priced_for_the_customer()
        {
            // With a size count of 2 the unpivot runs once per size, which is why two unpivot
            // commands are expected later and the second one names S2.
            SizeCount(2);
            // The customer's price field comes back as DpPrice3, which the result query must then
            // use as g.[DpPrice3] in its ISNULL price fallback.
            StandInServer.AnswerScalar("SELECT DpPriceFieldName FROM Customer", "DpPrice3");
            // The final query is answered by matching its SUM column, so ds holds exactly this
            // canned row.
            StandInServer.AnswerTables("SUM(a.Quantity) Quantity", Table("Goods_No,Size,Quantity", "A123", "M", 4));
            DataSet wares = Set(Table("Code", "W01", "W02"));

            // There is no single warehouse number but a two-row warehouse list, goods "A12" as a
            // pattern, colour "01", customer C1, all five flags on, and register key RK.
            DataSet ds = Stock.GetWarehouseUsableStock("u1", "", wares, "A12", null, "01", "", "", "C1", true, true, true, true, true, "RK");

            Assert.Equal("C1", Sent("SELECT DpPriceFieldName").Value("@Customer_ID"));
            // The caller's own list is changed in place: its Code column is renamed to
            // Warehouse_No.
            Assert.Equal("Warehouse_No", wares.Tables[0].Columns[0].ColumnName);
            // The warehouse temp table is filtered through the user's RightWareEdit rows.
            SentCommand rights = Sent("SELECT a.Warehouse_No INTO");
            Assert.Contains("FROM RightWareEdit WHERE UserNo=@UserNo", rights.Text);
            SentCommand like = Sent("AND Goods_No LIKE @Goods_No");
            // The goods number is wrapped for a contains match, so "A12" is bound as "%A12%".
            Assert.Equal("%A12%", like.Value("Goods_No"));
            SentCommand proc = Sent("p_GetUsableStock");
            // The procedure gets an empty Goods_No because the pattern has already been resolved
            // into the goods temp table. GoodsTable and WarehouseTable must be the two temp tables
            // made above, and RK must arrive as RegisterKey.
            Assert.Equal(new object[] { "", IntoTable(like), IntoTable(rights), "RK" }, new[] { "Goods_No", "GoodsTable", "WarehouseTable", "RegisterKey" }.Select(proc.Value));
            var unpivot = SentAll("SizeIndex,Warehouse_No,Goods_No");
            Assert.Equal(2, unpivot.Count);
            // Each unpivot reads the procedure's output table, whose name the procedure receives
            // in its DataTable parameter.
            Assert.Contains("FROM [" + proc.Value("DataTable") + "] a", unpivot[1].Text);
            Assert.Contains("s.FieldName='S2'", unpivot[1].Text);
            SentCommand price = Sent("p_GetPriceByRetail");
            SentCommand result = Sent("SUM(a.Quantity) Quantity");
            // DpPriceByRetail is taken when present, otherwise the customer's own price field, and
            // the retail price comes from the price procedure's table.
            Assert.Contains("ISNULL(C.DpPriceByRetail,g.[DpPrice3]) DpPrice,p.UnitPrice RetailPrice", result.Text);
            Assert.Contains("LEFT JOIN [" + price.Value("DataTable") + "] p", result.Text);
            Assert.Contains("WHERE 1=1 AND a.ColorID=@ColorID", result.Text);
            // With these flags the HAVING keeps only totals of at least 1, whereas the barcode
            // call below expects <>0.
            Assert.Contains("HAVING SUM(a.Quantity)>=1", result.Text);
            Assert.Equal("01", result.Value("ColorID"));
            // The canned Quantity of 4 must come through unchanged.
            Assert.Equal(4, ds.Tables[0].Rows[0]["Quantity"]);
        }

        [Fact]
        public void Warehouse_usable_stock_of_a_barcode_filters_by_its_colour_length_and_size()
        {
            SizeCount(1);
            // The barcode row supplies goods G1, colour 02, length B and size M, and the later
            // assertions expect these to become the filters.
            StandInServer.AnswerTables("FROM [Barcode]", Table("Goods_No,ColorID,Long,Size", "G1", "02", "B", "M"));

            Stock.GetWarehouseUsableStock("u1", "W01", null, "BC1", "C1", false, true, false, false);

            SentCommand barcode = Sent("FROM [Barcode]");
            // The whole barcode lookup text is pinned exactly, with the barcode bound as @ID.
            Assert.Equal("SELECT Goods_No,ColorID,Long,Size FROM [Barcode] WHERE [Barcode] = @ID", barcode.Text);
            Assert.Equal("BC1", barcode.Value("@ID"));
            // The procedure receives the barcode's goods number G1, not the barcode BC1.
            Assert.Equal("G1", Sent("p_GetUsableStock").Value("Goods_No"));
            SentCommand result = Sent("SUM(a.Quantity) Quantity");
            // All three attributes from the barcode row are applied as bound filters in this
            // order.
            Assert.Contains("AND a.ColorID=@ColorID AND a.Long=@Long AND a.Size=@Size", result.Text);
            // A customer with no price field of its own is priced at the unit price.
            Assert.Contains("ISNULL(C.DpPriceByRetail,g.[UnitPrice]) DpPrice", result.Text);
            // Here zero totals are dropped but negative ones are kept.
            Assert.Contains("HAVING SUM(a.Quantity)<>0", result.Text);
            // The Size parameter carries "M" from the barcode row.
            Assert.Equal("M", result.Value("Size"));

            // By goods number alone every colour and size of the barcode's goods is returned.
            StandInServer.Sent.Clear();
            Stock.GetWarehouseUsableStock("u1", "W01", null, "BC1", "C1", false, true, true, false);
            // WHERE 1=1 followed directly by blanks shows that none of the colour, length or size
            // conditions is added.
            Assert.Contains("WHERE 1=1   ", Sent("SUM(a.Quantity) Quantity").Text);
        }

        [Fact]
        public void Customer_usable_stock_of_customer_and_goods_lists_sends_every_document_ID()
        {
            // Any read of a ## temp table is answered with this row. Its S1 column comes first, so
            // that the reordering of key columns can be seen.
            StandInServer.AnswerTables("SELECT * FROM ##", Table("S1,Color,Goods_Name,Long,ColorID,Goods_No", 2, "Black", "T", "A", "01", "G1"));
            DataSet customers = Set(Table("Code", "C1", "C2"));

            // Customers and goods come only as lists, followed by five document IDs in order.
            DataSet ds = Stock.GetCustomerUsableStock("u1", "", customers, "", Set(Table("Code", "G1", "G2")), "RN", "SA", "CK", "ST", "DR");

            // As with warehouses, the caller's Code column is renamed in place, this time to
            // Customer_ID.
            Assert.Equal("Customer_ID", customers.Tables[0].Columns[0].ColumnName);
            SentCommand proc = Sent("p_GetUsableStockByCustomer");
            // There is one INSERT per list row, so two customers and two goods give two inserts
            // into each temp table.
            Assert.Equal(2, SentAll("INSERT INTO [" + proc.Value("@CustomerTable") + "]").Count);
            Assert.Equal(2, SentAll("INSERT INTO [" + proc.Value("@GoodsTable") + "]").Count);
            // Each of the five trailing arguments must land in its own document parameter, in
            // argument order.
            Assert.Equal(new object[] { "RN", "SA", "CK", "ST", "DR" },
                new[] { "@RenoticeID", "@ShopApplyOutID", "@CheckOrderID", "@ShopToutID", "@DealeReturnID" }.Select(proc.Value));
            // The procedure's output table is read joined to goods names.
            Assert.Contains("FROM [" + proc.Value("@DataTable") + "] a", Sent("SELECT a.*,g.Goods_Name").Text);
            // Although the canned row starts with S1, the result must begin with the five key
            // columns in this order.
            Assert.Equal(new[] { "Goods_No", "Goods_Name", "ColorID", "Color", "Long" }, ColumnNames(ds.Tables[0]).Take(5));
        }

        [Fact]
        public void Customer_usable_stock_without_lists_follows_the_users_customer_rights()
        {
            StandInServer.AnswerTables("SELECT * FROM ##", Table("Color,Goods_Name,Long,ColorID,Goods_No", "Black", "T", "A", "01", "G1"));
            // The INFORMATION_SCHEMA lookup is answered with 1, so the rights table is reported as
            // existing.
            StandInServer.AnswerScalar("INFORMATION_SCHEMA.TABLES", 1);

            Stock.GetCustomerUsableStock("u1", "", null, "", null, "RN", "SA", "CK");

            // The rights check counts the user's RightCustEdit rows whose Customer_ID equals the
            // @All value.
            Assert.Contains("FROM [RightCustEdit] WHERE UserNo = @UserNo AND [Customer_ID] = @All", Sent("SELECT COUNT(*) FROM [").Text);
            SentCommand customers = Sent("SELECT DISTINCT C.Customer_ID INTO");
            Assert.Contains("INNER JOIN [RightCustEdit] rc", customers.Text);
            SentCommand proc = Sent("p_GetUsableStockByCustomer");
            // Without lists, both temp tables are built from the user's rights and handed to the
            // procedure.
            Assert.Equal(IntoTable(customers), proc.Value("@CustomerTable"));
            Assert.Equal(IntoTable(Sent("SELECT DISTINCT g.Goods_No INTO")), proc.Value("@GoodsTable"));
            Assert.Equal("CK", proc.Value("@CheckOrderID"));
            // The eight-argument form sends @CheckOrderID but no @ShopToutID.
            Assert.False(proc.Has("@ShopToutID"));

            // The shortest form sends only the two shipment IDs.
            StandInServer.Sent.Clear();
            Stock.GetCustomerUsableStock("u1", "C1", null, "G1", null, "RN", "SA");
            proc = Sent("p_GetUsableStockByCustomer");
            // Single customer and goods numbers go straight into their parameters, and the table
            // parameters are left empty.
            Assert.Equal(new object[] { "C1", "", "G1", "", "SA" }, new[] { "@Customer_ID", "@CustomerTable", "@Goods_No", "@GoodsTable", "@ShopApplyOutID" }.Select(proc.Value));
            Assert.False(proc.Has("@CheckOrderID"));
        }

        [Fact]
        public void Customer_usable_stock_of_a_customer_or_of_tables_reads_the_procedures_table()
        {
            StandInServer.AnswerTables("LEFT JOIN Goods G", Table("Goods_No", "G1"));

            // The two-string overload passes the customer and goods numbers directly and leaves
            // both table names empty.
            Stock.GetCustomerUsableStock("C1", "G1");
            SentCommand proc = Sent("p_GetUsableStockByCustomer");
            Assert.Equal(new object[] { "C1", "", "G1", "" }, new[] { "Customer_ID", "CustomerTable", "Goods_No", "GoodsTable" }.Select(proc.Value));
            // Unlike the other queries, this one names the output table without brackets.
            Assert.Contains("FROM " + proc.Value("DataTable") + " A", Sent("LEFT JOIN Goods G").Text);

            StandInServer.Sent.Clear();
            // The cast picks the DataTable overload. With both tables null, the literal table
            // names Customer and Goods are sent instead.
            DataSet ds = Stock.GetCustomerUsableStock((DataTable)null, null);
            proc = Sent("p_GetUsableStockByCustomer");
            Assert.Equal(new object[] { "Customer", "Goods" }, new[] { "CustomerTable", "GoodsTable" }.Select(proc.Value));
            // This join also reads the goods' size class.
            Assert.Contains("G.Size_Class", Sent("LEFT JOIN Goods G").Text);
            Assert.Equal("G1", ds.Tables[0].Rows[0][0]);
        }

        [Fact]
        public void Warehouse_goods_stock_with_customer_prices_unpivots_sizes_for_the_users_warehouses()
        {
            SizeCount(2);
            StandInServer.AnswerTables("dp.DpPriceByRetail DpPrice", Table("goodsId,quantity", "G1", 3));
            // The caller supplies the DataAccess with ManualConnection set, and the method sends
            // its commands through it.
            DataAccess da = new DataAccess();
            da.ManualConnection = true;

            DataSet ds = Stock.GetWareGoodsStock(da, " u1 ", "##goods", "##ware", "C1");

            // The brand-rights check is identified by its literal brand condition and binds the
            // trimmed @userId.
            Assert.Equal("u1", Sent("brand = '全部'").Value("@userId"));
            SentCommand unpivot = Sent("FROM stock b");
            // Splitting on "INSERT " gives one more piece than there are inserts, so 3 pieces mean
            // one insert per size of the 2.
            Assert.Equal(2, unpivot.Text.Split("INSERT ").Length - 1);
            Assert.Contains("c.S2", unpivot.Text);
            // The goods and warehouse temp tables passed in by name are joined in brackets.
            Assert.Contains("INNER JOIN [##goods] ggg ON b.goods_no=ggg.goods_no INNER JOIN [##ware] wt", unpivot.Text);
            Assert.Contains("rightware WHERE userNo = @userId", unpivot.Text);
            Assert.Contains("SELECT brand FROM rightBrand WHERE userNo = @userId", unpivot.Text);
            // The batch ends by dropping the goods table only when its name starts with '#';
            // "##goods" matches LIKE '#%'.
            Assert.EndsWith("IF '##goods' LIKE '#%' DROP TABLE [##goods]", unpivot.Text);
            // The price procedure is called for the customer passed in.
            Assert.Equal("C1", Sent("EXEC p_GetPriceByRetail").Value("@CustomerId"));
            Assert.Equal(3, ds.Tables[0].Rows[0]["quantity"]);
        }

        [Fact]
        public void Warehouse_stock_with_customer_prices_stops_at_the_SqlDataAdapter_on_the_stand_in()
        {
            DataSet wares = Set(Table("Warehouse_No", "W01", "W02"));
            // A null goods list returns null before any command is sent.
            Assert.Null(Stock.GetWarehouseStockByUser3HasCustomerPrice("u1", null, wares, "C1"));
            Assert.Empty(StandInServer.Sent);

            // One goods row is matched by LIKE within the brand rights; the warehouses then need
            // a SqlDataAdapter, which only SQL Server gives.
            Assert.Throws<InvalidCastException>(() => Stock.GetWarehouseStockByUser3HasCustomerPrice("u1", Set(Table("Goods_No", "A1")), wares, "C1"));
            // The goods insert is matched by its IF ... ELSE INSERT form and binds the user and
            // the goods row's number.
            SentCommand goods = Sent("ELSE INSERT INTO");
            Assert.Equal(new object[] { "u1", "A1" }, new[] { "@userId", "@goodsNo" }.Select(goods.Value));
            // The last command sent before the cast failure creates the warehouse temp table empty
            // with TOP 0.
            Assert.Contains("SELECT TOP 0 Warehouse_No INTO", StandInServer.Sent.Last().Text);

            // By barcode the goods numbers are looked up first.
            StandInServer.Sent.Clear();
            // With the last flag false, the call reaches the warehouse step without any barcode
            // answer being registered.
            Assert.Throws<InvalidCastException>(() => Stock.GetWarehouseBarcodeStockByUser2HasCustomerPrice("u1", "BC1", wares, "C1", false));
            Assert.Contains("SELECT TOP 0 Warehouse_No INTO", StandInServer.Sent.Last().Text);
            // This answer is registered only for the second call, so the goods numbers for barcode
            // BC1 can be found.
            StandInServer.AnswerTables("SELECT Goods_No FROM Barcode", Table("Goods_No", "G1", "G2"));
            Assert.Throws<InvalidCastException>(() => Stock.GetWarehouseBarcodeStockByUser2HasCustomerPrice("u1", "BC1", wares, "C1", true));
            // The barcode is bound as Barcode when the last flag is true.
            Assert.Equal("BC1", Sent("SELECT Goods_No FROM Barcode").Value("Barcode"));
        }

        [Fact]
        public void Warehouse_stock_by_user_copies_the_warehouse_list_under_Warehouse_No()
        {
            SizeCount(2);
            StandInServer.AnswerTables("HAVING SUM(a.Quantity)<>0", Table("Goods_No,Quantity", "A1", 2));

            // Goods "A1", colour "01", a two-row warehouse list, customer C1 and the last flag on.
            DataSet ds = Stock.GetWarehouseStock("u1", "A1", "01", "", "", Set(Table("Code", "W01", "W02")), "C1", true);

            SentCommand create = SentAll("CREATE TABLE").First();
            // Splitting on both brackets puts the first bracketed name, the warehouse temp table,
            // at index 1.
            string warehouseTable = create.Text.Split('[', ']')[1];
            // The list is copied into a temp table under the column Warehouse_No, not under Code.
            Assert.Contains("([Warehouse_No] NVARCHAR(450) NULL)", create.Text);
            SentCommand like = Sent("LIKE '%'+@Goods_No+'%'");
            SentCommand proc = Sent("p_ReCalcStockByWarehouse");
            // The procedure gets the copied warehouse table, the LIKE-built goods table, goods
            // "A1" and an empty single warehouse number.
            Assert.Equal(new object[] { warehouseTable, IntoTable(like), "A1", "" }, new[] { "WarehouseTable", "GoodsTable", "Goods_No", "Warehouse_No" }.Select(proc.Value));
            var inserts = SentAll("s.DisplayIndex,b.S");
            // There is one size insert per size in the count of 2. Each insert is limited to the
            // listed warehouses, and they are filtered by goods pattern and colour.
            Assert.Equal(2, inserts.Count);
            Assert.Contains("EXISTS(SELECT 0 FROM [" + warehouseTable + "] WHERE Warehouse_No=b.Warehouse_No)", inserts[0].Text);
            Assert.Contains("AND b.Goods_No LIKE '%'+@Goods_No+'%' AND b.ColorID = @ColorID", inserts[0].Text);
            // The second size insert binds the user number as well.
            Assert.Equal("u1", inserts[1].Value("UserNo"));
            SentCommand price = Sent("p_GetPriceByRetail");
            // The price procedure here is given the literal goods table name Goods.
            Assert.Equal(new object[] { "C1", "Goods" }, new[] { "Customer_ID", "GoodsTable" }.Select(price.Value));
            Assert.Contains("LEFT JOIN [" + price.Value("DataTable") + "] p", Sent("HAVING SUM(a.Quantity)<>0").Text);
            // The canned quantity of 2 must come through unchanged.
            Assert.Equal(2, ds.Tables[0].Rows[0]["Quantity"]);
        }
    }
}
