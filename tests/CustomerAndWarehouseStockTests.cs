/*
 * Tests Stock's customer and warehouse stock queries and its two recalculation methods against
 * StandInServer. Each test registers answers by SQL text piece, calls Stock, and checks the
 * recorded commands. It checks which procedure ran, which parameters it got, and how dates and
 * table names were filled in. The temp table a recalculation procedure fills, given as its
 * DataTable, must be what the following query reads. Where asserted, that query must also run on
 * the same connection. Several tests make a second call after clearing the record, keeping or
 * dropping the registered answers, to cover another branch.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Regent.DB;
using SqlServerStandIn;
using Torvoza.Core;
using Xunit;

namespace Torvoza.Fgs.DAL.Tests
{
    /// <summary>
    /// Shop and customer stock, warehouse stock, stock recalculated into a temp table.
    /// </summary>
    public class CustomerAndWarehouseStockTests : StockTestBase
    {
        [Fact]
        public void Customer_stock_of_one_article_uses_the_customers_recalculation_type()
        {
            SizeCount(2);
            // The option comes back as "1 " with a trailing space, and the usable-stock procedure
            // is still the one run.
            StandInServer.AnswerScalar("FROM ChannelOptionsSet", "1 ");
            StandInServer.AnswerTables("A.Goods_No = @Goods_No", Table("Goods_No,Quantity", "G001", 5));

            DataSet ds = Stock.GetCustomerStock("C01", "G001", "CK1");

            SentCommand option = Sent("FROM ChannelOptionsSet");
            Assert.Equal("Cust_ReCalcStockType", option.Value("@OptionName"));
            Assert.Equal("C01", option.Value("@Customer_ID"));
            SentCommand recalc = Sent("p_GetUsableStockByCustomer");
            // Customer, article and check order go to the procedure, and its @DataTable is the
            // table the final query reads.
            Assert.Equal(new object[] { "C01", "G001", "CK1" }, new[] { "@Customer_ID", "@Goods_No", "@CheckOrderID" }.Select(recalc.Value));
            SentCommand query = Sent("A.Goods_No = @Goods_No");
            Assert.Contains("FROM " + recalc.Value("@DataTable") + " A", query.Text);
            // With two sizes each size column is summed, and Quantity is 0 plus both ISNULL sizes.
            Assert.Contains("SUM(ISNULL(A.S2,0)) AS S2", query.Text);
            Assert.Contains(", SUM(0+ISNULL(A.S1,0)+ISNULL(A.S2,0)) Quantity", query.Text);
            Assert.Equal(new object[] { "C01", "G001" }, new[] { "@Customer_ID", "@Goods_No" }.Select(query.Value));
            Assert.Equal(5, ds.Tables[0].Rows[0]["Quantity"]);
        }

        [Fact]
        public void Customer_stock_of_customer_and_goods_lists_filters_by_table_names()
        {
            SizeCount(1);
            StandInServer.AnswerTables("ct.Abbrev", Table("Customer_ID", "C01"));

            Stock.GetCustomerStock(Table("Customer_ID", "C01", "C02"), null);

            // The trailing space keeps this piece from matching p_ReCalcStockByCustomerForWay,
            // whose name starts the same.
            SentCommand recalc = Sent("p_ReCalcStockByCustomer ");
            string customerTable = (string)recalc.Value("@CustomerTable");
            // Two customer rows give two INSERTs into the created customer table. Null goods falls
            // back to the Goods table, and the start date to 1900-01-01.
            Assert.Equal(2, SentAll("INSERT INTO [" + customerTable + "]").Count);
            Assert.Equal("Goods", recalc.Value("@GoodsTable"));
            Assert.Equal("1900-01-01", recalc.Value("@StartDate"));
            SentCommand query = Sent("ct.Abbrev");
            // Both filters name their tables in the SQL text, so the query carries no parameters.
            Assert.Contains("EXISTS (SELECT 1 FROM Goods WHERE Goods_No = a.Goods_No)", query.Text);
            Assert.Contains("EXISTS (SELECT 1 FROM " + customerTable + " WHERE Customer_ID = a.Customer_ID)", query.Text);
            Assert.Empty(query.Parameters);

            // A caller's table name is used as given when no DataTable comes with it.
            StandInServer.Sent.Clear();
            // Sent.Clear empties only the record of commands; the answers registered above still
            // hold.
            Stock.GetCustomerStock(null, "##cust", null, "");
            Assert.Equal("##cust", Sent("p_ReCalcStockByCustomer ").Value("@CustomerTable"));
            Assert.Equal("Goods", Sent("p_ReCalcStockByCustomer ").Value("@GoodsTable"));
        }

        [Fact]
        public void Stock_of_one_channel_is_named_CustomerStock()
        {
            SizeCount(2);
            StandInServer.AnswerTables("RTRIM(LTRIM(A.Customer_ID)) AS Customer_ID", Table("Customer_ID", "C01"));

            DataSet ds = Stock.GetCustomerStock("C01");

            SentCommand recalc = Sent("p_ReCalcStockByCustomer");
            // This overload runs the recalculation as a stored procedure and sends no StartDate.
            Assert.Equal(CommandType.StoredProcedure, recalc.CommandType);
            Assert.False(recalc.Has("StartDate"));
            SentCommand query = Sent("RTRIM(LTRIM(A.Customer_ID))");
            Assert.Contains(", SUM(ISNULL(s2,0)) AS s2", query.Text);
            Assert.Contains("FROM " + recalc.Value("DataTable") + " A", query.Text);
            // Equal connection ids show the query ran on the connection that filled the
            // recalculated table.
            Assert.Equal(recalc.Connection, query.Connection);
            Assert.Equal("CustomerStock", ds.Tables[0].TableName);
        }

        [Fact]
        public void Customer_stock_by_user_limits_agents_to_their_channel_and_others_to_their_rights()
        {
            SizeCount(1);
            // The Users join answers the agent's channel lookup with C01 and C02.
            StandInServer.AnswerTables("INNER JOIN Users U", Table("Customer_ID", "C01", "C02"));
            StandInServer.AnswerTables("ct.Abbrev", Table("Customer_ID", "C01"));

            Stock.GetCustomerStockByUserNo("u1", true, "", Table("Goods_No", "G1", "G2"));

            Assert.Equal("u1", Sent("INNER JOIN Users U").Value("@UserNo"));
            SentCommand recalc = Sent("p_ReCalcStockByCustomer ");
            SentCommand query = Sent("ct.Abbrev");
            // The agent's customers and the goods list reach the query only as table names. With
            // one size, Quantity sums just S1.
            Assert.Contains("FROM " + recalc.Value("@CustomerTable") + " fc WHERE fc.Customer_ID = a.Customer_ID", query.Text);
            Assert.Contains("FROM " + recalc.Value("@GoodsTable") + " fg WHERE fg.Goods_No = a.Goods_No", query.Text);
            Assert.Contains(", SUM(0+ISNULL(a.S1,0)) AS Quantity", query.Text);
            Assert.Empty(query.Parameters);

            StandInServer.Sent.Clear();
            // A non-agent with one article code is filtered through the user's rights in the query
            // itself. @UserNo and @Goods_No go in as parameters, and CustomerTable is sent empty.
            Stock.GetCustomerStockByUserNo("u1", false, "G001", null);
            query = Sent("ct.Abbrev");
            Assert.Contains("rc.Customer_ID = '全部'", query.Text);
            Assert.Equal("u1", query.Value("@UserNo"));
            Assert.Equal("G001", query.Value("@Goods_No"));
            Assert.Equal("", Sent("p_ReCalcStockByCustomer ").Value("@CustomerTable"));
        }

        [Fact]
        public void Customer_stock_beside_stock_in_transit_joins_both_recalculations()
        {
            SizeCount(2);
            StandInServer.AnswerTables("[在途库存$合计]", Table("Goods_No", "G1"));

            DataSet ds = Stock.GetCustomerStockAndStockForWay("C01", Table("Goods_No", "G1", "G2"));

            SentCommand recalc = Sent("p_ReCalcStockByCustomer ");
            SentCommand way = Sent("p_ReCalcStockByCustomerForWay");
            // The in-transit procedure gets the stock recalculation's goods table, dates
            // 1900-01-01 to Today, and IsTotal true.
            Assert.Equal(new object[] { "C01", recalc.Value("@GoodsTable"), "1900-01-01", Today, true },
                new[] { "Customer_ID", "GoodsTable", "StartDate", "EndDate", "IsTotal" }.Select(way.Value));
            SentCommand query = Sent("[在途库存$合计]");
            // The stock table is left-joined to the in-transit table, whose size sums are labelled
            // as in [在途库存$S2].
            Assert.Contains("FROM [" + recalc.Value("@DataTable") + "] a LEFT JOIN [" + way.Value("DataTable") + "] b", query.Text);
            Assert.Contains(",SUM(b.S2) [在途库存$S2]", query.Text);
            Assert.Equal(way.Connection, query.Connection);
            Assert.Equal("G1", ds.Tables[0].Rows[0][0]);
        }

        [Fact]
        public void Customer_stock_as_a_decimal_comes_from_the_chosen_source()
        {
            // With source "2" the value is read from the output @count of
            // pn_GetCustomerStockByGoods.
            StandInServer.AnswerOutput("pn_GetCustomerStockByGoods", "@count", 12.5m);
            Assert.Equal(12.5m, Stock.GetCustomerStockByGoodsExByDecimal("C01", "G1", "01", "A", "S2", "2"));
            Assert.Equal("S2", Sent("pn_GetCustomerStockByGoods").Value("@sizeColumn"));

            // The procedure leaves @count NULL: the count stays 0.
            StandInServer.Reset();
            Assert.Equal(0m, Stock.GetCustomerStockByGoodsExByDecimal("C01", "G1", "01", "A", "S2", "2"));

            // Usable stock: the size column goes into the query quoted.
            StandInServer.Reset();
            StandInServer.AnswerScalar("FROM ChannelOptionsSet", "1");
            // Option "1" picks usable stock, and the sum is read back through the output @p1.
            StandInServer.AnswerOutput("SELECT @p1=SUM", "@p1", 4m);
            // The size column S]2 is bracket-quoted with its ] doubled, giving [S]]2]. The ids
            // travel as @p2 to @p5.
            Assert.Equal(4m, Stock.GetCustomerStockByGoodsExByDecimal("C01", "G1", "01", "A", "S]2", "1"));
            SentCommand query = Sent("SELECT @p1=SUM");
            Assert.Contains("SUM([S]]2]) FROM [" + Sent("p_GetUsableStockByCustomer").Value("@DataTable") + "] A", query.Text);
            Assert.Equal(new object[] { "C01", "G1", "01", "A" }, new[] { "@p2", "@p3", "@p4", "@p5" }.Select(query.Value));

            // Current stock, and no rows: the NULL sum counts as 0.
            StandInServer.Reset();
            // After Reset no option answer exists, and the query reads cstock. @p1 comes back
            // DBNull, which gives 0.
            Assert.Equal(0m, Stock.GetCustomerStockByGoodsExByDecimal("C01", "G1", "01", "A", "S2", "1"));
            Assert.Contains("FROM cstock a", Sent("SELECT @p1=SUM").Text);
        }

        [Fact]
        public void Warehouse_stock_of_a_goods_list_is_recalculated_up_to_today()
        {
            SizeCount(2);
            StandInServer.AnswerTables("ORDER BY A.Goods_No,A.ColorID,A.Long", Table("Goods_No,Quantity", "G1", 3));

            DataSet ds = Stock.GetWarehouseStock("W01", Table("Goods_No", "G1", "G2"));

            SentCommand recalc = Sent("p_ReCalcStockByWarehouse");
            // Names without @ match, since SentCommand strips a leading @ from both names and
            // ignores case.
            Assert.Equal("W01", recalc.Value("Warehouse_No"));
            Assert.Equal(2, SentAll("INSERT INTO [" + recalc.Value("GoodsTable") + "]").Count);
            // A single warehouse goes in as Warehouse_No with no WarehouseTable. No StartDate is
            // sent, and EndDate is Today.
            Assert.False(recalc.Has("WarehouseTable"));
            Assert.False(recalc.Has("StartDate"));
            Assert.Equal(Today, recalc.Value("EndDate"));
            SentCommand query = Sent("ORDER BY A.Goods_No");
            Assert.Contains("FROM [" + recalc.Value("DataTable") + "] A", query.Text);
            Assert.Contains(",SUM(0+ISNULL(A.S1,0)+ISNULL(A.S2,0)) Quantity", query.Text);
            Assert.Equal(3, ds.Tables[0].Rows[0]["Quantity"]);

            // Many warehouses, every article.
            StandInServer.Sent.Clear();
            // Null goods falls back to the Goods table, and the two warehouse rows give two
            // INSERTs into the WarehouseTable.
            Stock.GetWarehouseStock(Table("Warehouse_No", "W01", "W02"), null);
            recalc = Sent("p_ReCalcStockByWarehouse");
            Assert.Equal("Goods", recalc.Value("GoodsTable"));
            Assert.Equal(2, SentAll("INSERT INTO [" + recalc.Value("WarehouseTable") + "]").Count);
            Assert.Contains("SELECT A.Warehouse_No", Sent("ORDER BY A.Goods_No").Text);
        }

        [Fact]
        public void Warehouse_stock_by_user_limits_agents_to_the_warehouses_of_their_channel()
        {
            SizeCount(1);
            StandInServer.AnswerTables("INNER JOIN Users U", Table("Customer_ID", "C01"));
            StandInServer.AnswerTables("w.Warehouse_Na", Table("Warehouse_No", "W01"));

            // For an agent the warehouses come from the rights select into a table, with fixed
            // dates 1900-01-01 and 2100-01-01. The empty article code adds no @Goods_No.
            Stock.GetWarehouseStockByUserNo("u1", true, "", Table("Goods_No", "G1", "G2"));

            SentCommand rights = Sent("SELECT Warehouse_No INTO");
            Assert.Equal("u1", rights.Value("@UserNo"));
            SentCommand recalc = Sent("p_ReCalcStockByWarehouse ");
            Assert.Equal(IntoTable(rights), recalc.Value("@WarehouseTable"));
            Assert.Equal("1900-01-01", recalc.Value("@StartDate"));
            Assert.Equal("2100-01-01", recalc.Value("@EndDate"));
            SentCommand query = Sent("w.Warehouse_Na");
            Assert.Contains("WHERE fc.Customer_ID = w.ChannelID", query.Text);
            Assert.Equal("u1", query.Value("@UserNo"));
            Assert.False(query.Has("@Goods_No"));
        }

        [Fact]
        public void Warehouse_stock_without_zero_totals_keeps_negative_ones()
        {
            SizeCount(2);
            StandInServer.AnswerTables("B.Goods_Name", Table("Goods_No,Quantity", "G1", -1));

            // The HAVING clause drops only zero totals, so the row with -1 survives.
            DataSet ds = Stock.GetWarehouseStockByNoZero("W01");

            Assert.Equal("W01", Sent("p_ReCalcStockByWarehouse").Value("Warehouse_No"));
            SentCommand query = Sent("B.Goods_Name");
            Assert.Contains("HAVING SUM(0+ISNULL(A.S1,0)+ISNULL(A.S2,0)) <> 0", query.Text);
            Assert.Equal("W01", query.Value("Warehouse_No"));
            Assert.Equal(Sent("p_ReCalcStockByWarehouse").Connection, query.Connection);
            Assert.Equal(-1, ds.Tables[0].Rows[0]["Quantity"]);
        }

        [Fact]
        public void Warehouse_recalculation_leaves_open_dates_to_the_procedure_or_widens_them()
        {
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                // The Database overload sends neither date for MinValue and MaxValue, and an empty
                // warehouse table adds no WarehouseTable.
                string table = Stock.ReCalcStockByWarehouse(db, conn, "", "W01", "", "G1", DateTime.MinValue, DateTime.MaxValue);
                SentCommand sent = StandInServer.Sent.Last();
                Assert.Equal(table, sent.Value("DataTable"));
                Assert.False(sent.Has("StartDate") || sent.Has("EndDate") || sent.Has("WarehouseTable"));

                // Given dates are sent as yyyy-MM-dd strings, here 2026-01-02 and 2026-03-04, with
                // ##w, under a transaction begun on the same connection.
                Stock.ReCalcStockByWarehouse(db, conn, conn.BeginTransaction(), "##w", "", "", "", new DateTime(2026, 1, 2), new DateTime(2026, 3, 4));
                sent = StandInServer.Sent.Last();
                Assert.Equal(new object[] { "##w", "2026-01-02", "2026-03-04" }, new[] { "WarehouseTable", "StartDate", "EndDate" }.Select(sent.Value));
            }

            DataAccess da = new DataAccess();
            da.ManualConnection = true;
            // The DataAccess overload widens MinValue to 1900-01-01 instead of leaving the start
            // date out.
            string daTable = Stock.ReCalcStockByWarehouse(da, "", "W01", "", "", DateTime.MinValue, new DateTime(2026, 5, 6));
            SentCommand text = StandInServer.Sent.Last();
            Assert.Equal(new object[] { daTable, "1900-01-01", "2026-05-06" }, new[] { "@DataTable", "@StartDate", "@EndDate" }.Select(text.Value));
        }

        [Fact]
        public void Customer_recalculation_switches_procedure_by_the_customers_option()
        {
            StandInServer.AnswerScalar("FROM ChannelOptionsSet", "1");
            DataAccess da = new DataAccess();
            da.ManualConnection = true;

            // With no customer table and option "1", p_GetUsableStockByCustomer gets the data
            // table, customer, article and all five document ids.
            string table = Stock.ReCalcStockByCustomer(da, "", "C01", "", "G1", DateTime.MinValue, DateTime.MinValue, "RN1", "SA1", "ST1", "DR1", "CK1");

            SentCommand usable = Sent("p_GetUsableStockByCustomer");
            Assert.Equal(new object[] { table, "C01", "G1", "RN1", "SA1", "ST1", "DR1", "CK1" },
                new[] { "@DataTable", "@Customer_ID", "@Goods_No", "@RenoticeID", "@ShopApplyOutID", "@ShopToutID", "@DealeReturnID", "@CheckOrderID" }.Select(usable.Value));

            // With a customer table the option is not read and stock is recalculated by date.
            StandInServer.Sent.Clear();
            // A customer table skips the option lookup and uses the dated recalculation, without
            // the document ids.
            Stock.ReCalcStockByCustomer(da, "##c", "C01", "", "", DateTime.MinValue, new DateTime(2026, 2, 3));
            Assert.Empty(SentAll("ChannelOptionsSet"));
            SentCommand recalc = Sent("p_ReCalcStockByCustomer ");
            Assert.Equal(new object[] { "##c", "1900-01-01", "2026-02-03" }, new[] { "@CustomerTable", "@StartDate", "@EndDate" }.Select(recalc.Value));
            Assert.False(recalc.Has("@RenoticeID"));

            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                // Here MinValue drops StartDate while MaxValue is sent as 9999-12-31. The
                // warehouse Database overload drops both.
                Stock.ReCalcStockByCustomer(db, conn, "", "C01", "", "", DateTime.MinValue, DateTime.MaxValue);
                SentCommand proc = StandInServer.Sent.Last();
                Assert.Equal(CommandType.StoredProcedure, proc.CommandType);
                Assert.False(proc.Has("StartDate"));
                Assert.Equal("9999-12-31", proc.Value("EndDate"));
            }
        }
    }
}
