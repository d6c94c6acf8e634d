/*
 * Checks Stock's usable-stock, futures and size-assortment queries by registering canned
 * StandInServer answers, making one Stock call, and asserting on the recorded command texts,
 * parameters, command types and connections. UsableRows gives one article in two colours, with
 * size columns ahead of the key columns. Tests can then see the keys moved to the front and read
 * one size value back. Some tests also require every recorded command to share the procedure's
 * connection.
 */
using System.Data;
using System.Linq;
using SqlServerStandIn;
using Xunit;

namespace Torvoza.Fgs.DAL.Tests
{
    /// <summary>
    /// Usable warehouse stock, usable stock with unfinished futures, size-assortment stock.
    /// </summary>
    public class UsableStockTests : StockTestBase
    {
        private static DataTable UsableRows()
        {
            // G001 colour 01 has S1=5 and S2=3, and G001 colour 02 has S1=2 and S2=7, both with
            // length A and size class C1.
            return Table("S1,S2,Size_Class,Long,Color,ColorID,Goods_Name,Goods_No",
                5, 3, "C1", "A", "Black", "01", "T-shirt", "G001",
                2, 7, "C1", "A", "White", "02", "T-shirt", "G001");
        }

        [Fact]
        public void Single_size_reads_the_size_column_of_the_matching_row()
        {
            StandInServer.AnswerTables("SELECT * FROM ##", UsableRows());

            // Goods G001, colour 02 and length A select the second row, and its S2 column gives 7.
            Assert.Equal(7, Stock.GetUsableStock("W01", "G001", "02", "A", "S2"));

            SentCommand proc = Sent("p_GetUsableStock");
            Assert.Equal(CommandType.StoredProcedure, proc.CommandType);
            Assert.Equal("W01", proc.Value("@Warehouse_No"));
            Assert.Equal("G001", proc.Value("@Goods_No"));
            // When a single goods number is given, the goods table parameter is sent empty.
            Assert.Equal("", proc.Value("@GoodsTable"));
            // This five-argument form sends no @RegisterKey parameter.
            Assert.False(proc.Has("@RegisterKey"));
            // The procedure's table is read on the connection that made it.
            Assert.Contains("FROM [" + proc.Value("@DataTable") + "] a", Sent("SELECT a.*,g.Goods_Name").Text);
            // Every command, including the read of the output table, must use the connection that
            // ran the procedure.
            Assert.All(StandInServer.Sent, c => Assert.Equal(proc.Connection, c.Connection));

            // An article, colour and length that the result does not hold has no usable stock.
            Assert.Equal(0, Stock.GetUsableStock("W01", "G001", "09", "A", "S2"));
        }

        [Fact]
        public void Full_query_copies_the_lists_into_temp_tables_and_puts_the_keys_first()
        {
            StandInServer.AnswerTables("SELECT * FROM ##", UsableRows());
            DataSet goods = Set(Table("Code", "G001", "G002"));
            DataSet wares = Set(Table("Code", "W01", "W02"));

            // Both lists are given, together with seven document IDs: SO1, AO1, WL1, PR1, RK1, DL1
            // and RT1.
            DataSet ds = Stock.GetUsableStock("u1", "", wares, "", goods, "SO1", "AO1", "WL1", "PR1", "RK1", "DL1", "RT1");

            // Both caller lists are changed in place, with Code renamed to Goods_No and
            // Warehouse_No.
            Assert.Equal("Goods_No", goods.Tables[0].Columns[0].ColumnName);
            Assert.Equal("Warehouse_No", wares.Tables[0].Columns[0].ColumnName);
            SentCommand proc = Sent("p_GetUsableStock");
            string goodsTable = (string)proc.Value("@GoodsTable");
            string warehouseTable = (string)proc.Value("@WarehouseTable");
            // Each list row is inserted by its own command with its value in @P0, in list order.
            Assert.Equal(new object[] { "G001", "G002" }, SentAll("INSERT INTO [" + goodsTable + "]").Select(c => c.Value("@P0")));
            Assert.Equal(new object[] { "W01", "W02" }, SentAll("INSERT INTO [" + warehouseTable + "]").Select(c => c.Value("@P0")));
            // @SpID is always 0 in this call. RK1, the fifth ID, goes to @RegisterKey, which is
            // sent last, after DL1 and RT1.
            Assert.Equal(new object[] { "SO1", "AO1", 0, "WL1", "PR1", "DL1", "RT1", "RK1" },
                new[] { "@SortingID", "@ApplyOutID", "@SpID", "@WareLoadOutID", "@PuRenoticeID", "@DeliveryID", "@PuReturnID", "@RegisterKey" }.Select(proc.Value));
            Assert.Equal(new[] { "Goods_No", "Goods_Name", "ColorID", "Color", "Long" }, ColumnNames(ds.Tables[0]).Take(5));
        }

