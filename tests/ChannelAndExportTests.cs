/*
 * Tests Stock's all-brand right check, channel stock and barcode export methods against
 * StandInServer. Each test registers answers keyed by a piece of SQL text, calls one Stock method,
 * then finds the commands it sent by text pieces and checks their parameters. Temp-table names are
 * never fixed in advance. Each is read from one sent command, either its INTO target or a
 * procedure's table parameter, and then looked for in a later command. This checks how data passes
 * from the goods and rights lists through the recalculation procedures to the final select.
 */
using System.Data;
using System.Linq;
using SqlServerStandIn;
using Xunit;

namespace Torvoza.Fgs.DAL.Tests
{
    /// <summary>
    /// The all-brand right, channel stock, barcode stock exports.
    /// </summary>
    public class ChannelAndExportTests : StockTestBase
    {
        [Fact]
        public void All_brand_right_is_read_from_the_edit_table_when_asked_and_present()
        {
            string table;
            // No answer is registered yet, so the check gives false and names RightBrand, the
            // table used when the edit table is not asked for.
            Assert.False(Stock.ExistsAllRightForBrand("u1", false, out table));
            Assert.Equal("RightBrand", table);
            SentCommand check = Sent("IF EXISTS");
            // Select(check.Value) maps each name to its recorded value. Value throws
            // KeyNotFoundException for a name the command lacks, so this also proves both
            // parameters were sent.
            Assert.Equal(new object[] { "u1", "全部" }, new[] { "@UserNo", "@All" }.Select(check.Value));

            // The scalar 1 answers the table-existence lookup, and @Exists=1 answers the query on
            // RightBrandEdit. StandInServer writes a registered output into every non-input
            // parameter of that name, and DBNull into those with none.
            StandInServer.AnswerScalar("INFORMATION_SCHEMA.TABLES", 1);
            StandInServer.AnswerOutput("FROM RightBrandEdit", "@Exists", 1);
            Assert.True(Stock.ExistsAllRightForBrand("u1", true, out table));
            Assert.Equal("RightBrandEdit", table);
            // The edit table's name reaches the INFORMATION_SCHEMA lookup as @TableName.
            Assert.Equal("RightBrandEdit", Sent("INFORMATION_SCHEMA.TABLES").Value("@TableName"));
        }

        [Fact]
        public void Channel_stock_of_a_barcode_is_filtered_to_its_size()
        {
            SizeCount(2);
            // This answer is the barcode's row, so its Size M becomes the size filter below. The
            // two tables answering the summing query come back as two result sets, which is why ds
            // holds two tables.
            StandInServer.AnswerTables("SELECT * FROM ##", Table("Goods_No,ColorID,Long,Size", "G1", "01", "A", "M"));
            StandInServer.AnswerTables("Sum(quantity) quantity", Table("sysid", "W01"), Table("Goods_no", "G1"));

            DataSet ds = Stock.GetWarehouseChannelStock("", "", "", Table("Goods_No", "G1", "G2"), null, null, "BC1");

            // The barcode lookup's INTO target is the table that the final filter's EXISTS reads.
            // BarCode matches its parameter because a leading @ is stripped from both names before
            // comparing.
            string barcodeTable = IntoTable(Sent("SELECT TOP 1 *"));
            Assert.Equal("BC1", Sent("SELECT TOP 1 *").Value("BarCode"));
            SentCommand shops = Sent("p_ReCalcStockByCustomer ");
            SentCommand wares = Sent("p_ReCalcStockByWarehouse");
            // Customer and warehouse recalculations share one goods table, read here from the
            // customer one's @GoodsTable. The warehouse one's EndDate is Today.
            Assert.Equal(new object[] { "Customer", shops.Value("@GoodsTable") }, new[] { "@CustomerTable", "@GoodsTable" }.Select(shops.Value));
            Assert.Equal(new object[] { "Warehouse", shops.Value("@GoodsTable"), Today }, new[] { "WarehouseTable", "GoodsTable", "EndDate" }.Select(wares.Value));
            SentCommand both = Sent("select '渠道' systype");
            Assert.Contains("from " + shops.Value("@DataTable") + " a", both.Text);
            // With two sizes the SQL names S1 and S2 and sums them as
            // 0+ISNULL(A.S1,0)+ISNULL(A.S2,0). The where clause keeps a row when any size is
            // non-zero.
            Assert.Contains(",S1,S2, SUM(0+ISNULL(A.S1,0)+ISNULL(A.S2,0)) sumQua", both.Text);
            Assert.Contains("where (1=0 OR IsNull(S1,0)<>0  OR IsNull(S2,0)<>0 )", both.Text);
            SentCommand rows = Sent("p_GetColDataFromSize");
            // The combined select's INTO target goes to p_GetColDataFromSize as @RowTable. That
            // procedure's @ColTable is what the size filter reads.
            Assert.Equal(IntoTable(both), rows.Value("@RowTable"));
            SentCommand filtered = Sent(" select * into ");
            Assert.Contains("from " + rows.Value("@ColTable") + "  A  WHERE 1=1  AND size=@size  AND EXISTS(SELECT 1 FROM [" + barcodeTable + "]", filtered.Text);
            Assert.Equal("M", filtered.Value("size"));
            Assert.Equal(2, ds.Tables.Count);

            // An unknown barcode leaves a size that no row has.
            StandInServer.Reset();
            // Reset drops the registered answers as well as the sent commands, so the size count
            // is set again and an empty barcode table is answered.
            SizeCount(2);
            StandInServer.AnswerTables("SELECT * FROM ##", Table("Goods_No,ColorID,Long,Size"));
            Stock.GetWarehouseChannelStock("", "", "", null, null, null, "BC9");
            Assert.Equal("Regent", Sent(" select * into ").Value("size"));
        }

