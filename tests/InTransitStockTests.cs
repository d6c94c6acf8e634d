using System;
using System.Data;
using System.Linq;
using SqlServerStandIn;
using Xunit;

namespace Torvoza.Fgs.DAL.Tests
{
    /// <summary>
    /// In-transit stock snapshots, in-transit bills, negative shop stock.
    /// </summary>
    public class InTransitStockTests : StockTestBase
    {
        /// <summary>
        /// A procedure by its name, a SQL statement as "SQL".
        /// </summary>
        private static string Step(SentCommand sent)
        {
            // Stored procedures keep their names but all ad hoc SQL collapses to one label, so a
            // sequence check stays fixed even though generated table names change on every run.
            return sent.CommandType == CommandType.StoredProcedure ? sent.Text : "SQL";
        }

        [Fact]
        public void Warehouse_snapshot_is_rebuilt_published_and_its_work_table_dropped()
        {
            // Two sizes, so the summing insert covers S1 and S2 only, as the later checks on its
            // text expect.
            SizeCount(2);
            // The name lookup returns the snapshot table through its output parameter StockTable,
            // and the summing insert and p_AddArticle must both use that name.
            StandInServer.AnswerOutput("p_GetHStockTableNameByWarehouseForWay", "StockTable", "HStockForWay_W01");
            DateTime date = new DateTime(2026, 12, 1);

            Stock.ReCalcAndSaveHStockByWarehouseForWay("W01", date);

            // The expected order is: look up the name, recalculate into work tables, delete the
            // day's old snapshot, create the table, insert the header and the bill detail, sum
            // into the snapshot with plain SQL, publish it, and drop the work table. Commands
            // whose text mentions DictSize are left out of this comparison.
            Assert.Equal(new[] { "p_GetHStockTableNameByWarehouseForWay", "p_ReCalcStockByWarehouseForWay", "p_DeleteHStockByWarehouseForWay",
                "p_CreateHStockTableByWarehouseForWay", "p_InsertHStockByWarehouseForWay", "p_InsertHStockByWarehouseDetailForWay",
                "SQL", "p_AddArticle", "p_DropTable" },
                StandInServer.Sent.Where(c => !c.Text.Contains("DictSize")).Select(Step));
            SentCommand recalc = Sent("p_ReCalcStockByWarehouseForWay");
            // The recalculation covers everything from a fixed early start up to the snapshot day,
            // with IsTotal true, and the dates are sent as yyyy-MM-dd strings.
            Assert.Equal(new object[] { "W01", "1900-01-01", "2026-12-01", true }, new[] { "Warehouse_No", "StartDate", "EndDate", "IsTotal" }.Select(recalc.Value));
            // The bill-detail insert must read the same bill work table that the recalculation
            // filled, or the saved detail would not match the totals.
            Assert.Equal(recalc.Value("BillDataTable"), Sent("p_InsertHStockByWarehouseDetailForWay").Value("BillTable"));
            Assert.Equal("2026-12-01", Sent("p_DeleteHStockByWarehouseForWay").Value("StockDate"));
            SentCommand sum = Sent("INSERT INTO [HStockForWay_W01]");
            Assert.Contains("(Goods_No, Grade, ColorID, Long,S1,S2)", sum.Text);
            Assert.Contains("SUM(ISNULL(S2,0)) AS S2", sum.Text);
            // The sum reads the recalculation's DataTable, so that work table must still exist at
            // this point. The drop comes after it.
            Assert.Contains("FROM [" + recalc.Value("DataTable") + "]", sum.Text);
            // The publish step names the snapshot table and asks for a version update.
            Assert.Equal(new object[] { "HStockForWay_W01", true }, new[] { "Article", "UpdateVersion" }.Select(Sent("p_AddArticle").Value));
            // Only the recalculation's work table is dropped. The snapshot itself stays.
            Assert.Equal(recalc.Value("DataTable"), Sent("p_DropTable").Value("TableName"));
        }

