/*
 * Tests the stock enquiry GetStockData, the interface query QueryStock, and the O2O usable-stock
 * methods for a KS customer. Conditions arrive as ID/DATA rows. A repeated ID, such as
 * M_W_Warehouse_No, lists several locations, and each location is copied into a generated scope
 * table. The tests follow those table names from their INTO clauses into the recalculation
 * procedures and the final result queries, and check which option flags switch parts of the path
 * on.
 */
using System;
using System.Data;
using System.Linq;
using SqlServerStandIn;
using Xunit;

namespace Torvoza.Fgs.DAL.Tests
{
    /// <summary>
    /// Stock enquiry by condition IDs, the interface stock query, O2O customer stock.
    /// </summary>
    public class StockEnquiryTests : StockTestBase
    {
        /// <summary>
        /// Takes flat ID, DATA pairs, so the count must be even. IDs may repeat.
        /// </summary>
        private static DataSet Conditions(params string[] idAndData)
        {
            DataTable table = Table("ID,DATA");
            for (int i = 0; i < idAndData.Length; i += 2) table.Rows.Add(idAndData[i], idAndData[i + 1]);
            return Set(table);
        }

        [Fact]
        public void Stock_enquiry_collects_the_given_warehouses_and_shop()
        {
            SizeCount(2);
            // This primes the final read of the global temp result table.
            StandInServer.AnswerTables("SELECT * FROM ##", Table("Mode,ItemID", "仓库", "W01"));

            DataSet ds = Stock.GetStockData(Conditions("__UserNo", "u1", "Goods_No", "A1", "M_W_Warehouse_No", "W01", "M_W_Warehouse_No", "W02", "M_C_Customer_ID", "C01"));

            // The warehouse scope table is made empty with SELECT TOP 0 … INTO and then filled
            // with one insert per listed warehouse.
            string warehouseScope = IntoTable(Sent("SELECT TOP 0 Warehouse_No INTO"));
            Assert.Equal(new object[] { "W01", "W02" }, SentAll("INSERT INTO [" + warehouseScope + "]").Select(c => c.Value("@Warehouse_No")));
            string shopScope = IntoTable(Sent("SELECT TOP 0 Customer_ID INTO"));
            Assert.Equal("C01", Sent("INSERT INTO [" + shopScope + "]").Value("@Customer_ID"));
            SentCommand goods = Sent("FROM Goods WHERE 1 = 1");
            // A goods number on its own is matched loosely, wrapped in % for LIKE.
            Assert.Equal("%A1%", goods.Value("@Goods_No"));
            SentCommand shops = Sent("p_ReCalcStockByCustomer");
            // The shop recalculation gets the shop scope and goods tables and runs from the
            // earliest datetime SQL Server accepts up to today.
            Assert.Equal(new object[] { shopScope, "C01", IntoTable(goods), "1753-01-01", Today },
                new[] { "CustomerTable", "Customer_ID", "GoodsTable", "StartDate", "EndDate" }.Select(shops.Value));
            SentCommand wares = Sent("p_ReCalcStockByWarehouse");
            // Warehouse_No carries the first listed warehouse. The full list is in WarehouseTable.
            Assert.Equal(new object[] { warehouseScope, "W01" }, new[] { "WarehouseTable", "Warehouse_No" }.Select(wares.Value));
            // Stock comes from the brands of the user's rights, then one row per size.
            Assert.Contains("INNER JOIN RightBrand rb", Sent("FROM " + wares.Value("DataTable") + " A").Text);
            // For this enquiry the test expects exactly two calls to the size procedure.
            Assert.Equal(2, SentAll("p_GetColDataFromSize").Count);
            SentCommand warehouseRows = Sent("SELECT '仓库'");
            // Prices come from the listed shop.
            Assert.Equal("C01", warehouseRows.Value("@PriceCustomer_ID"));
            Assert.Equal("仓库", ds.Tables[0].Rows[0]["Mode"]);
        }