        [Fact]
        public void Channel_usable_stock_indexes_the_caller_tables_and_keeps_rows_with_stock()
        {
            SizeCount(2);
            StandInServer.AnswerTables("Sum(sumQua) quantity", Table("sysid", "W01"), Table("Goods_no", "G1"));

            DataSet ds = Stock.GetWarehouseChannelUsableStock("", "", "01", Table("Goods_No", "G1", "G2"), Table("Warehouse_No", "W01"), null);

            // The piece also matches p_GetUsableStockByCustomer, so several commands can hold it.
            // The last is taken, and Value throws if it lacks either table parameter.
            SentCommand warehouses = SentAll("p_GetUsableStock").Last();
            string goodsTable = (string)warehouses.Value("@GoodsTable");
            string warehouseTable = (string)warehouses.Value("@WarehouseTable");
            // Exactly these two index commands must be sent, in this order: the goods table on
            // Goods_No, then the warehouse table on Warehouse_No.
            Assert.Equal(new[] { "CREATE NONCLUSTERED INDEX [IX_" + goodsTable + "] ON [" + goodsTable + "]([Goods_No])",
                "CREATE NONCLUSTERED INDEX [IX_" + warehouseTable + "] ON [" + warehouseTable + "]([Warehouse_No])" },
                SentAll("CREATE NONCLUSTERED INDEX").Select(c => c.Text));
            SentCommand shops = Sent("p_GetUsableStockByCustomer");
            // The customer procedure reuses the goods table of the warehouse one, and its
            // DataTable feeds the combined select.
            Assert.Equal(new object[] { "Customer", goodsTable }, new[] { "CustomerTable", "GoodsTable" }.Select(shops.Value));
            Assert.Contains("from " + shops.Value("DataTable") + " a", Sent("select '渠道' systype").Text);
            SentCommand filtered = Sent(" select * ,S1+S2+0 AS sumQua into ");
            // Rows are kept for colour 01 and a non-zero two-size total; here ds's second result
            // set holds G1.
            Assert.Contains("WHERE 1=1  AND ColorID=@colourId  and S1+S2+0 !=0", filtered.Text);
            Assert.Equal("01", filtered.Value("colourId"));
            Assert.Equal("G1", ds.Tables[1].Rows[0][0]);
        }

        [Fact]
        public void Warehouse_barcode_export_sums_sizes_of_the_users_warehouses()
        {
            SizeCount(2);
            // This answers the final select; its row, with Quantity 3, is what ds returns.
            StandInServer.AnswerTables("CAST(0 AS bit) AS [Select]", Table("Select,Goods_No,Quantity", false, "G1", 3));
            DataSet wares = Set(Table("Code", "W01", "W02"));
            DataSet goods = Set(Table("Code", "G1"));

            DataSet ds = Stock.GetWarehouseStockForBarcodeExport("u1", goods, wares, "C1");

            Assert.Equal("C1", Sent("SELECT DpPriceFieldName").Value("@Customer_ID"));
            // The caller's goods DataSet is changed in place: its Code column is renamed Goods_No.
            Assert.Equal("Goods_No", goods.Tables[0].Columns[0].ColumnName);
            // The warehouse list comes from the user's RightWare rows, and its INTO target becomes
            // the recalculation's WarehouseTable.
            SentCommand rights = Sent("SELECT a.Warehouse_No INTO");
            Assert.Contains("FROM RightWare WHERE UserNo=@UserNo", rights.Text);
            Assert.Equal("u1", rights.Value("UserNo"));
            SentCommand recalc = Sent("p_ReCalcStockByWarehouse");
            Assert.Equal(IntoTable(rights), recalc.Value("WarehouseTable"));
            // The single code G1 gives one INSERT. The recalculated table is read by two commands.
            // HAVING SUM(a.Quantity)>=1 keeps only totals of at least one.
            Assert.Single(SentAll("INSERT INTO [" + recalc.Value("GoodsTable") + "]"));
            Assert.Equal(2, SentAll("FROM [" + recalc.Value("DataTable") + "] a").Count);
            Assert.Equal(new object[] { "C1", recalc.Value("GoodsTable") }, new[] { "Customer_ID", "GoodsTable" }.Select(Sent("p_GetPriceByRetail").Value));
            Assert.Contains("HAVING SUM(a.Quantity)>=1", Sent("CAST(0 AS bit) AS [Select]").Text);
            Assert.Equal(3, ds.Tables[0].Rows[0]["Quantity"]);
        }