        [Fact]
        public void Customer_snapshot_saves_its_bill_detail_and_publishes_after_the_drop()
        {
            SizeCount(1);
            StandInServer.AnswerOutput("p_GetHStockTableNameByCustomerForWay", "StockTable", "HCStockForWay_C01");

            Stock.ReCalcAndSaveHStockByCustomerForWay("C01", new DateTime(2026, 12, 1));

            SentCommand recalc = Sent("p_ReCalcStockByCustomerForWay");
            Assert.Equal(recalc.Value("BillDataTable"), Sent("p_InsertHCStockByCustomerDetailForWay").Value("BillTable"));
            Assert.Contains("INSERT INTO [HCStockForWay_C01](Goods_No, Grade, ColorID, Long,S1)", Sent("INSERT INTO [HC").Text);
            // The customer path ends in the reverse order of the warehouse path: the work table is
            // dropped first and the snapshot is published last.
            string[] last = StandInServer.Sent.Skip(StandInServer.Sent.Count - 2).Select(Step).ToArray();
            Assert.Equal(new[] { "p_DropTable", "p_AddArticle" }, last);
            Assert.Equal("HCStockForWay_C01", Sent("p_AddArticle").Value("Article"));
        }

        [Fact]
        public void Snapshot_names_dates_and_deletes_go_by_the_day()
        {
            StandInServer.AnswerOutput("p_GetHStockTableNameByCustomerForWay", "StockTable", "HCStockForWay_C01");
            StandInServer.AnswerTables("p_GetHStockDateListByCustomerForWay", Table("StockDate", new DateTime(2026, 11, 30)));
            // A time of day is included to show that every date parameter is cut to the day.
            DateTime date = new DateTime(2026, 12, 1, 18, 30, 0);

            Assert.Equal("HCStockForWay_C01", Stock.GetHStockTableNameByCustomerForWay("C01", date));
            Assert.Equal("2026-12-01", Sent("p_GetHStockTableNameByCustomerForWay").Value("StockDate"));

            Stock.DeleteHStockByCustomerForWay("C01", date);
            SentCommand delete = Sent("p_DeleteHStockByCustomerForWay");
            Assert.Equal(new object[] { "C01", "2026-12-01" }, new[] { "Customer_ID", "StockDate" }.Select(delete.Value));

            DataSet dates = Stock.GetHStockDateListByCustomerForWay("C01");
            // The test expects a single call to send the date-list procedure twice.
            Assert.Equal(2, SentAll("p_GetHStockDateListByCustomerForWay").Count);
            Assert.Equal(new DateTime(2026, 11, 30), dates.Tables[0].Rows[0][0]);
        }

        [Fact]
        public void Snapshot_existence_and_latest_date_read_the_snapshot_tables()
        {
            StandInServer.AnswerScalar("COUNT(0) FROM HStock ", 1);
            StandInServer.AnswerScalar("FROM HCStockForWay", new DateTime(2026, 11, 30));
            DateTime date = new DateTime(2026, 12, 1, 9, 0, 0);

            Assert.True(Stock.HStockIsExists("W01", date));
            // The time of day is dropped before StockDate is sent.
            Assert.Equal(date.Date, Sent("FROM HStock ").Value("StockDate"));
            Assert.False(Stock.HCStockIsExists("C01", date));
            Assert.Equal(new DateTime(2026, 11, 30), Stock.GetHCStockForWayMaxDateByCustomer("C01"));
            // No snapshot: MAX gives NULL, which reads as DateTime.MinValue.
            Assert.Equal(DateTime.MinValue, Stock.GetHStockMaxDateByWarehouse("W01"));
            // The max-date query for a warehouse is filtered by Warehouse_No.
            Assert.Equal("W01", Sent("MAX(StockDate) FROM HStock ").Value("Warehouse_No"));
        }