        [Fact]
        public void Shorter_overloads_pass_each_argument_to_its_own_parameter()
        {
            StandInServer.AnswerTables("SELECT * FROM ##", UsableRows());

            // The nine-argument form treats its last argument as the register key and sends
            // @PuRenoticeID empty.
            Stock.GetUsableStock("u1", "W01", null, "G001", null, "", "", "", "RK9");
            Assert.Equal("RK9", Sent("p_GetUsableStock").Value("@RegisterKey"));
            Assert.Equal("", Sent("p_GetUsableStock").Value("@PuRenoticeID"));

            StandInServer.Sent.Clear();
            // The ten-argument form inserts the PR9 argument before the register key.
            Stock.GetUsableStock("u1", "W01", null, "G001", null, "", "", "", "PR9", "RK9");
            Assert.Equal("PR9", Sent("p_GetUsableStock").Value("@PuRenoticeID"));
            Assert.Equal("RK9", Sent("p_GetUsableStock").Value("@RegisterKey"));
        }

        [Fact]
        public void Without_lists_a_user_with_partial_rights_gets_the_articles_and_warehouses_of_his_rights()
        {
            // The rows returned here do not matter; only the rights queries are checked.
            StandInServer.AnswerTables("SELECT * FROM ##", UsableRows());
            // RightWareEdit exists, and the user holds no '全部' row anywhere.
            StandInServer.AnswerScalar("INFORMATION_SCHEMA.TABLES", 1);

            // With no lists and no numbers, both the articles and the warehouses come from the
            // user's rights.
            Stock.GetUsableStock1("u1", "", null, "", null, "", "", "", "", "", "", "");

            SentCommand goods = Sent("SELECT DISTINCT g.Goods_No INTO");
            // Articles are limited by the user's RightBrand rows, with the user bound as @UserNo.
            Assert.Contains("INNER JOIN RightBrand rb", goods.Text);
            Assert.Equal("u1", goods.Value("@UserNo"));
            SentCommand wares = Sent("SELECT DISTINCT w.Warehouse_No INTO");
            Assert.Contains("INNER JOIN [RightWareEdit] rw", wares.Text);
            SentCommand proc = Sent("p_GetUsableStock");
            Assert.Equal(IntoTable(goods), proc.Value("@GoodsTable"));
            Assert.Equal(IntoTable(wares), proc.Value("@WarehouseTable"));
        }

        [Fact]
        public void Usable_stock_of_warehouse_and_goods_tables_runs_the_procedure_on_its_connection()
        {
            StandInServer.AnswerTables("SELECT * FROM ##", UsableRows());

            // With a warehouse table and no goods table, the literal Goods is sent as the goods
            // table.
            DataSet ds = Stock.GetUsableStock(Table("Warehouse_No", "W01", "W02"), null);

            SentCommand proc = Sent("p_GetUsableStock");
            Assert.Equal("Goods", proc.Value("@GoodsTable"));
            Assert.Equal(2, SentAll("INSERT INTO [" + proc.Value("@WarehouseTable") + "]").Count);
            // The table overload always sends @IsTotal as false in this call.
            Assert.Equal(false, proc.Value("@IsTotal"));
            Assert.Contains("FROM [" + proc.Value("@DataTable") + "] a", Sent("SELECT a.*,g.Goods_Name").Text);
            Assert.All(StandInServer.Sent, c => Assert.Equal(proc.Connection, c.Connection));
            // The key columns are still moved to the front here.
            Assert.Equal("Goods_No", ds.Tables[0].Columns[0].ColumnName);
        }

