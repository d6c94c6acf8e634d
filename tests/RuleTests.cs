using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data;
using SqlServerStandIn;
using Torvoza.Core;
using Xunit;

namespace Torvoza.Fgs.DAL.Tests
{
    /// <summary>
    /// The rules that the stock queries rest on.
    /// </summary>
    public class RuleTests : StockTestBase
    {
        [Fact]
        public void Size_fragments_cover_S1_to_Sn()
        {
            // Worked example: a count of 3 with prefix "a." gives three ISNULL sums aliased S1, S2
            // and S3, and the empty last argument adds nothing to the aliases.
            Assert.Equal("SUM(ISNULL(a.S1,0)) AS S1,SUM(ISNULL(a.S2,0)) AS S2,SUM(ISNULL(a.S3,0)) AS S3", SizeField.GetSizeSinglSumField(3, "a.", ""));
            Assert.Equal("S1,S2,S3", SizeField.GetSizeFieldForInsert(3, ""));
            // The additive form starts with 0+, so a size count of zero still yields a valid
            // expression. That is why the next lines get SUM(0).
            Assert.Equal("0+ISNULL(A.S1,0)+ISNULL(A.S2,0)", SizeField.GetSizeAddField(2, "A."));
            Assert.Equal("SUM(0+ISNULL(A.S1,0)+ISNULL(A.S2,0))", SizeField.GetSizeSumField(2, "A."));
            Assert.Equal("SUM(0)", SizeField.GetSizeSumField(0, "A."));

            // The Generic helpers read the size count from the server, so after Reset with nothing
            // primed the count is 0.
            SizeCount(2);
            Assert.Equal(2, Generic.GetMaxSizeCount());
            Assert.Equal("SUM(ISNULL(A.S1,0)) AS S1,SUM(ISNULL(A.S2,0)) AS S2", Generic.GetListSizeString("A.", true, true));
            Assert.Equal("A.S1,A.S2", Generic.GetListSizeString("A.", false, false));
            Assert.Equal("0+ISNULL(A.S1,0)+ISNULL(A.S2,0)", Generic.GetPlusSizeString("A."));
            StandInServer.Reset();
            Assert.Equal(0, Generic.GetMaxSizeCount());
        }

        [Fact]
        public void Temp_table_names_are_new_global_identifiers()
        {
            // Fifty names are drawn from the two generators alternately, and all must be distinct.
            string[] names = Enumerable.Range(0, 50).Select(i => i % 2 == 0 ? DatabaseService.NewTempTableName() : Generic.GetTempTableName()).ToArray();
            Assert.Equal(names.Length, names.Distinct().Count());
            // Each name is a global temp name, starting with ##, followed by 32 lowercase hex
            // digits.
            Assert.All(names, n => Assert.Matches("^##[0-9a-f]{32}$", n));
        }

        [Fact]
        public void DataTable_copy_creates_typed_columns_and_inserts_each_row_as_parameters()
        {
            // The columns cover string, int, decimal, DateTime and bool. The second row holds
            // DBNull in the int and DateTime columns.
            DataTable table = Table("Goods_No,Qty,Price,Made,Open", "G1", 2, 1.5m, new DateTime(2026, 1, 2), true);
            table.Rows.Add("G-22", DBNull.Value, 3m, DBNull.Value, false);
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                string name = DatabaseService.DataTableToSqlTmpTable(db, conn, table);

                // The connection must stay open, because SQL Server drops a global temp table when
                // the connection that created it closes.
                Assert.Equal(ConnectionState.Open, conn.State);
                // The type mapping is string to NVARCHAR(450), int to INT, decimal to
                // DECIMAL(18,4), DateTime to DATETIME and bool to BIT. Every column allows NULL.
                Assert.Equal("CREATE TABLE [" + name + "]([Goods_No] NVARCHAR(450) NULL,[Qty] INT NULL,[Price] DECIMAL(18,4) NULL,[Made] DATETIME NULL,[Open] BIT NULL)",
                    StandInServer.Sent[0].Text);
                var inserts = StandInServer.Sent.Skip(1).ToList();
                Assert.Equal(2, inserts.Count);
                // Each row is sent as its own insert, with parameters @P0 to @P4 in column order.
                Assert.All(inserts, c => Assert.Equal("INSERT INTO [" + name + "]([Goods_No],[Qty],[Price],[Made],[Open]) VALUES(@P0,@P1,@P2,@P3,@P4)", c.Text));
                Assert.Equal(new object[] { "G-22", DBNull.Value, 3m, DBNull.Value, false }, inserts[1].Parameters.Select(p => p.Value));
                // Every command runs on the connection the caller passed in.
                Assert.All(StandInServer.Sent, c => Assert.Equal(((StandInConnection)conn).Id, c.Connection));
            }
        }

        [Fact]
        public void Conversions_give_the_empty_value_for_null_and_DBNull()
        {
            foreach (object empty in new object[] { null, DBNull.Value })
            {
                Assert.Equal("", ConvertService.ConvertToString(empty));
                Assert.Equal(0, ConvertService.ConvertToInt(empty));
                Assert.Equal(0m, ConvertService.ConvertToDecimal(empty));
                Assert.Equal(DateTime.MinValue, ConvertService.ConvertToDateTime(empty));
                Assert.False(ConvertService.ConvertToBool(empty));
                Assert.Equal("", DataConvert.ToString(empty));
                Assert.Equal(0, DataConvert.ToInt(empty));
            }
            // DataConvert.ToInt trims spaces. ConvertToInt returns 0 for text that is not a number
            // instead of throwing.
            Assert.Equal(12, DataConvert.ToInt(" 12 "));
            Assert.Equal(0, ConvertService.ConvertToInt("yes"));
            Assert.Equal(2.5m, ConvertService.ConvertToDecimal("2.5"));
            Assert.True(ConvertService.ConvertToBool("1"));
            Assert.True(ConvertService.ConvertToBool(true));
            // Only "1" and true read as true here. "0" reads as false.
            Assert.False(ConvertService.ConvertToBool("0"));
        }

        [Fact]
        public void Condition_value_is_trimmed_and_left_alone_for_an_absent_ID()
        {
            DataTable conditions = Table("ID,DATA", "Goods_No", " G1 ");
            string value = "kept";
            // An ID that is not in the table leaves the ref value unchanged.
            Find.GetValue(conditions, "ColorID", ref value);
            Assert.Equal("kept", value);
            Find.GetValue(conditions, "Goods_No", ref value);
            // The DATA value is trimmed before it is stored.
            Assert.Equal("G1", value);
        }

        [Fact]
        public void All_right_for_warehouses_or_customers_checks_the_key_column_of_the_table()
        {
            string table = "RightWare";
            // With no primed answer the count is not positive, so the check fails. The table name
            // passed by ref is unchanged.
            Assert.False(Generic.ExistsAllRightForWarehouse("u1", true, ref table));
            Assert.Equal("RightWare", table);
            SentCommand check = Sent("SELECT COUNT(*) FROM [RightWare]");
            // The true flag selects Warehouse_No as the key column. @All holds the fixed marker
            // '全部'.
            Assert.Contains("[Warehouse_No] = @All", check.Text);
            Assert.Equal(new object[] { "u1", "全部" }, new[] { "@UserNo", "@All" }.Select(check.Value));

            StandInServer.AnswerScalar("FROM [RightCust]", 1);
            table = "RightCust";
            // The false flag switches the key column to Customer_ID.
            Assert.True(Generic.ExistsAllRightForWarehouse("u1", false, ref table));
            Assert.Contains("[Customer_ID] = @All", Sent("FROM [RightCust]").Text);
        }
    }
}