        [Fact]
        public void Unposted_bills_are_read_for_the_listed_warehouses()
        {
            StandInServer.AnswerTables("vUnPostedBillByWarehouseStockForWay a", Table("BillID", "B1"));

            DataSet ds = Stock.GetUnPostedBillByWarehouseStockForWay(Set(Table("Warehouse_No", "W01", "W02")), new DateTime(2026, 12, 1, 15, 0, 0));

            SentCommand query = Sent("vUnPostedBillByWarehouseStockForWay a");
            // The warehouse list is copied into a temp table made by the only CREATE TABLE sent.
            // Its name is read from between the first pair of brackets.
            string warehouseTable = SentAll("CREATE TABLE").Single().Text.Split('[', ']')[1];
            Assert.Contains("EXISTS(SELECT 0 FROM [" + warehouseTable + "] WHERE Warehouse_No=a.Warehouse_No)", query.Text);
            // BillDate loses its time part, so all bills of the day are included.
            Assert.Equal(new DateTime(2026, 12, 1), query.Value("BillDate"));
            // The result table is named after the view it reads.
            Assert.Equal("vUnPostedBillByWarehouseStockForWay", ds.Tables[0].TableName);
        }

        [Fact]
        public void In_transit_bills_need_a_warehouse_or_a_list()
        {
            // A blank warehouse number with no list returns null before any command is sent.
            Assert.Null(Stock.GetStockByWarehouseForWayBill(" ", null));
            Assert.Empty(StandInServer.Sent);

            StandInServer.AnswerTables("'仓库在途结存'", Table("BillID", "B1"));
            DataSet ds = Stock.GetStockByWarehouseForWayBill("W01", null);
            SentCommand way = Sent("p_ReCalcStockByWarehouseForWay");
            // With a single warehouse, WarehouseTable is empty and EndDate lies far in the future,
            // so every pending in-transit bill is counted.
            Assert.Equal(new object[] { "W01", "", "2900-01-01", true }, new[] { "Warehouse_No", "WarehouseTable", "EndDate", "IsTotal" }.Select(way.Value));
            SentCommand query = Sent("'仓库在途结存'");
            // The bill query reads the bill work table filled by the recalculation.
            Assert.Contains("FROM " + way.Value("BillDataTable") + " a", query.Text);
            Assert.Equal("W01", query.Value("@Warehouse_No"));
            Assert.Equal("B1", ds.Tables[0].Rows[0][0]);

            // The sent log is cleared so that Sent finds the customer path's commands and not the
            // warehouse path's.
            StandInServer.Sent.Clear();
            Stock.GetStockByCustomerForWayBill(null, Set(Table("Customer_ID", "C1", "C2")));
            way = Sent("p_ReCalcStockByCustomerForWay");
            // Each listed customer is inserted into the recalculation's CustomerTable, so two
            // customers give two inserts.
            Assert.Equal(2, SentAll("INSERT INTO [" + way.Value("CustomerTable") + "]").Count);
            // When a list is given, @Customer_ID is sent as an empty string.
            Assert.Equal("", Sent("'店铺在途结存'").Value("@Customer_ID"));
        }

        [Fact]
        public void Negative_shop_stock_is_collected_one_size_at_a_time()
        {
            // Three sizes, so the collection runs in three passes, one per size column.
            SizeCount(3);
            StandInServer.AnswerTables("SELECT * FROM [##", Table("Goods_No,Size,Quantity", "G1", "M", -2));

            DataSet ds = Stock.GetNegativeCStock("C01");

            SentCommand recalc = Sent("p_ReCalcStockByCustomer");
            Assert.Equal("C01", recalc.Value("Customer_ID"));
            var passes = SentAll("HAVING SUM(S");
            Assert.Equal(3, passes.Count);
            // The first pass creates the collecting table with SELECT … INTO. Passes two and three
            // append to it with INSERT INTO, as the next checks show.
            string table = IntoTable(passes[0]);
            Assert.StartsWith("SELECT", passes[0].Text.Trim());
            Assert.StartsWith("INSERT INTO [" + table + "]", passes[2].Text.Trim());
            Assert.Contains("s.FieldName='S3'", passes[2].Text);
            // Every pass reads the recalculation's DataTable.
            Assert.Contains("FROM " + recalc.Value("DataTable") + " a", passes[1].Text);
            Assert.All(passes, p => Assert.Equal("C01", p.Value("Customer_ID")));
            // The result is a plain read of the collecting table, sent last after all passes.
            Assert.Equal("SELECT * FROM [" + table + "]", StandInServer.Sent.Last().Text);
            Assert.Equal(-2, ds.Tables[0].Rows[0]["Quantity"]);
        }
    }
}