        [Fact]
        public void Stock_enquiry_of_near_customers_shares_the_current_customers_group()
        {
            SizeCount(1);
            // A count of 1 from INFORMATION_SCHEMA makes the stock query group table count as
            // present.
            StandInServer.AnswerScalar("INFORMATION_SCHEMA.TABLES", 1);
            StandInServer.AnswerTables("FROM [CustomerStockQueryGroup]", Table("Customer_ID,StockQueryGroup", "CUR", "North"));
            StandInServer.AnswerScalar("FROM Options", "1");
            StandInServer.AnswerTables("SELECT * FROM ##", Table("Mode", "店铺"));

            Stock.GetStockData(Conditions("__UserNo", "u1", "IsCustomerOfNear", "1", "CurrentCustomer_ID", "CUR", "Goods_No", "A1", "ColorID", "01"));

            // The group lookup is keyed by the current customer.
            Assert.Equal("CUR", Sent("FROM [CustomerStockQueryGroup]").Value("@ID"));
            SentCommand near = Sent("SELECT DISTINCT A.Customer_ID");
            Assert.Contains("WHERE SG.Customer_ID = @Customer_ID", near.Text);
            Assert.Contains("FROM RightCust", near.Text);
            // Near customers are those in the current customer's group that the user may browse
            // through RightCust.
            Assert.Equal(new object[] { "CUR", "u1" }, new[] { "@Customer_ID", "@UserNo" }.Select(near.Value));
            SentCommand option = Sent("FROM Options");
            Assert.Equal("CustomerStockCheckCustomerBrowseRight", option.Value("@OptionName"));
            // The option is read on the same connection as the near-customer query.
            Assert.Equal(near.Connection, option.Connection);
            // The near-customer table becomes the shop scope of the recalculation.
            Assert.Equal(IntoTable(near), Sent("p_ReCalcStockByCustomer").Value("CustomerTable"));
            // Goods number and colour together match the goods number exactly.
            Assert.Equal("A1", Sent("FROM Goods WHERE 1 = 1").Value("@Goods_No"));
            Assert.Contains("AND Goods_No = @Goods_No", Sent("FROM Goods WHERE 1 = 1").Text);
            // Prices follow the current customer.
            Assert.Equal("CUR", Sent("vGoodsDpPrice C ON A.Goods_No = C.Goods_No AND C.Customer_ID = @PriceCustomer_ID").Value("@PriceCustomer_ID"));
        }

        [Fact]
        public void Stock_enquiry_of_an_unknown_barcode_gives_null()
        {
            SizeCount(1);
            // The barcode lookup returns no rows.
            StandInServer.AnswerTables("FROM Barcode", Table("Goods_No,ColorID,Long,Size"));

            Assert.Null(Stock.GetStockData(Conditions("Barcode", "BC9")));
            // The barcode lookup is the last command sent, so nothing follows an unknown barcode.
            Assert.Equal("BC9", StandInServer.Sent.Last().Value("@Barcode"));
        }

