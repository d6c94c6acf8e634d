/*
 * Reads customer stock, warehouse stock and unfinished futures quantities by building SQL around
 * temporary tables. Most public readers follow one path: copy optional DataTable filters into SQL
 * temp tables, ask ReCalcStockByCustomer or ReCalcStockByWarehouse for the name of a table holding
 * recomputed stock, then group that table by goods, color and Long with per-size sums and a
 * Quantity total. The DataAccess-based methods set ManualConnection before the first database
 * call, then close and reset it in finally, so every temp table made along the way is read through
 * the same instance. GetCustomerStockAndStockForWay does the same with one explicitly opened
 * DbConnection. Shorter overloads forward to fuller ones with empty strings, and temp table names
 * are spliced into SQL text while customer, goods and user codes travel as parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using Regent.DB;

namespace Torvoza.Fgs.DAL
{
    /// <summary>
    /// 库存
    /// </summary>
    public partial class Stock
    {
        #region 客户库存
        /// <summary>
        /// 取客户库存数量
        /// </summary>
        /// <param name="customer_ID">客户编码</param>
        /// <param name="goods_no">商品编码</param>
        /// <param name="RenoticeID">通知发货单ID</param>
        /// <param name="ShopApplyOutID">门店申请出库单ID</param>
        /// <param name="ShopToutID">店铺零售单ID</param>
        /// <param name="DealeReturnID">经销商退货单ID</param>
        /// <param name="CheckOrderID">盘点登记单ID</param>
        /// <returns></returns>
        public static DataSet GetCustomerStock(string customer_ID, string goods_no, string RenoticeID = "",
            string ShopApplyOutID = "", string ShopToutID = "", string DealeReturnID = "", string CheckOrderID = "")
        {
            // Both size strings use the alias "A." because the query below reads the recalculated
            // stock table as A; table_size is spliced in as the per-size column list and
            // plusSizeString is the expression summed into Quantity, so changing the alias here
            // without changing the FROM alias breaks the SELECT.
            string table_size = Generic.GetListSizeString("A.", true, true);
            string plusSizeString = Generic.GetPlusSizeString("A.");
            DataAccess da = new DataAccess();
            try
            {
                // ManualConnection is set before ReCalcStockByCustomer runs, so the recalculation
                // and the final SELECT go through the same DataAccess instance; the finally block
                // closes it and switches the flag back even when a step throws.
                da.ManualConnection = true;
                // Only one customer and one goods code are recalculated here: the customer-table
                // and goods-table arguments are empty, while customer_ID and goods_no go in as
                // codes along with the document IDs. The returned string is a table name that is
                // concatenated into FROM, not a parameter.
                string wareTable = ReCalcStockByCustomer(da, "", customer_ID, "", goods_no, DateTime.MinValue, DateTime.MinValue, RenoticeID, ShopApplyOutID, ShopToutID, DealeReturnID, CheckOrderID);

                System.Text.StringBuilder sql = new System.Text.StringBuilder();
                sql.AppendLine("SELECT A.Goods_No, G.Goods_Name, A.ColorID, GC.Color, A.Long,");
                sql.AppendLine(table_size);
                // AppendFormat adds no line break, so the AppendLine after it is what keeps FROM
                // from being glued to the Quantity alias.
                sql.AppendFormat(", SUM({0}) Quantity", plusSizeString);
                sql.AppendLine();
                sql.AppendLine("FROM " + wareTable + " A");
                // LEFT joins keep a stock row even when its goods or color has no match in Goods
                // or vGoodsColor; Goods_Name and Color then come back NULL. The DataTable-based
                // overloads use INNER joins and drop such rows instead.
                sql.AppendLine("LEFT  JOIN Goods G ON A.Goods_No = G.Goods_No ");
                sql.AppendLine("LEFT  JOIN vGoodsColor GC ON A.Goods_No = GC.Goods_No AND A.ColorID = GC.ColorID");
                // The same two codes also filter the outer query, so the result holds only that
                // customer and goods pair whatever rows the recalculated table carries.
                sql.AppendLine("WHERE A.Customer_ID = @Customer_ID AND A.Goods_No = @Goods_No");
                // Grouping by goods, color and Long folds all rows for one SKU into one line,
                // summing each size column and Quantity; Goods_Name and Color sit in the GROUP BY
                // because every non-aggregated selected column must.
                sql.AppendLine("GROUP BY A.Goods_No, G.Goods_Name, A.ColorID, GC.Color, A.Long");
                sql.AppendLine("ORDER BY A.Goods_No, G.Goods_Name, A.ColorID, GC.Color, A.Long");

                // The array is read by position below: index 0 is @Customer_ID and index 1 is
                // @Goods_No, so reordering these entries swaps the values.
                IDataParameter[] parameters = new IDataParameter[]
            {
                da.AddParameter("@Customer_ID", DataAccess.DataType.AnsiString),
                da.AddParameter("@Goods_No", DataAccess.DataType.AnsiString)
            };

                parameters[0].Value = customer_ID;
                parameters[1].Value = goods_no;

                DataAccess.CommandStruct s = new DataAccess.CommandStruct();
                s.CommandText = sql.ToString();
                s.Parameters = parameters;
                s.CommandType = CommandType.Text;
                // The DataSet holds one result table with Goods_No, Goods_Name, ColorID, Color,
                // Long, the size columns from table_size and Quantity.
                return da.ExecuteQueryDataSet(s);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Close comes before the flag reset on every exit path, so the instance is left
                // closed and back in its default mode whether the query succeeded or threw.
                da.Close();
                da.ManualConnection = false;
            }
        }
        /// <summary>
        /// 取客户库存
        /// </summary>
        /// <param name="customer_ID">客户编码</param>
        /// <param name="goods_no">商品编码</param>
        /// <returns></returns>
        public static DataSet GetCustomerStock(string customer_ID, string goods_no)
        {
            // A call with exactly two strings binds to this overload rather than the
            // optional-parameter one, because C# prefers the candidate that needs no omitted
            // defaults; it forwards four empty document IDs and leaves CheckOrderID at its default
            // empty string.
            return GetCustomerStock(customer_ID, goods_no, string.Empty, string.Empty, string.Empty, string.Empty);
        }

        /// <summary>
        /// 取客户库存
        /// </summary>
        /// <param name="customer_ID">客户编码</param>
        /// <param name="goods_no">商品编码</param>
        /// <param name="CheckOrderID">盘点登记单编码</param>
        /// <returns></returns>
        public static DataSet GetCustomerStock(string customer_ID, string goods_no, string CheckOrderID)
        {
            // Seven arguments reach the full single-goods overload, with CheckOrderID in the last
            // position and every other document ID empty.
            return GetCustomerStock(customer_ID, goods_no, string.Empty, string.Empty, string.Empty, string.Empty, CheckOrderID);
        }

        /// <summary>
        /// 取客户库存数量
        /// </summary>
        /// <param name="customer_ID">客户编码</param>
        /// <param name="dtGoods">商品编码集合</param>
        /// <param name="RenoticeID">通知发货单ID</param>
        /// <param name="ShopApplyOutID">门店申请出库单ID</param>
        /// <param name="ShopToutID">店铺零售单ID</param>
        /// <param name="DealeReturnID">经销商退货单ID</param>
        /// <param name="CheckOrderID">盘点登记单编码</param>
        /// <returns></returns>
        public static DataSet GetCustomerStock(string customer_ID, DataTable dtGoods, string RenoticeID = "",
            string ShopApplyOutID = "", string ShopToutID = "", string DealeReturnID = "", string CheckOrderID = "")
        {
            // Same shape as the single-goods overload, but goods are narrowed by a list: dtGoods,
            // when given, is copied into a temp table whose name drives both the recalculation and
            // an extra INNER JOIN.
            string table_size = Generic.GetListSizeString("A.", true, true);
            string plusSizeString = Generic.GetPlusSizeString("A.");
            DataAccess da = new DataAccess();
            try
            {
                da.ManualConnection = true;
                string TempTable_Goods = string.Empty;
                // With dtGoods null the temp table name stays empty, the recalculation gets no
                // goods table, and the join below is skipped, so every goods recalculated for the
                // customer is returned.
                if (dtGoods != null)
                    TempTable_Goods = da.DataTableToSqlTmpTable(string.Empty, dtGoods);

                // CheckOrderID is the only argument this call passes that the next overload does
                // not, which is the whole difference between the two DataTable-plus-documents
                // overloads.
                string wareTable = ReCalcStockByCustomer(da, "", customer_ID, TempTable_Goods, "", DateTime.MinValue, DateTime.MinValue, RenoticeID, ShopApplyOutID, ShopToutID, DealeReturnID, CheckOrderID);

                System.Text.StringBuilder sql = new System.Text.StringBuilder();
                sql.AppendLine("SELECT A.Goods_No,A.ColorID,VGC.Color,A.Long,");
                // Size_Class comes from Goods and is repeated in the GROUP BY, as every
                // non-aggregated selected column must be.
                sql.AppendLine(" G.Size_Class,");
                sql.AppendLine(table_size);
                sql.AppendFormat(",SUM({0}) Quantity", plusSizeString);
                sql.AppendLine();
                sql.AppendLine("FROM " + wareTable + " A");
                sql.AppendLine("INNER JOIN Goods G ON A.Goods_No = G.Goods_No ");
                sql.AppendLine("INNER JOIN vGoodsColor VGC ON A.Goods_No = VGC.Goods_No AND A.ColorID = VGC.ColorID");
                if (!string.IsNullOrEmpty(TempTable_Goods))
                {
                    // The bracketed temp table acts as a goods filter: the inner join keeps only
                    // stock rows whose Goods_No appears in dtGoods, and a Goods_No listed twice in
                    // dtGoods matches twice and doubles its summed sizes.
                    sql.AppendFormat("INNER JOIN [{0}] GGG ON A.Goods_No=GGG.Goods_No", TempTable_Goods);
                }
                // This line break is appended whether or not the join was, so WHERE always starts
                // a fresh line.
                sql.AppendLine();

                // Unlike the single-goods overload, only the customer is a SQL parameter; goods
                // narrowing comes from the join.
                sql.AppendLine("WHERE A.Customer_ID=@Customer_ID");
                sql.AppendLine("GROUP BY A.Goods_No,A.ColorID,VGC.Color,A.Long,G.Size_Class");
                sql.AppendLine("ORDER BY A.Goods_No,A.ColorID,VGC.Color,A.Long");

                IDataParameter[] parameters = new IDataParameter[]
            {
                da.AddParameter("@Customer_ID", DataAccess.DataType.AnsiString)
            };

                parameters[0].Value = customer_ID;

                DataAccess.CommandStruct s = new DataAccess.CommandStruct();
                s.CommandText = sql.ToString();
                s.Parameters = parameters;
                s.CommandType = CommandType.Text;

                return da.ExecuteQueryDataSet(s);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                da.Close();
                da.ManualConnection = false;
            }
        }
        /// <summary>
        /// 取客户库存数量
        /// </summary>
        /// <param name="customer_ID">客户编码</param>
        /// <param name="dtGoods">商品编码集合</param>
        /// <param name="RenoticeID">通知发货单ID</param>
        /// <param name="ShopApplyOutID">门店申请出库单ID</param>
        /// <param name="ShopToutID">店铺零售单ID</param>
        /// <param name="DealeReturnID">经销商退货单ID</param>
        /// <returns></returns>
        public static DataSet GetCustomerStock(string customer_ID, DataTable dtGoods, string RenoticeID = "",
            string ShopApplyOutID = "", string ShopToutID = "", string DealeReturnID = "")
        {
            // Identical to the previous overload except that no CheckOrderID is accepted or passed
            // on; edits to one query usually need the same edit in the other.
            string table_size = Generic.GetListSizeString("A.", true, true);
            string plusSizeString = Generic.GetPlusSizeString("A.");
            DataAccess da = new DataAccess();
            try
            {
                da.ManualConnection = true;
                string TempTable_Goods = string.Empty;
                if (dtGoods != null)
                    TempTable_Goods = da.DataTableToSqlTmpTable(string.Empty, dtGoods);

                string wareTable = ReCalcStockByCustomer(da, "", customer_ID, TempTable_Goods, "", DateTime.MinValue, DateTime.MinValue, RenoticeID, ShopApplyOutID, ShopToutID, DealeReturnID);

                System.Text.StringBuilder sql = new System.Text.StringBuilder();
                sql.AppendLine("SELECT A.Goods_No,A.ColorID,VGC.Color,A.Long,");
                sql.AppendLine(" G.Size_Class,");
                sql.AppendLine(table_size);
                sql.AppendFormat(",SUM({0}) Quantity", plusSizeString);
                sql.AppendLine();
                sql.AppendLine("FROM " + wareTable + " A");
                sql.AppendLine("INNER JOIN Goods G ON A.Goods_No = G.Goods_No ");
                sql.AppendLine("INNER JOIN vGoodsColor VGC ON A.Goods_No = VGC.Goods_No AND A.ColorID = VGC.ColorID");
                if (!string.IsNullOrEmpty(TempTable_Goods))
                {
                    sql.AppendFormat("INNER JOIN [{0}] GGG ON A.Goods_No=GGG.Goods_No", TempTable_Goods);
                }
                sql.AppendLine();

                sql.AppendLine("WHERE A.Customer_ID=@Customer_ID");
                sql.AppendLine("GROUP BY A.Goods_No,A.ColorID,VGC.Color,A.Long,G.Size_Class");
                sql.AppendLine("ORDER BY A.Goods_No,A.ColorID,VGC.Color,A.Long");

                IDataParameter[] parameters = new IDataParameter[]
            {
                da.AddParameter("@Customer_ID", DataAccess.DataType.AnsiString)
            };

                parameters[0].Value = customer_ID;

                DataAccess.CommandStruct s = new DataAccess.CommandStruct();
                s.CommandText = sql.ToString();
                s.Parameters = parameters;
                s.CommandType = CommandType.Text;

                return da.ExecuteQueryDataSet(s);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                da.Close();
                da.ManualConnection = false;
            }
        }

        /// <summary>
        /// 取客户库存数量
        /// </summary>
        /// <param name="customer_ID">客户编码</param>
        /// <param name="dtGoods">商品编码集合</param>
        /// <returns></returns>
        public static DataSet GetCustomerStock(string customer_ID, DataTable dtGoods)
        {
            // Six arguments match the six parameters of the overload above exactly, so C# picks it
            // over the seven-parameter one that would need CheckOrderID defaulted; the four
            // document IDs go in empty, and a null dtGoods means no goods filter.
            return GetCustomerStock(customer_ID, dtGoods, string.Empty, string.Empty, string.Empty, string.Empty);
        }

        /// <summary>
        /// 取客户库存数量
        /// </summary>
        /// <param name="dtCust"></param>
        /// <param name="dtGoods"></param>
        /// <returns></returns>
        public static DataSet GetCustomerStock(DataTable dtCust, DataTable dtGoods)
        {
            // Both customers and goods can be lists here, and the result carries Customer_ID and
            // the customer's Abbrev alongside the goods columns.
            string table_size = Generic.GetListSizeString("A.", true, true);
            string plusSizeString = Generic.GetPlusSizeString("A.");
            DataAccess da = new DataAccess();

            try
            {
                da.ManualConnection = true;
                // When dtCust is null the name falls back to the base Customer table, so the
                // EXISTS check below still has a table to read and passes for any customer listed
                // there; the goods side falls back to the Goods table the same way.
                string TempTable_Customer = "Customer";
                if (dtCust != null)
                {
                    TempTable_Customer = da.DataTableToSqlTmpTable(string.Empty, dtCust);
                }

                string TempTable_Goods = "Goods";
                if (dtGoods != null)
                    TempTable_Goods = da.DataTableToSqlTmpTable(string.Empty, dtGoods);

                // Table names, not codes, are handed to the recalculation here; the customer and
                // goods code arguments are empty.
                string wareTable = ReCalcStockByCustomer(da, TempTable_Customer, "", TempTable_Goods, "", DateTime.MinValue, DateTime.MinValue);

                System.Text.StringBuilder sql = new System.Text.StringBuilder();
                sql.AppendLine("SELECT a.Customer_ID, ct.Abbrev, a.Goods_No, g.Goods_Name, a.ColorID, vgc.Color, a.Long,");
                sql.AppendLine("       g.Size_Class,");
                sql.AppendLine(table_size);
                // The literal \n ends the line because AppendFormat does not, keeping FROM on its
                // own line.
                sql.AppendFormat(", SUM({0}) Quantity \n", plusSizeString);
                sql.AppendLine("FROM " + wareTable + " a");
                // INNER joins mean a stock row whose customer, goods or color is absent from
                // Customer, Goods or vGoodsColor is dropped from the result.
                sql.AppendLine("     INNER JOIN Customer ct ON ct.Customer_ID = a.Customer_ID");
                sql.AppendLine("     INNER JOIN Goods g ON g.Goods_No = a.Goods_No");
                sql.AppendLine("     INNER JOIN vGoodsColor vgc ON vgc.Goods_No = a.Goods_No AND vgc.ColorID = a.ColorID");
                // WHERE 1=1 lets every later condition start with AND no matter which ones are
                // appended.
                sql.AppendLine("WHERE 1=1");
                if (!string.IsNullOrEmpty(TempTable_Goods))
                {
                    // EXISTS tests membership without joining, so duplicate Goods_No rows in the
                    // filter table do not multiply the sums as a join would. The name goes in
                    // unbracketed, so it must be usable as a bare identifier.
                    sql.AppendFormat("AND EXISTS (SELECT 1 FROM {0} WHERE Goods_No = a.Goods_No) \n", TempTable_Goods);
                }
                // The customer condition is appended every time because TempTable_Customer holds
                // either a temp table name or Customer.
                sql.AppendFormat("      AND EXISTS (SELECT 1 FROM {0} WHERE Customer_ID = a.Customer_ID) \n", TempTable_Customer);
                sql.AppendLine("GROUP BY a.Customer_ID, ct.Abbrev, a.Goods_No, g.Goods_Name, a.ColorID, vgc.Color, a.Long,g.Size_Class");
                sql.AppendLine("ORDER BY a.Customer_ID, ct.Abbrev, a.Goods_No, g.Goods_Name, a.ColorID, vgc.Color, a.Long");

                // No parameters are sent: every filter in this query is a table name rather than a
                // value.
                return da.ExecuteQueryDataSet(sql.ToString());
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                da.Close();
                da.ManualConnection = false;
            }
        }

        /// <summary>
        /// 取客户库存数量(AX)
        /// </summary>
        /// <param name="dtCust"></param>
        /// <param name="tbCust"></param>
        /// <param name="dtGoods"></param>
        /// <param name="tbGoods"></param>
        /// <returns></returns>
        public static DataSet GetCustomerStock(DataTable dtCust, string tbCust, DataTable dtGoods, string tbGoods)
        {
            // The AX variant also accepts table names: for each side a DataTable wins over the
            // name, and if both are missing the base Customer or Goods table is used. Example:
            // dtCust null with tbCust "" reads Customer, while dtCust null with tbCust "##x" reads
            // ##x directly.
            string table_size = Generic.GetListSizeString("a.", true, true);
            string plusSizeString = Generic.GetPlusSizeString("a.");
            DataAccess da = new DataAccess();

            try
            {
                da.ManualConnection = true;
                string TempTable_Customer = tbCust;
                if (dtCust != null) TempTable_Customer = da.DataTableToSqlTmpTable(string.Empty, dtCust);
                string TempTable_Goods = tbGoods;
                if (dtGoods != null) TempTable_Goods = da.DataTableToSqlTmpTable(string.Empty, dtGoods);

                // The empty checks run after the DataTable conversion, so they apply to whichever
                // name was chosen for each side.
                if (string.IsNullOrEmpty(TempTable_Customer))
                {
                    TempTable_Customer = "Customer";
                }

                if (string.IsNullOrEmpty(TempTable_Goods))
                {
                    TempTable_Goods = "Goods";
                }

                string wareTable = ReCalcStockByCustomer(da, TempTable_Customer, "", TempTable_Goods, "", DateTime.MinValue, DateTime.MinValue);

                System.Text.StringBuilder sql = new System.Text.StringBuilder();
                sql.AppendLine("SELECT a.Customer_ID, ct.Abbrev, a.Goods_No, g.Goods_Name, a.ColorID, vgc.Color, a.Long,");
                sql.AppendLine("       g.Size_Class,");
                sql.AppendLine(table_size);
                sql.AppendFormat(", SUM({0}) Quantity \n", plusSizeString);
                sql.AppendLine("FROM " + wareTable + " a");
                sql.AppendLine("     INNER JOIN Customer ct ON ct.Customer_ID = a.Customer_ID");
                sql.AppendLine("     INNER JOIN Goods g ON g.Goods_No = a.Goods_No");
                sql.AppendLine("     INNER JOIN vGoodsColor vgc ON vgc.Goods_No = a.Goods_No AND vgc.ColorID = a.ColorID");
                sql.AppendLine("WHERE 1=1");
                if (!string.IsNullOrEmpty(TempTable_Goods))
                {
                    sql.AppendFormat("AND EXISTS (SELECT 1 FROM {0} WHERE Goods_No = a.Goods_No) \n", TempTable_Goods);
                }
                // tbCust and tbGoods end up in SQL text unquoted, so they have to be table names
                // reachable from the connection this DataAccess uses.
                sql.AppendFormat("      AND EXISTS (SELECT 1 FROM {0} WHERE Customer_ID = a.Customer_ID) \n", TempTable_Customer);
                sql.AppendLine("GROUP BY a.Customer_ID, ct.Abbrev, a.Goods_No, g.Goods_Name, a.ColorID, vgc.Color, a.Long,g.Size_Class");
                sql.AppendLine("ORDER BY a.Customer_ID, ct.Abbrev, a.Goods_No, g.Goods_Name, a.ColorID, vgc.Color, a.Long");

                return da.ExecuteQueryDataSet(sql.ToString());
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                da.Close();
                da.ManualConnection = false;
            }
        }

        /// <summary>
        /// 通过用户编号取客户库存
        /// </summary>
        /// <param name="userNo">用户编号</param>
        /// <param name="isAgent">是否代理</param>
        /// <param name="goods_No">商品编码</param>
        /// <param name="dtGoods">商品</param>
        /// <returns></returns>
        public static DataSet GetCustomerStockByUserNo(string userNo, bool isAgent, string goods_No, DataTable dtGoods)
        {
            // Rights decide which customers appear: agent users are limited to the customers
            // returned for their channel, others to customers listed for them in RightCust.
            DataSet ds;
            DataAccess da = new DataAccess();
            try
            {
                da.ManualConnection = true;
                string TempTable_Goods = string.Empty;
                string filterGoods = "";
                // A single goods_No takes priority: when it is set, dtGoods is ignored and the
                // outer query filters by parameter. With neither given, filterGoods stays empty
                // and no goods condition is applied.
                if (string.IsNullOrEmpty(goods_No))
                {
                    if (dtGoods != null)
                    {
                        TempTable_Goods = da.DataTableToSqlTmpTable(string.Empty, dtGoods);
                        // The leading spaces and the AND let this fragment follow WHERE 1 = 1 on
                        // its own line.
                        filterGoods = string.Format("     AND EXISTS (SELECT 1 FROM {0} fg WHERE fg.Goods_No = a.Goods_No) ", TempTable_Goods);
                    }
                }
                else
                {
                    filterGoods = "       AND a.Goods_No = @Goods_No";
                }

                string rightCust = "";
                string filterCust = "";
                if (isAgent)
                {
                    // Tables[0] of the channel lookup becomes the customer filter table, which is
                    // also handed to the recalculation so it covers just those customers.
                    DataTable dtCust = Customer.GetCustomerInfoByUserNoWithChannel(userNo).Tables[0];
                    rightCust = da.DataTableToSqlTmpTable(string.Empty, dtCust);
                    filterCust = string.Format("        AND EXISTS (SELECT 1 FROM {0} fc WHERE fc.Customer_ID = a.Customer_ID) ", rightCust);
                }
                else
                {
                    // A RightCust row whose Customer_ID is '全部' grants the user every customer, so
                    // the EXISTS matches either the exact customer or that wildcard row.
                    filterCust = "        AND EXISTS (SELECT 1 FROM RightCust rc WHERE (rc.Customer_ID = a.Customer_ID OR rc.Customer_ID = '全部') AND rc.UserNo = @UserNo )";
                }

                // rightCust is empty for non-agents, so the recalculation then gets no customer
                // table and RightCust narrows the result afterwards. goods_No is not passed here
                // even when set; the single-goods filter is applied only in the outer query.
                string wareTable = ReCalcStockByCustomer(da, rightCust, "", TempTable_Goods, "", DateTime.MinValue, DateTime.MinValue);

                int maxCount = Generic.GetMaxSizeCount();
                System.Text.StringBuilder sql = new System.Text.StringBuilder();
                sql.Length = 0;
                sql.AppendLine("SELECT a.Customer_ID, ct.Abbrev, a.Goods_No, g.Goods_Name, a.ColorID, vgc.Color, a.Long");
                // Size columns here come from SizeField with maxCount from
                // Generic.GetMaxSizeCount: the first call supplies the per-size sums and the
                // second the total aliased Quantity, both on the a. prefix.
                sql.AppendLine(" , " + SizeField.GetSizeSinglSumField(maxCount, "a.", ""));
                sql.AppendLine(" , " + SizeField.GetSizeSumField(maxCount, "a.") + " AS Quantity");
                sql.AppendLine("FROM " + wareTable + " a");
                sql.AppendLine("     INNER JOIN Customer ct ON ct.Customer_ID = a.Customer_ID");
                sql.AppendLine("     INNER JOIN Goods g ON g.Goods_No = a.Goods_No");
                sql.AppendLine("     INNER JOIN vGoodsColor vgc ON vgc.Goods_No = a.Goods_No AND vgc.ColorID = a.ColorID");
                sql.AppendLine("WHERE 1 = 1");
                sql.AppendLine(filterGoods);
                sql.AppendLine(filterCust);
                sql.AppendLine("GROUP BY a.Customer_ID, ct.Abbrev, a.Goods_No, g.Goods_Name, a.ColorID, vgc.Color, a.Long");
                sql.AppendLine("ORDER BY a.Customer_ID, ct.Abbrev, a.Goods_No, g.Goods_Name, a.ColorID, vgc.Color, a.Long");

                List<IDataParameter> para = new List<IDataParameter>();
                // Parameters are added only when their placeholder is in the SQL: @Goods_No exists
                // only when goods_No was given, and @UserNo only in the non-agent RightCust
                // filter. These conditions must stay aligned with the filter branches above.
                if (!string.IsNullOrEmpty(goods_No))
                {
                    IDataParameter pGoods = da.AddParameter("@Goods_No", DataAccess.DataType.AnsiString);
                    pGoods.Value = goods_No;
                    para.Add(pGoods);
                }
                if (!isAgent)
                {
                    IDataParameter pUser = da.AddParameter("@UserNo", DataAccess.DataType.AnsiString);
                    pUser.Value = userNo;
                    para.Add(pUser);
                }

                DataAccess.CommandStruct s = new DataAccess.CommandStruct();
                s.CommandText = sql.ToString();
                s.Parameters = para.ToArray();
                s.CommandType = CommandType.Text;
                ds = da.ExecuteQueryDataSet(s);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                da.Close();
                da.ManualConnection = false;
            }
            return ds;
        }

        /// <summary>
        /// 客户库存及在途库存查询
        /// </summary>
        /// <param name="customer_ID"></param>
        /// <param name="dtGoods"></param>
        /// <param name="RenoticeID"></param>
        /// <param name="ShopApplyOutID"></param>
        /// <param name="ShopToutID"></param>
        /// <param name="DealeReturnID"></param>
        /// <returns></returns>
        public static DataSet GetCustomerStockAndStockForWay(string customer_ID, DataTable dtGoods, string RenoticeID = "",
            string ShopApplyOutID = "", string ShopToutID = "", string DealeReturnID = "")
        {
            // sizeCount fixes how many S columns are read from both tables; with 3 sizes the
            // current-stock part produces SUM(a.S1) through SUM(a.S3) and a total over
            // 0+ISNULL(a.S1,0)+ISNULL(a.S2,0)+ISNULL(a.S3,0).
            int sizeCount = Generic.GetMaxSizeCount();
            // This method uses the Enterprise Library Database object and its own connection
            // instead of DataAccess; the goods temp table and both recalculations are created on
            // conn and read by the final command on conn.
            Database db = DatabaseService.NewDatabase();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    // The connection is opened once and disposed by the using block after the
                    // DataSet has been filled, including when an exception is thrown.
                    conn.Open();

                    string TempTable_Goods = string.Empty;
                    if (dtGoods != null)
                        TempTable_Goods = DatabaseService.DataTableToSqlTmpTable(db, conn, dtGoods);

                    string tableName = string.Empty;
                    string tabWayName = "";
                    tableName = ReCalcStockByCustomer(db, conn, "", customer_ID, TempTable_Goods, "", DateTime.MinValue, DateTime.MinValue, RenoticeID, ShopApplyOutID, ShopToutID, DealeReturnID);
                    // In-transit stock is recalculated for the same customer and goods from
                    // 1900-01-01 through today's date, while the current-stock call uses
                    // DateTime.MinValue for both dates.
                    tabWayName = ReCalcStockByCustomerForWay(db, conn, string.Empty, customer_ID, TempTable_Goods, string.Empty
                            , new DateTime(1900, 1, 1), DateTime.Today.Date, true, "");

                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    sb.AppendLine("SELECT RTRIM(LTRIM(a.Goods_No)) AS Goods_No,g.Goods_Name, RTRIM(LTRIM(a.ColorID)) AS ColorID,clr.Color,RTRIM(LTRIM(a.Long)) AS Long ");
                    StringBuilder sb2 = new StringBuilder();
                    // sb2 starts at "0" so each size can append "+ISNULL(...)" with no special
                    // first case; ISNULL makes a missing size count as zero in the total.
                    sb2.Append("0");

                    for (int i = 1; i <= sizeCount; i++)
                    {
                        // Each alias joins a group label and a size name with $, such as [当前库存$S1]
                        // here and [在途库存$S1] for the b columns.
                        sb.AppendFormat(",SUM(a.S{0}) [当前库存$S{0}]", i);
                        sb2.AppendFormat("+ISNULL(a.S{0},0)", i);
                    }

                    sb.AppendFormat(",SUM({0}) [当前库存$合计]", sb2);
                    // The builder is cleared and reseeded with "0" so the in-transit total sums b
                    // columns only.
                    sb2.Length = 0;
                    sb2.Append("0");

                    for (int i = 1; i <= sizeCount; i++)
                    {
                        sb.AppendFormat(",SUM(b.S{0}) [在途库存$S{0}]", i);
                        sb2.AppendFormat("+ISNULL(b.S{0},0)", i);
                    }

                    sb.AppendFormat(",SUM({0}) [在途库存$合计]", sb2);

                    // The LEFT JOIN keeps every current-stock row; where no in-transit row
                    // matches, each SUM(b.Sn) is NULL while the in-transit total is 0, since its
                    // ISNULL terms turn the missing values into zeros. In-transit rows with no
                    // current-stock row are not returned.
                    sb.AppendFormat(" FROM [{0}] a LEFT JOIN [{1}] b ON a.Goods_No = b.Goods_No AND a.ColorID=b.ColorID AND a.Long=b.Long", tableName, tabWayName);
                    sb.AppendLine("     INNER JOIN Goods g ON g.Goods_No=a.Goods_No");
                    sb.AppendLine("     INNER JOIN vGoodsColor clr ON clr.Goods_No=a.Goods_No AND a.ColorID=clr.ColorID");
                    sb.AppendLine("GROUP BY a.Goods_No,g.Goods_Name,a.ColorID,clr.Color,a.Long");

                    DbCommand cmd = db.GetSqlStringCommand(sb.ToString());
                    cmd.Connection = conn;
                    // The command is bound to conn so it runs on the connection that created the
                    // temp tables.
                    return db.ExecuteDataSet(cmd);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
            }
        }

        #endregion

        #region 仓库库存
        /// <summary>
        /// 通过用户编号取仓库库存
        /// </summary>
        /// <param name="userNo">用户编号</param>
        /// <param name="isAgent">是否为代理商</param>
        /// <param name="goods_No">商品编码</param>
        /// <param name="dtGoods">商品</param>
        /// <returns></returns>
        public static DataSet GetWarehouseStockByUserNo(string userNo, bool isAgent, string goods_No, DataTable dtGoods)
        {
            DataSet ds;
            DataAccess da = new DataAccess();
            try
            {
                da.ManualConnection = true;
                string TempTable_Goods = string.Empty;
                // The '##' prefix plus a hyphen-free GUID gives a global temp table name unique to
                // this call, used for the warehouses the user may see.
                string TempTable_Warehouse = "##" + Guid.NewGuid().ToString("N");
                string filterGoods = "";
                // As in the customer reader, a single goods_No wins; otherwise dtGoods becomes the
                // goods filter table.
                if (string.IsNullOrEmpty(goods_No))
                {
                    TempTable_Goods = da.DataTableToSqlTmpTable(string.Empty, dtGoods);
                    filterGoods = string.Format("     AND EXISTS (SELECT 1 FROM {0} fg WHERE fg.Goods_No = a.Goods_No) ", TempTable_Goods);
                }
                else
                {
                    filterGoods = "       AND a.Goods_No = @Goods_No";
                }

                // RightWare follows the same '全部' wildcard rule as RightCust: a row with that
                // value grants every warehouse to the user.
                string filterWarehouse = "        AND EXISTS (SELECT 1 FROM RightWare rw WHERE (rw.Warehouse_No = a.Warehouse_No OR rw.Warehouse_No = '全部') AND rw.UserNo = @UserNo )";
                //经销商用户
                if (isAgent)
                {
                    DataTable dtCust = Customer.GetCustomerInfoByUserNoWithChannel(userNo).Tables[0];
                    string rightCust = da.DataTableToSqlTmpTable(string.Empty, dtCust);
                    // Agents get a second condition on top of warehouse rights: the warehouse's
                    // ChannelID must be one of the customers returned for the user, referring to
                    // the alias w joined below.
                    filterWarehouse += string.Format("        AND EXISTS (SELECT 1 FROM {0} fc WHERE fc.Customer_ID = w.ChannelID)", rightCust);
                }
                int maxCount = Generic.GetMaxSizeCount();

                System.Text.StringBuilder sql = new System.Text.StringBuilder();
                sql.Length = 0;
                // SELECT INTO creates and fills the warehouse temp table in one statement; it runs
                // as its own command before ReCalcStockByWarehouse so the table exists when the
                // recalculation reads it.
                sql.AppendLine(string.Format("SELECT Warehouse_No INTO {0} FROM Warehouse A WHERE EXISTS (SELECT 1 FROM RightWare rw WHERE (rw.Warehouse_No = a.Warehouse_No OR rw.Warehouse_No = '全部') AND rw.UserNo = @UserNo )", TempTable_Warehouse));

                // This @UserNo parameter belongs to the SELECT INTO command only; a separate one
                // is created for the final query.
                IDataParameter pWareUser = da.AddParameter("@UserNo", DataAccess.DataType.AnsiString);
                pWareUser.Value = userNo;
                DataAccess.CommandStruct sWare = new DataAccess.CommandStruct();
                sWare.CommandText = sql.ToString();
                sWare.Parameters = new IDataParameter[] { pWareUser };
                sWare.CommandType = CommandType.Text;
                da.ExecuteNonQuery(sWare);

                // Here goods_No is passed to the recalculation as well as filtered in the outer
                // query, unlike the customer reader by user.
                string tabName = ReCalcStockByWarehouse(da, TempTable_Warehouse, "", TempTable_Goods, goods_No, DateTime.MinValue, DateTime.MinValue);

                sql.Length = 0;
                sql.AppendLine("SELECT a.Warehouse_No, w.Warehouse_Na, a.Goods_No, g.Goods_Name, a.ColorID, vgc.Color, a.Long");
                sql.AppendLine(" , " + SizeField.GetSizeSinglSumField(maxCount, "A.", ""));
                sql.AppendLine(" , " + SizeField.GetSizeSumField(maxCount, "A.") + " AS Quantity");
                sql.AppendLine("FROM " + tabName + " a");
                sql.AppendLine("     INNER JOIN Warehouse w ON w.Warehouse_No = a.Warehouse_No");
                sql.AppendLine("     INNER JOIN Goods g ON g.Goods_No = a.Goods_No");
                sql.AppendLine("     INNER JOIN vGoodsColor vgc ON vgc.Goods_No = a.Goods_No AND vgc.ColorID = a.ColorID");
                sql.AppendLine("WHERE 1 = 1");
                sql.AppendLine(filterGoods);
                sql.AppendLine(filterWarehouse);
                sql.AppendLine("GROUP BY a.Warehouse_No, w.Warehouse_Na, a.Goods_No, g.Goods_Name, a.ColorID, vgc.Color, a.Long");
                sql.AppendLine("ORDER BY a.Warehouse_No, w.Warehouse_Na, a.Goods_No, g.Goods_Name, a.ColorID, vgc.Color, a.Long");

                List<IDataParameter> para = new List<IDataParameter>();
                // @UserNo is always sent because filterWarehouse always references RightWare by
                // user; @Goods_No only when its placeholder was appended.
                IDataParameter pUser = da.AddParameter("@UserNo", DataAccess.DataType.AnsiString);
                pUser.Value = userNo;
                para.Add(pUser);
                if (!string.IsNullOrEmpty(goods_No))
                {
                    IDataParameter pGoods = da.AddParameter("@Goods_No", DataAccess.DataType.AnsiString);
                    pGoods.Value = goods_No;
                    para.Add(pGoods);
                }

                DataAccess.CommandStruct s = new DataAccess.CommandStruct();
                s.CommandText = sql.ToString();
                s.Parameters = para.ToArray();
                s.CommandType = CommandType.Text;
                ds = da.ExecuteQueryDataSet(s);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                da.Close();
                da.ManualConnection = false;
            }
            return ds;
        }

        private static string GetUsableStockTable(DataAccess da, string userNo, string warehouse_No, string tbWarehouse, string goods_No, string tbGoods, string sortingID, string applyOutID, string wareLoadOutID)
        {
            //取表名
            return GetUsableStockTable(da, userNo, warehouse_No, tbWarehouse, goods_No, tbGoods, sortingID, applyOutID, wareLoadOutID, string.Empty);
        }

        private static string GetUsableStockTable(DataAccess da, string userNo, string warehouse_No, string tbWarehouse, string goods_No, string tbGoods, string sortingID, string applyOutID, string wareLoadOutID, string registerKey)
        {
            // A new global temp table name is made per call and handed to p_GetUsableStock as
            // @DataTable; the same name is returned, so the caller can query that table after the
            // procedure has run on this DataAccess instance.
            string tabName = "##" + Guid.NewGuid().ToString("N");

            List<IDataParameter> para = new List<IDataParameter>();
            IDataParameter p = null;
            p = da.AddParameter("@Warehouse_No", DataAccess.DataType.AnsiString);
            p.Value = warehouse_No;
            para.Add(p);

            p = da.AddParameter("@WarehouseTable", DataAccess.DataType.AnsiString);
            p.Value = tbWarehouse;
            para.Add(p);

            p = da.AddParameter("@Goods_No", DataAccess.DataType.AnsiString);
            p.Value = goods_No;
            para.Add(p);

            p = da.AddParameter("@GoodsTable", DataAccess.DataType.AnsiString);
            p.Value = tbGoods;
            para.Add(p);

            p = da.AddParameter("@SortingID", DataAccess.DataType.AnsiString);
            p.Value = sortingID;
            para.Add(p);

            p = da.AddParameter("@ApplyOutID", DataAccess.DataType.AnsiString);
            p.Value = applyOutID;
            para.Add(p);

            // Every argument goes to the procedure as an AnsiString except @SpID, which is always
            // the integer 0.
            p = da.AddParameter("@SpID", DataAccess.DataType.Int32);
            p.Value = 0;
            para.Add(p);

            p = da.AddParameter("@WareLoadOutID", DataAccess.DataType.AnsiString);
            p.Value = wareLoadOutID;
            para.Add(p);

            p = da.AddParameter("@DataTable", DataAccess.DataType.AnsiString);
            p.Value = tabName;
            para.Add(p);

            // An empty or null registerKey omits @RegisterKey entirely rather than sending an
            // empty string.
            if (!string.IsNullOrEmpty(registerKey))
            {
                p = da.AddParameter("@RegisterKey", DataAccess.DataType.AnsiString);
                p.Value = registerKey;
                para.Add(p);
            }

            DataAccess.CommandStruct s = new DataAccess.CommandStruct();
            s.CommandText = "p_GetUsableStock";
            s.Parameters = para.ToArray();
            s.CommandType = CommandType.StoredProcedure;

            // The procedure runs as a non-query; nothing is read back here, and the result is only
            // the table name chosen above.
            da.ExecuteNonQuery(s);

            return tabName;
        }

        public static string GetUsableStockTable(Database db, DbConnection conn, string warehouse_No, string tbWarehouse, string goods_No, string tbGoods)
        {
            string tableName = DatabaseService.NewTempTableName();

            DbCommand cmd = db.GetStoredProcCommand("p_GetUsableStock");
            cmd.Connection = conn;

            db.AddInParameter(cmd, "@Warehouse_No", DbType.AnsiString, warehouse_No);
            db.AddInParameter(cmd, "@WarehouseTable", DbType.AnsiString, tbWarehouse);
            db.AddInParameter(cmd, "@Goods_No", DbType.AnsiString, goods_No);
            db.AddInParameter(cmd, "@GoodsTable", DbType.AnsiString, tbGoods);
            db.AddInParameter(cmd, "@DataTable", DbType.AnsiString, tableName);
            db.AddInParameter(cmd, "@IsTotal", DbType.Boolean, false);

            // ExecuteNonQuery on a command bound to conn needs conn to be open already; the caller
            // owns opening and closing it.
            cmd.ExecuteNonQuery();
            return tableName;
        }

        /// <summary>
        /// 取未完成期货临时表
        /// </summary>
        /// <param name="da"></param>
        /// <param name="sizeCount">尺寸个数</param>
        /// <param name="customer_ID">客户编码</param>
        /// <param name="goods_No">商品编码</param>
        /// <param name="sortingID">要排除的订货会编码，比如暂存状态下的本单排单</param>
        /// <param name="IsFilterCustomer">是否过滤客户</param>
        /// <returns></returns>
        public static string GetFuturesNotFinishTable(DataAccess da, int sizeCount, string customer_ID, string goods_No, string sortingID, out bool IsFilterCustomer)
        {
            // Three size lists come from one loop; with sizeCount 2 they are ",S1,S2",
            // ",(-1)*S1,(-1)*S2" and ",SUM(S1) S1,SUM(S2) S2", used for plain copies, negated
            // copies and the final totals.
            StringBuilder table_size1 = new StringBuilder();
            StringBuilder table_size2 = new StringBuilder();
            StringBuilder table_size3 = new StringBuilder();
            for (int i = 1; i <= sizeCount; i++)
            {
                table_size1.AppendFormat(",S{0}", i);
                table_size2.AppendFormat(",(-1)*S{0}", i);
                table_size3.AppendFormat(",SUM(S{0}) S{0}", i);
            }
            string tableName1 = "##" + Guid.NewGuid().ToString("N");

            //期货临时表
            StringBuilder sqlTmpTable = new StringBuilder();
            // SELECT TOP 0 ... INTO copies the ColorID, Long and size column definitions from
            // DeliveryDetail without any rows, and runs by itself before the batch so the INSERTs
            // have their target.
            sqlTmpTable.AppendFormat("SELECT TOP 0 ColorID,Long{0} INTO [{1}] FROM DeliveryDetail", table_size1, tableName1);
            da.ExecuteNonQuery(sqlTmpTable.ToString());

            IsFilterCustomer = false;
            string filterCust = string.Empty;
            // Customer filtering applies only when a customer is given and the
            // ShowACustomerFutures option converts to true; the out flag reports which case was
            // taken, and otherwise futures across all customers are netted.
            if (!string.IsNullOrEmpty(customer_ID) && ConvertService.ConvertToBool(Generic.GetOptions("ShowACustomerFutures")))
            {
                IsFilterCustomer = true;
                filterCust = " AND A.Customer_ID=@Customer_ID ";
            }
            //订货会中已生成订货单的(包括发货与零售)
            sqlTmpTable.Length = 0;
            // Posted futures order quantities are inserted as positive values.
            sqlTmpTable.AppendFormat("INSERT INTO [{0}] (ColorID,Long{1})", tableName1, table_size1);
            sqlTmpTable.AppendFormat("   SELECT ColorID,Long{0} ", table_size1);
            sqlTmpTable.AppendLine("     FROM Orders A INNER JOIN OrderGoods B ON A.OrderID = B.OrderID");
            sqlTmpTable.AppendLine("         INNER JOIN OrderDetail C ON B.OrderGoodsID = C.OrderGoodsID");
            sqlTmpTable.AppendFormat("     WHERE Type = '期货' AND A.Posted = 1 AND B.Goods_No=@Goods_No{0} \n", filterCust);
            //订货会中未生成订货单非退库(金额与成本明细)
            sqlTmpTable.AppendFormat("INSERT INTO [{0}] (ColorID,Long{1})", tableName1, table_size1);
            // Negative rows: sorting lines with Flag 0 or NULL whose sorting has neither a
            // Delivery nor a SortDetail row.
            sqlTmpTable.AppendFormat("   SELECT ColorID,Long{0} ", table_size2);
            sqlTmpTable.AppendLine("     FROM Sorting A INNER JOIN SortingGoods B ON A.SortingID = B.SortingID");
            sqlTmpTable.AppendLine("         INNER JOIN SortingDetail C ON B.SortingGoodsID = C.SortingGoodsID");
            sqlTmpTable.AppendLine("     WHERE (A.Flag = 0 OR A.Flag IS NULL) AND A.Type = '期货'");
            sqlTmpTable.AppendLine("         AND NOT EXISTS (SELECT SortingID FROM Delivery WHERE NOT SortingID IS NULL AND SortingID = A.SortingID)");
            sqlTmpTable.AppendLine("         AND NOT EXISTS (SELECT SortingID FROM SortDetail WHERE NOT SortingID IS NULL AND SortingID = A.SortingID)");
            sqlTmpTable.AppendFormat("       AND B.Goods_No=@Goods_No{0} \n", filterCust);
            //发货单
            sqlTmpTable.AppendFormat("INSERT INTO [{0}] (ColorID,Long{1})", tableName1, table_size1);
            // Futures deliveries of Type 1 or 2 are subtracted as well.
            sqlTmpTable.AppendFormat("   SELECT ColorID,Long{0} ", table_size2);
            sqlTmpTable.AppendLine("     FROM Delivery A INNER JOIN DeliveryGoods B ON A.DeliveryID = B.DeliveryID");
            sqlTmpTable.AppendLine("         INNER JOIN DeliveryDetail C ON B.DeliveryGoodsID = C.DeliveryGoodsID");
            sqlTmpTable.AppendLine("     WHERE A.Type IN (1,2) AND A.Mode = '期货'");
            sqlTmpTable.AppendFormat("       AND B.Goods_No=@Goods_No{0} \n", filterCust);
            //订货会未生成订货单的排单
            if (!string.IsNullOrEmpty(sortingID))
            {
                // The SortingID exclusion joins filterCust only now, so it affects the last insert
                // alone; the three inserts above were built with the earlier string.
                filterCust += " AND A.SortingID <>@SortingID  ";
            }

            // Sorted lines from SortDetail whose futures sorting has no delivery yet are
            // subtracted too, skipping the excluded sorting when one is given.
            sqlTmpTable.AppendFormat("INSERT INTO [{0}] (ColorID,Long{1})", tableName1, table_size1);
            sqlTmpTable.AppendFormat("   SELECT ColorID,Long{0} ", table_size2);
            sqlTmpTable.AppendLine("     FROM Sorting A INNER JOIN SortDetail B ON A.SortingID = B.SortingID");
            sqlTmpTable.AppendLine("     WHERE A.Type = '期货' ");
            sqlTmpTable.AppendLine("         AND NOT EXISTS (SELECT SortingID FROM Delivery WHERE NOT SortingID IS NULL AND SortingID = A.SortingID)");
            sqlTmpTable.AppendFormat("       AND B.Goods_No=@Goods_No{0} \n", filterCust);
            //期货合并处理
            string tableName2 = Generic.GetTempTableName();
            // The last statement sums all signed rows per ColorID and Long into a second temp
            // table. Example: an order of 10 in S1 with 4 delivered and 3 sorted but undelivered
            // leaves S1 = 3.
            sqlTmpTable.AppendFormat("   SELECT ColorID,Long{0} INTO [{1}]", table_size3, tableName2);
            sqlTmpTable.AppendFormat("   FROM [{0}]", tableName1);
            sqlTmpTable.AppendLine("     GROUP BY ColorID, Long");

            // All three parameters are always sent even when the SQL uses only some of them;
            // @Customer_ID appears only with the customer filter and @SortingID only when
            // sortingID is set.
            IDataParameter[] parameters = new IDataParameter[]
            {
                da.AddParameter("@Customer_ID",DataAccess.DataType.AnsiString),
                da.AddParameter("@Goods_No", DataAccess.DataType.AnsiString)
                ,da.AddParameter("@SortingID", DataAccess.DataType.AnsiString)
            };
            parameters[0].Value = customer_ID;
            parameters[1].Value = goods_No;
            parameters[2].Value = sortingID;

            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sqlTmpTable.ToString();
            cs.Parameters = parameters;
            cs.CommandType = CommandType.Text;

            // All inserts and the final SELECT INTO run as one batch; tableName1 serves as the
            // working table and tableName2, from Generic.GetTempTableName, is the name returned.
            da.ExecuteNonQuery(cs);

            return tableName2;
        }

        #endregion

        #region 可用库存（含临时未完成期货）
        /// <summary>
        /// 获取可用库存（含临时未完成期货）
        /// 用于结算（批发、零售），期货转发单
        /// </summary>
        /// <param name="userNo">用户编码</param>
        /// <param name="warehouse_No">仓库编码</param>
        /// <param name="customer_ID">客户编码</param>
        /// <param name="goods_No">商品编码</param>
        /// <param name="sortingID">要排除的订货会编码，比如暂存状态下的本单排单</param>
        /// <param name="applyOutID">指令单编码</param>
        /// <param name="wareLoadOutID">装车单编码</param>
        /// <returns></returns>
        public static DataSet GetUsableStockIncludeFuturesNotFinishTable(string userNo, string warehouse_No, string customer_ID, string goods_No, string sortingID, string applyOutID,string wareLoadOutID)
        {
            // Seven-argument entry point; it supplies string.Empty as the eighth argument and
            // returns that overload's DataSet unchanged.
            return GetUsableStockIncludeFuturesNotFinishTable(userNo, warehouse_No, customer_ID, goods_No, sortingID, applyOutID, wareLoadOutID, string.Empty);
        }
        #endregion
    }
}