        [Fact]
        public void A_delivery_advice_adds_the_rows_of_its_document_type_and_a_missing_one_adds_none()
        {
            SizeCount(2);
            // The advice is answered with the ApplyOut type, so the sorting insert must draw from
            // ApplyOut and ApplyOutDetail.
            StandInServer.AnswerTables("FROM WMS_DeliveryAdvice", Table("Type", (int)SObjectType.ApplyOut));
            StandInServer.AnswerTables("GROUP BY A.Goods_No, G.Goods_Name", Table("S1,S2,Long,Color,ColorID,Goods_Name,Goods_No", 1, 2, "A", "Black", "01", "T", "G001"));

            // Warehouse W01, goods G001 with no list, and delivery advice DA1.
            DataSet ds = Stock.GetUsableStock("u1", "W01", "G001", null, "DA1", "");

            SentCommand insert = Sent("WMS_DeliveryAdviceSorting");
            Assert.Contains("FROM [ApplyOut] A", insert.Text);
            Assert.Contains("INNER JOIN [ApplyOutDetail] C ON B.[ApplyOutGoodsID] = C.[ApplyOutGoodsID]", insert.Text);
            // There are two size columns because the size count is 2.
            Assert.Contains("( Goods_No, ColorID, Long, S1, S2 )", insert.Text);
            Assert.Equal("DA1", insert.Value("@DeliveryAdviceID"));
            // The fourth space-separated word of the insert, once its trailing '(' is trimmed,
            // must be the procedure's output table.
            Assert.Equal(Sent("p_GetUsableStock").Value("@DataTable"), insert.Text.Split(' ')[3].TrimEnd('('));
            // Each size is summed with nulls counted as 0.
            Assert.Contains("SUM(ISNULL(S2,0)) As S2", Sent("GROUP BY A.Goods_No").Text);
            Assert.Equal("Goods_No", ds.Tables[0].Columns[0].ColumnName);

            // An advice with no row has type 0, which adds no document rows.
            StandInServer.Reset();
            SizeCount(2);
            // A Type column with no rows stands for an advice that is not found.
            StandInServer.AnswerTables("FROM WMS_DeliveryAdvice", Table("Type"));
            StandInServer.AnswerTables("GROUP BY A.Goods_No, G.Goods_Name", Table("Long,Color,ColorID,Goods_Name,Goods_No", "A", "Black", "01", "T", "G001"));
            Stock.GetUsableStock("u1", "W01", "G001", null, "DA2", "");
            Assert.Empty(SentAll("WMS_DeliveryAdviceSorting"));
        }