        [Fact]
        public void Stock_enquiry_flags_are_on_only_for_a_DATA_of_exactly_1()
        {
            string[] flags = { "ShowZeroStock", "ShowRetailPrice", "CalcUsableStockByWarehouse", "IsCustWareVertical", "IsVerticalSize", "IsDisplayWayStock" };
            // Each run resets the server so counts from an earlier run don't leak in. Every flag
            // gets the same DATA, and one warehouse is added.
            Func<string, bool[]> run = delegate (string data)
            {
                StandInServer.Reset();
                SizeCount(2);
                StandInServer.AnswerTables("SELECT DISTINCT Mode, ItemID, ItemName", Table("Mode,ItemID,ItemName", "店铺", "C01", "Shop", "仓库", "W01", "Ware"));
                StandInServer.AnswerTables("SELECT * FROM ##", Table("Goods_No", "G1"));
                Stock.GetStockData(Conditions(flags.SelectMany(f => new[] { f, data }).Concat(new[] { "M_W_Warehouse_No", "W01" }).ToArray()));
                // Each flag has a visible sign. ShowZeroStock drops the non-zero filter.
                // ShowRetailPrice calls the retail price procedure. CalcUsableStockByWarehouse
                // uses usable stock instead of the warehouse recalculation. IsCustWareVertical
                // adds a column per location. IsVerticalSize sums sizes instead of calling the
                // size procedure. IsDisplayWayStock adds the in-transit recalculation.
                return new[]
                {
                    SentAll("A.Quantity <> 0").Count == 0,
                    SentAll("p_GetCustomerGoodsRetailPrice").Count > 0,
                    SentAll("p_GetUsableStock").Count > 0 && StandInServer.Sent.All(c => c.Text != "p_ReCalcStockByWarehouse"),
                    SentAll("CAST(0 AS INT) AS [Cust#C01]").Count > 0,
                    SentAll("SUM(ISNULL(S2,0)) AS S2").Count > 0 && SentAll("p_GetColDataFromSize").Count == 0,
                    SentAll("p_ReCalcStockByWarehouseForWay").Count > 0
                };
            };

            // DATA "1" turns every flag on. The runs with "true" and "2" show that nothing else
            // does.
            Assert.Equal(new[] { true, true, true, true, true, true }, run("1"));
            // Usable stock keeps to the user's brands, and a pivot column sums its own kind of
            // location only.
            Assert.Contains("RightBrand rb ON G.Brand = rb.Brand", Sent("DELETE A FROM " + Sent("p_GetUsableStock").Value("@DataTable") + " A").Text);
            // Each location column is filled from rows matching both its ItemID and its Mode.
            SentCommand shopColumn = Sent("A.[Cust#C01] = B.Qty");
            Assert.Contains("WHERE ItemID = @ItemID AND Mode = @Mode", shopColumn.Text);
            Assert.Equal("店铺", shopColumn.Value("@Mode"));
            Assert.Equal(new[] { false, false, false, false, false, false }, run("true"));
            Assert.Equal(new[] { false, false, false, false, false, false }, run("2"));
        }

        [Fact]
        public void Interface_query_sums_usable_stock_of_the_listed_goods_warehouses_and_all_channels()
        {
            SizeCount(2);
            StandInServer.AnswerTables("可用库存$数量", Table("ItemType", "仓库"));
            // IDs are matched case-insensitively, and both m_g_goods_no and goods_no add goods, so
            // the goods list is G1, G2 and G3.
            DataTable conditions = Table("id,Data", "m_g_goods_no", "G1", "m_g_goods_no", "G2", "goods_no", "G3", "userno", "u1", "m_w_warehouse_no", "W01");

            DataSet ds = Stock.QueryStock(Set(conditions));

            string goodsTable = IntoTable(Sent("SELECT TOP 0 Goods_No"));
            Assert.Equal(new object[] { "G1", "G2", "G3" }, SentAll("INSERT INTO [" + goodsTable + "](Goods_No)").Select(c => c.Value("@Goods_No")));
            string warehouseTable = IntoTable(Sent("SELECT TOP 0 Warehouse_No"));
            SentCommand wares = SentAll("p_GetUsableStock").First();
            // Usable stock is taken per line, with @IsTotal 0.
            Assert.Equal(new object[] { warehouseTable, goodsTable, 0 }, new[] { "@WarehouseTable", "@GoodsTable", "@IsTotal" }.Select(wares.Value));
            // For channel stock the @CustomerTable parameter is the literal table name Customer.
            Assert.Equal("Customer", Sent("p_GetUsableStockByCustomer").Value("@CustomerTable"));
            Assert.Equal("u1", Sent("FROM RightWare WHERE UserNo = @UserNo").Value("@UserNo"));
            SentCommand result = Sent("可用库存$数量");
            // Each size gets its own column, and the total column adds every size column to 0.
            Assert.Contains(",ISNULL(A.S2,0) AS 可用库存$S2", result.Text);
            Assert.Contains(",(0+ISNULL(S1,0)+ISNULL(S2,0)) AS 可用库存$数量", result.Text);
            // The result query runs on the connection that built the usable stock.
            Assert.Equal(wares.Connection, result.Connection);
            Assert.Equal("Stock", ds.Tables[0].TableName);
        }