        [Fact]
        public void Customer_barcode_export_takes_shops_and_goods_from_the_users_rights()
        {
            SizeCount(1);
            StandInServer.AnswerTables("CAST(0 AS bit) AS [Select]", Table("Goods_No", "G1"));

            // With null shops and goods, both lists are taken from the user's RightCust and
            // RightBrand rows.
            Stock.GetCustomerStockForBarcodeExport("u1", null, null, "C1");

            SentCommand shops = Sent("SELECT Customer_Id INTO");
            SentCommand goods = Sent("SELECT Goods_No INTO");
            Assert.Contains("FROM RightCust WHERE UserNo=@UserNo", shops.Text);
            Assert.Contains("FROM RightBrand WHERE UserNo=@UserNo", goods.Text);
            SentCommand recalc = Sent("p_ReCalcStockByCustomer");
            // The INTO targets of both rights selects become the customer recalculation's tables,
            // with EndDate Today.
            Assert.Equal(new object[] { IntoTable(shops), IntoTable(goods), Today }, new[] { "CustomerTable", "GoodsTable", "EndDate" }.Select(recalc.Value));
            SentCommand unpivot = Sent("SizeIndex,Customer_Id,Goods_No");
            Assert.Contains("FROM [" + recalc.Value("DataTable") + "] a", unpivot.Text);
            // Split('[', ']')[1] is the first bracketed name in the unpivoting command. The final
            // select must read from that table, chaining recalculation, unpivot and result.
            Assert.Contains("FROM [" + unpivot.Text.Split('[', ']')[1] + "] a", Sent("CAST(0 AS bit) AS [Select]").Text);
        }

        [Fact]
        public void Barcode_detail_export_selects_the_asked_fields_picture1_included()
        {
            SizeCount(2);
            StandInServer.AnswerTables("GROUP BY  Goods_No, Picture", Table("Goods_No,Picture,Quantity", "G1", "g1.jpg", 3));
            DataSet data = new DataSet();
            // Field names are matched whatever their case. PICTURE1 comes out as Picture, quantity
            // as SUM(Quantity), and the GROUP BY ends with just Goods_No and Picture.
            DataTable fields = Table("Field", "Goods_No", "PICTURE1", "quantity", "nothing");
            fields.TableName = "OutItem";
            DataTable stock = Table("Goods_No,ColorID,Long,Size,Quantity", "G1", "01", "A", "M", 3);
            stock.TableName = "Stock";
            data.Tables.Add(fields);
            data.Tables.Add(stock);

            DataSet ds = Stock.ExportStockBarCodeDetail(data, "u1", "C1");

            SentCommand all = Sent("CAST(0 AS Numeric(18,2)) As CustomerDpPrice");
            SentCommand result = Sent("GROUP BY  Goods_No, Picture");
            Assert.Contains(" SELECT  Goods_No, Picture, SUM(Quantity) As Quantity", result.Text);
            Assert.EndsWith("GROUP BY  Goods_No, Picture", result.Text.TrimEnd());
            Assert.Contains("FROM [" + IntoTable(all) + "]", result.Text);
            // Retail prices for C1 are fetched over a distinct goods table, and that procedure's
            // DataTable is joined in to set CustomerDpPrice.
            string goodsTable = IntoTable(Sent("SELECT DISTINCT Goods_No INTO"));
            SentCommand price = Sent("p_GetPriceByRetail");
            Assert.Equal(new object[] { "C1", goodsTable }, new[] { "Customer_ID", "GoodsTable" }.Select(price.Value));
            Assert.Contains("INNER JOIN [" + price.Value("DataTable") + "] B", Sent("SET CustomerDpPrice").Text);
            Assert.Equal("g1.jpg", ds.Tables[0].Rows[0]["Picture"]);
        }
    }
}