        [Fact]
        public void Futures_of_one_customer_are_joined_beside_usable_stock_when_the_option_is_on()
        {
            SizeCount(2);
            // The Options scalar answers "1", so the option is on and futures are limited to the
            // given customer.
            StandInServer.AnswerScalar("FROM Options", "1");
            StandInServer.AnswerTables("LTRIM(RTRIM(@Goods_No)) Goods_No", Table("Goods_No", "G001"));

            // Warehouse W01, customer C01, goods G001 and three document IDs, one of which, SO1,
            // is excluded from the futures.
            DataSet ds = Stock.GetUsableStockIncludeFuturesNotFinishTable("u1", "W01", "C01", "G001", "SO1", "AO1", "WL1");

            Assert.Equal("ShowACustomerFutures", Sent("FROM Options").Value("@OptionName"));
            SentCommand futures = Sent("FROM Orders A");
            Assert.Contains("B.Goods_No=@Goods_No AND A.Customer_ID=@Customer_ID", futures.Text);
            Assert.Contains("AND A.SortingID <>@SortingID", futures.Text);
            Assert.Equal("C01", futures.Value("@Customer_ID"));
            Assert.Equal("SO1", futures.Value("@SortingID"));
            // The futures temp table is the name that follows "S2 INTO", the last size column.
            string futuresTable = System.Text.RegularExpressions.Regex.Match(futures.Text, @"S2 INTO \[(##\w+)\]").Groups[1].Value;
            SentCommand result = Sent("LTRIM(RTRIM(@Goods_No)) Goods_No");
            // Usable stock is left-joined to the futures table, so articles without futures still
            // appear.
            Assert.Contains("FROM [" + Sent("p_GetUsableStock").Value("@DataTable") + "] a LEFT JOIN [" + futuresTable + "] b", result.Text);
            Assert.Contains("[当前店铺期货未完成$S2]", result.Text);
            // The total column adds each size, with nulls counted as 0, starting from 0.
            Assert.Contains("SUM(0+ISNULL(a.S1,0)+ISNULL(a.S2,0)) [可用库存$合计]", result.Text);
            Assert.Equal("G001", result.Value("@Goods_No"));
            Assert.Equal("G001", ds.Tables[0].Rows[0][0]);

            // With the option off, futures of every customer are counted.
            StandInServer.Reset();
            SizeCount(2);
            StandInServer.AnswerTables("LTRIM(RTRIM(@Goods_No)) Goods_No", Table("Goods_No", "G001"));
            // An empty sorting ID is passed on this call, and the options answer is gone after
            // Reset.
            Stock.GetUsableStockIncludeFuturesNotFinishTable("u1", "W01", "C01", "G001", "", "AO1", "WL1");
            Assert.DoesNotContain("Customer_ID=@Customer_ID", Sent("FROM Orders A").Text);
            // With the option off, the result uses a different set of futures column names.
            Assert.Contains("[期货未完成$S1]", Sent("LTRIM(RTRIM(@Goods_No)) Goods_No").Text);
        }

        [Fact]
        public void Size_assortment_stock_is_recalculated_into_a_table_named_PMStock()
        {
            // The result query is matched by its "SELECT A. *" text.
            StandInServer.AnswerTables("SELECT A. *", Table("Goods_No,Quantity", "G001", 3));

            // Warehouse W01, a start date and an end date, a two-row goods list, and the last flag
            // off.
            DataSet ds = Stock.ReCalcPMStockByWarehouse("W01", "2026-01-01", "2026-12-31", Set(Table("Goods_No", "G001", "G002")), false);

            SentCommand proc = Sent("p_ReCalcPMStockByWarehouse");
            Assert.Equal(CommandType.StoredProcedure, proc.CommandType);
            // The procedure runs as a stored procedure with the warehouse and both dates bound as
            // given.
            Assert.Equal(new object[] { "W01", "2026-01-01", "2026-12-31" }, new[] { "Warehouse_No", "StartDate", "EndDate" }.Select(proc.Value));
            Assert.Equal(2, SentAll("INSERT INTO [" + proc.Value("GoodsTable") + "]").Count);
            // The result is read from the procedure's output table.
            Assert.Contains("FROM [" + proc.Value("DataTable") + "]", Sent("SELECT A. *").Text);
            // The returned table is renamed to PMStock.
            Assert.Equal("PMStock", ds.Tables[0].TableName);
            Assert.Equal(3, ds.Tables[0].Rows[0]["Quantity"]);
        }

        [Fact]
        public void Size_assortment_usable_stock_puts_the_keys_first()
        {
            StandInServer.AnswerTables("SELECT a.*,g.Goods_Name,clr.Color,g.Size_Class", UsableRows());

            // A null goods list is sent as an empty GoodsTable next to the single goods number.
            DataSet ds = Stock.GetPmUsableStock("W01", "G001", null, "SO1", "AO1");

            SentCommand proc = Sent("p_GetPmUsableStock");
            Assert.Equal(new object[] { "W01", "G001", "", "SO1", "AO1" }, new[] { "Warehouse_No", "Goods_No", "GoodsTable", "SortingID", "ApplyOutID" }.Select(proc.Value));
            Assert.Contains("FROM [" + proc.Value("DataTable") + "] a", Sent("SELECT a.*,g.Goods_Name").Text);
            Assert.Equal("PMStock", ds.Tables[0].TableName);
            // The result is renamed PMStock, and its key columns are moved to the front.
            Assert.Equal(new[] { "Goods_No", "Goods_Name", "ColorID", "Color", "Long" }, ColumnNames(ds.Tables[0]).Take(5));
        }
    }
}