        [Fact]
        public void O2O_comparison_returns_lines_beyond_usable_stock_of_the_ordered_goods()
        {
            // This primes the comparison: G1 ordered 3 against 1 usable, so the line is returned.
            StandInServer.AnswerTables("HAVING SUM(A.SaleQt) > SUM(A.UsableStockQt)", Table("Goods_No,SaleQt,UsableStockQt", "G1", 3, 1));
            DataTable detail = Table("Goods_No,ColorID,Long,Size,Quantity", "G1", "01", "A", "M", 3, "G1", "02", "A", "L", 1);

            DataSet ds = Stock.CompareUsableStockByO2oKsCustomer("KS1", Set(detail));

            // The order copy's Size column, made from sizes M and L, also takes the stock rows' XL.
            Assert.Contains("[Size] NVARCHAR(450) NULL", Sent("CREATE TABLE").Text);
            // Distinct goods of the order are copied for the usable-stock call.
            string goodsTable = IntoTable(Sent("SELECT DISTINCT Goods_No INTO"));
            SentCommand usable = Sent("p_GetUsableStockByKSCustomer");
            // A KS customer's usable stock is read up to today for the copied goods, with no
            // single goods number.
            Assert.Equal(new object[] { "KS1", "", goodsTable, DateTime.Today }, new[] { "@KSCustomer_ID", "@Goods_No", "@GoodsTable", "@EndDate" }.Select(usable.Value));
            SentCommand rows = Sent("p_GetColDataFromSize");
            // The usable stock rows are passed to the size procedure as its row table.
            Assert.Equal(usable.Value("@DataTable"), rows.Value("@RowTable"));
            // The comparison reads the size procedure's column table.
            Assert.Contains("FROM [" + rows.Value("@ColTable") + "]", Sent("SELECT Goods_No, ColorID, Long, Size, 0, Quantity").Text);
            Assert.Equal(3, ds.Tables[0].Rows[0]["SaleQt"]);
        }

        [Fact]
        public void O2O_vertical_stock_finds_goods_by_barcode_or_fuzzy_number()
        {
            StandInServer.AnswerTables("FROM Barcode", Table("Goods_No,ColorID,Long,Size"));
            // An unknown barcode returns null before usable stock is read.
            Assert.Null(Stock.GetUsableVerticalStockByO2oKsCustomer("u1", "KS1", "BC9", "", "", "", "", null, DateTime.Today, false, false, false, false));
            Assert.Empty(SentAll("p_GetUsableStockByKSCustomer"));

            StandInServer.Reset();
            StandInServer.AnswerTables("a.Size GoodsSize", Table("goodsID,Quantity", "A12", 2));
            DateTime date = new DateTime(2026, 12, 1);
            DataSet ds = Stock.GetUsableVerticalStockByO2oKsCustomer("u1", "KS1", "", "A1", " 01 ", "", "", null, date, true, true, true, false);

            // The goods table is built together with its index, limited to the user's brands, and
            // matched loosely on goods number.
            SentCommand goods = Sent("CREATE NONCLUSTERED INDEX");
            Assert.Contains("INNER JOIN RightBrand rb", goods.Text);
            Assert.Contains("WHERE g.Goods_No LIKE @Goods_No", goods.Text);
            Assert.Equal("%A1%", goods.Value("@Goods_No"));
            SentCommand usable = Sent("p_GetUsableStockByKSCustomer");
            Assert.Equal(new object[] { "", IntoTable(goods), date }, new[] { "@Goods_No", "@GoodsTable", "@EndDate" }.Select(usable.Value));
            SentCommand rows = Sent("p_GetColDataFromSize");
            // The value is converted first, so the check holds whether the bit is sent as a bool
            // or a number.
            Assert.Equal((short)0, Convert.ToInt16(rows.Value("@IsDelNull")));
            SentCommand result = Sent("a.Size GoodsSize");
            Assert.Contains("FROM [" + rows.Value("@ColTable") + "] a", result.Text);
            // The price shown is the goods unit price.
            Assert.Contains("g.UnitPrice DpPrice", result.Text);
            Assert.Contains("AND a.ColorID = @ColorID", result.Text);
            Assert.Equal("01", result.Value("@ColorID"));
            Assert.Equal(2, ds.Tables[0].Rows[0]["Quantity"]);
        }
    }
}
