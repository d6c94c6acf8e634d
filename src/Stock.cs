/*
 * Reads stock quantities from SQL Server and returns them as DataSets, one row per goods, color
 * and Long value with one column per size, scoped by warehouse, goods, user rights or customer.
 * The usable-stock overloads fill omitted arguments with empty strings and forward them into the
 * twelve-parameter GetUsableStock. That overload narrows goods and warehouses into global
 * temporary tables, has p_GetUsableStock fill another one, then joins names and colors and trims
 * key columns before returning. The single-cell GetUsableStock sits on top of that chain and picks
 * one quantity out of its result. Each method runs all its statements through one DataAccess with
 * ManualConnection set (cleared in finally) or inside one open DbConnection, so the temporary
 * tables of a call and the statements that read them stay together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Regent.DB;
using Torvoza.Core;

namespace Torvoza.Fgs.DAL
{
    public partial class Stock
    {
        /// <summary>
        /// Returns the usable quantity of one size of one goods/color/Long combination, or 0 when
        /// no row matches or the cell is null. It runs the full usable-stock query and then picks
        /// the value out in memory. When both warehouse_No and goods_No are given, the rights
        /// branches that use the user number are skipped.
        /// </summary>
        public static int GetUsableStock(string warehouse_No, string goods_No, string colorID, string glong, string sizeFieldName)
        {
            // Eight arguments select the overload whose later arguments all reach the
            // twelve-parameter overload as empty strings. The user number is empty, which only
            // matters if warehouse_No or goods_No is empty and a rights table is consulted.
            System.Data.DataSet ds1 = GetUsableStock(string.Empty, warehouse_No, null, goods_No, null, string.Empty, string.Empty, string.Empty);
            // Exact equality on the three keys. The chain trims spaces and strips carriage returns
            // from these columns before returning, so a stored ' A01\r' compares equal to 'A01'.
            string filterExpress = string.Format("Goods_No='{0}' AND ColorID='{1}' AND Long='{2}'", goods_No, colorID, glong);
            // When several rows match, only the first row's value is used.
            System.Data.DataRow[] rows = ds1.Tables[0].Select(filterExpress);
            if (rows.Length > 0)
            {
                // sizeFieldName names the column to read; a name the result table lacks makes the
                // DataRow indexer throw rather than return 0.
                object obj = rows[0][sizeFieldName];
                // A null cell counts as zero stock. Otherwise the value goes through its string
                // form, so a numeric type whose text carries a decimal point, such as '5.0', makes
                // int.Parse throw FormatException.
                if ((obj == DBNull.Value) || (obj == null)) return 0;
                else
                    return int.Parse(obj.ToString());
            }
            else
                return 0;
        }
        /// <summary>
        /// Entry point taking a registration key. It passes PuRenoticeID and delivery ID as empty
        /// strings to the eleven-parameter overload.
        /// </summary>
        public static System.Data.DataSet GetUsableStock(string userNo, string warehouse_No, System.Data.DataSet dsWarehouse,
             string goods_No, System.Data.DataSet dsGoods, string sortingID, string applyOutID, string wareLoadOutID, string registerKey)
        {
            return GetUsableStock(userNo, warehouse_No, dsWarehouse, goods_No, dsGoods, sortingID, applyOutID, wareLoadOutID, string.Empty, registerKey, string.Empty);
        }
        /// <summary>
        /// Adds the PuRenoticeID argument; the delivery ID is passed empty.
        /// </summary>
        public static System.Data.DataSet GetUsableStock(string userNo, string warehouse_No, System.Data.DataSet dsWarehouse,
            string goods_No, System.Data.DataSet dsGoods, string sortingID, string applyOutID, string wareLoadOutID, string puRenoticeID, string registerKey)
        {
            return GetUsableStock(userNo, warehouse_No, dsWarehouse, goods_No, dsGoods, sortingID, applyOutID, wareLoadOutID, puRenoticeID, registerKey, string.Empty);
        }
        /// <summary>
        /// Adds the delivery ID. It is the last link before the twelve-parameter overload, to which
        /// it passes an empty PuReturnID.
        /// </summary>
        public static System.Data.DataSet GetUsableStock(string userNo, string warehouse_No, System.Data.DataSet dsWarehouse,
            string goods_No, System.Data.DataSet dsGoods, string sortingID, string applyOutID, string wareLoadOutID, string puRenoticeID, string registerKey, string deliveryId)
        {
            return GetUsableStock(userNo, warehouse_No, dsWarehouse, goods_No, dsGoods, sortingID, applyOutID, wareLoadOutID, puRenoticeID, registerKey, deliveryId, string.Empty);
        }

        /// <summary>
        /// Has the same parameter list and runs the same sequence as the twelve-parameter
        /// GetUsableStock further down. It narrows goods and warehouses into temporary tables,
        /// calls p_GetUsableStock to fill a result table, joins in names and colors, trims the key
        /// columns and returns the rows.
        /// </summary>
        public static System.Data.DataSet GetUsableStock1(string userNo, string warehouse_No, System.Data.DataSet dsWarehouse,
           string goods_No, System.Data.DataSet dsGoods, string sortingID, string applyOutID, string wareLoadOutID, string puRenoticeID, string registerKey, string deliveryId,string puReturnId)
        {
            DataAccess command = new DataAccess();
            try
            {
                // Set before the first statement and cleared only in finally. The rights queries,
                // the procedure call and the follow-up SELECT INTO, UPDATE and SELECT all go
                // through this one DataAccess, and the temporary tables they pass around by name
                // are made and read within this call.
                command.ManualConnection = true;
                // An empty table name is what the procedure receives when a single code is given
                // or, for warehouses, when the user may see all of them.
                string goodsTable = string.Empty;
                string warehouseTable = string.Empty;
                string dataTable;
                // Goods scope: a single goods number goes to the procedure as @Goods_No and the
                // goods table stays empty. Otherwise a table of goods numbers is named in
                // @GoodsTable.
                if (string.IsNullOrEmpty(goods_No))
                {
                    if (dsGoods == null)
                    {
                        string userRightGoodsTable = "RightBrand";
                        // When the user is limited to some brands, the goods of those brands are
                        // copied into a new global temporary table. Its name is '##' plus a GUID
                        // in format N (32 hex digits, no dashes), so concurrent calls get distinct
                        // tables.
                        if (!ExistsAllRightForBrand(userNo, false, out userRightGoodsTable))
                        {
                            goodsTable = "##" + Guid.NewGuid().ToString("N");
                            System.Text.StringBuilder sqlCmd = new System.Text.StringBuilder();
                            // DISTINCT keeps one row per goods number even when several RightBrand
                            // rows for the user lead to the same goods.
                            sqlCmd.AppendFormat("SELECT DISTINCT g.Goods_No INTO [{0}] FROM Goods g", goodsTable); sqlCmd.AppendLine();
                            sqlCmd.AppendLine("INNER JOIN RightBrand rb ON g.Brand=rb.Brand"); sqlCmd.AppendLine("WHERE rb.UserNo=@UserNo");
                            IDataParameter[] parameters = new IDataParameter[] { command.AddParameter("@UserNo", DataAccess.DataType.String) };
                            parameters[0].Value = userNo;
                            DataAccess.CommandStruct csGoods = new DataAccess.CommandStruct();
                            csGoods.CommandText = sqlCmd.ToString(); csGoods.Parameters = parameters; csGoods.CommandType = CommandType.Text;
                            command.ExecuteNonQuery(csGoods);
                        }
                        else
                        {
                            // With full brand rights, the base Goods table itself serves as the
                            // goods list.
                            goodsTable = "Goods";
                        }
                    }
                    else
                    {
                        // A caller-supplied list takes precedence over rights. Its first column is
                        // renamed to Goods_No in place, so the caller's DataSet changes too.
                        // DataTableToSqlTmpTable uploads it and returns the temporary table's
                        // name.
                        System.Data.DataTable dt = dsGoods.Tables[0];
                        dt.Columns[0].ColumnName = "Goods_No";
                        goodsTable = command.DataTableToSqlTmpTable(string.Empty, dt);
                    }
                }
                // Warehouse scope follows the same pattern with one difference: full warehouse
                // rights leave warehouseTable empty instead of naming the Warehouse table.
                if (string.IsNullOrEmpty(warehouse_No))
                {
                    if (dsWarehouse == null)
                    {
                        string userRightWareTable = "RightWare";
                        // userRightWareTable is passed by ref and then used as the join target
                        // below, so whatever table name ExistsAllRightForWarehouse leaves in it is
                        // the one queried.
                        if (!Generic.ExistsAllRightForWarehouse(userNo, true, ref userRightWareTable))
                        {
                            warehouseTable = "##" + Guid.NewGuid().ToString("N");
                            System.Text.StringBuilder sqlCmd = new System.Text.StringBuilder();
                            sqlCmd.AppendFormat("SELECT DISTINCT w.Warehouse_No INTO [{0}] FROM Warehouse w", warehouseTable); sqlCmd.AppendLine();
                            sqlCmd.AppendFormat("INNER JOIN [{0}] rw ON w.Warehouse_No=rw.Warehouse_No", userRightWareTable); sqlCmd.AppendLine();
                            sqlCmd.AppendLine("WHERE rw.UserNo=@UserNo");
                            IDataParameter[] parameters = new IDataParameter[] { command.AddParameter("@UserNo", DataAccess.DataType.String) };
                            parameters[0].Value = userNo;
                            DataAccess.CommandStruct csWare = new DataAccess.CommandStruct();
                            csWare.CommandText = sqlCmd.ToString(); csWare.Parameters = parameters; csWare.CommandType = CommandType.Text;
                            command.ExecuteNonQuery(csWare);
                        }
                    }
                    else
                    {
                        // Renames the caller's first column in place before uploading it, as for
                        // goods.
                        System.Data.DataTable dt = dsWarehouse.Tables[0];
                        dt.Columns[0].ColumnName = "Warehouse_No";
                        warehouseTable = command.DataTableToSqlTmpTable(string.Empty, dt);
                    }
                }

                // The output table is only named here. The SELECT below reads from it, so
                // p_GetUsableStock has to create and fill a table under this name.
                dataTable = "##" + Guid.NewGuid().ToString("N");
                System.Collections.Generic.List<IDataParameter> listParas = new System.Collections.Generic.List<IDataParameter>();
                // Every scope and invoice argument is sent. The overload chain turns omitted
                // invoice numbers into empty strings, so the procedure gets empty values rather
                // than missing parameters for them.
                IDataParameter sqlParameter = command.AddParameter("@Warehouse_No", DataAccess.DataType.String);
                sqlParameter.Value = warehouse_No;
                listParas.Add(sqlParameter);
                sqlParameter = command.AddParameter("@WarehouseTable", DataAccess.DataType.String);
                sqlParameter.Value = warehouseTable;
                listParas.Add(sqlParameter);
                sqlParameter = command.AddParameter("@Goods_No", DataAccess.DataType.String);
                sqlParameter.Value = goods_No;
                listParas.Add(sqlParameter);
                sqlParameter = command.AddParameter("@GoodsTable", DataAccess.DataType.String);
                sqlParameter.Value = goodsTable;
                listParas.Add(sqlParameter);
                sqlParameter = command.AddParameter("@SortingID", DataAccess.DataType.String);
                sqlParameter.Value = sortingID;
                listParas.Add(sqlParameter);
                sqlParameter = command.AddParameter("@ApplyOutID", DataAccess.DataType.String);
                sqlParameter.Value = applyOutID;
                listParas.Add(sqlParameter);
                sqlParameter = command.AddParameter("@SpID", DataAccess.DataType.Int);
                sqlParameter.Value = 0;
                listParas.Add(sqlParameter);
                sqlParameter = command.AddParameter("@WareLoadOutID", DataAccess.DataType.String);
                sqlParameter.Value = wareLoadOutID;
                listParas.Add(sqlParameter);
                sqlParameter = command.AddParameter("@PuRenoticeID", DataAccess.DataType.String);
                sqlParameter.Value = puRenoticeID;
                listParas.Add(sqlParameter);
                sqlParameter = command.AddParameter("@DeliveryID", DataAccess.DataType.String);
                sqlParameter.Value = deliveryId;
                listParas.Add(sqlParameter);
                sqlParameter = command.AddParameter("@PuReturnID", DataAccess.DataType.String);
                sqlParameter.Value = puReturnId;
                listParas.Add(sqlParameter);
                sqlParameter = command.AddParameter("@DataTable", DataAccess.DataType.String);
                sqlParameter.Value = dataTable;
                listParas.Add(sqlParameter);
                // @RegisterKey is the only optional parameter: when the key is null or empty it is
                // left out of the call altogether.
                if (!string.IsNullOrEmpty(registerKey))
                {
                    sqlParameter = command.AddParameter("@RegisterKey", DataAccess.DataType.String);
                    sqlParameter.Value = registerKey;
                    listParas.Add(sqlParameter);
                }
                DataAccess.CommandStruct commandStruct = new DataAccess.CommandStruct();
                commandStruct.CommandText = "p_GetUsableStock";
                commandStruct.Parameters = listParas.ToArray();
                commandStruct.CommandType = CommandType.StoredProcedure;
                // Run as a non-query because the procedure's output is the temporary table, not a
                // result set.
                command.ExecuteNonQuery(commandStruct);
                // GetTempTableName supplies the name for the enriched copy; unlike the GUID names,
                // it is written into the SQL below without brackets.
                string goodsTmpTable = Generic.GetTempTableName();
                System.Text.StringBuilder sbSQL = new System.Text.StringBuilder();
                // Adds Goods_Name, Color and Size_Class after the procedure's own columns. The
                // inner joins drop any stock row whose goods number has no Goods record or whose
                // goods/color pair is missing from vGoodsColor.
                sbSQL.AppendLine("SELECT a.*,g.Goods_Name,clr.Color,g.Size_Class");
                sbSQL.AppendFormat("INTO {0} \n", goodsTmpTable);
                sbSQL.AppendFormat("FROM [{0}] a", dataTable); sbSQL.AppendLine();
                sbSQL.AppendLine("INNER JOIN Goods g ON a.Goods_No=g.Goods_No");
                sbSQL.AppendLine("INNER JOIN vGoodsColor clr ON a.Goods_No=clr.Goods_No AND a.ColorID=clr.ColorID");

                // SELECT INTO creates the copy, so the trimming UPDATE changes it without touching
                // the procedure's table.
                command.ExecuteNonQuery(sbSQL.ToString());

                sbSQL.Clear();
                // Spaces are trimmed first, then every carriage return is removed. Example: '
                // A01\r' becomes 'A01', but 'A01 \r' becomes 'A01 ', because RTRIM runs while the
                // carriage return is still the last character.
                sbSQL.AppendLine("UPDATE A SET A.Goods_No = REPLACE(RTRIM(LTRIM(A.Goods_No)),CHAR(13),'')");
                sbSQL.AppendLine("     ,A.ColorID = REPLACE(RTRIM(LTRIM(A.ColorID)),CHAR(13),'')");
                sbSQL.AppendLine("     ,A.Long = REPLACE(RTRIM(LTRIM(A.Long)),CHAR(13),'')");
                sbSQL.AppendLine("FROM " + goodsTmpTable + " A ");

                command.ExecuteNonQuery(sbSQL.ToString());

                sbSQL.Clear();
                // Read only after the UPDATE, so callers see the cleaned keys.
                sbSQL.AppendLine("SELECT * FROM " + goodsTmpTable);
                System.Data.DataSet dsRet = command.ExecuteQueryDataSet(sbSQL.ToString());

                System.Data.DataTable dataTableRet = dsRet.Tables[0];
                // Moves the five identifying columns to the front in a fixed order; the remaining
                // columns keep their relative order behind them. SetOrdinal throws if any of these
                // columns is missing from the result.
                dataTableRet.Columns["Goods_No"].SetOrdinal(0);
                dataTableRet.Columns["Goods_Name"].SetOrdinal(1);
                dataTableRet.Columns["ColorID"].SetOrdinal(2);
                dataTableRet.Columns["Color"].SetOrdinal(3);
                dataTableRet.Columns["Long"].SetOrdinal(4);
                return dsRet;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Runs whether or not a step failed; ManualConnection is reset after the
                // DataAccess is closed.
                command.Close();
                command.ManualConnection = false;
            }
        }
       
        /// <summary>
        /// The overload the GetUsableStock chain ends in; its steps match GetUsableStock1 statement
        /// for statement. Rights or caller lists define the goods and warehouse scope, and
        /// p_GetUsableStock fills a GUID-named table. The rows come back joined to Goods and
        /// vGoodsColor, with trimmed keys and Goods_No, Goods_Name, ColorID, Color and Long as the
        /// first five columns.
        /// </summary>
        public static System.Data.DataSet GetUsableStock(string userNo, string warehouse_No, System.Data.DataSet dsWarehouse,
        string goods_No, System.Data.DataSet dsGoods, string sortingID, string applyOutID, string wareLoadOutID, string puRenoticeID, string registerKey, string deliveryId,string puReturnId)
        {
            DataAccess command = new DataAccess();
            try
            {
                // Held for the whole call so every temporary table and the statements reading it
                // stay on one DataAccess; cleared in finally.
                command.ManualConnection = true;
                string goodsTable = string.Empty;
                string warehouseTable = string.Empty;
                string dataTable;
                // An empty goods_No with a null dsGoods means all goods the user may see; a
                // non-null dsGoods replaces the rights check and is used as given.
                if (string.IsNullOrEmpty(goods_No))
                {
                    if (dsGoods == null)
                    {
                        string userRightGoodsTable = "RightBrand";
                        if (!ExistsAllRightForBrand(userNo, false, out userRightGoodsTable))
                        {
                            goodsTable = "##" + Guid.NewGuid().ToString("N");
                            System.Text.StringBuilder sqlCmd = new System.Text.StringBuilder();
                            sqlCmd.AppendFormat("SELECT DISTINCT g.Goods_No INTO [{0}] FROM Goods g", goodsTable); sqlCmd.AppendLine();
                            sqlCmd.AppendLine("INNER JOIN RightBrand rb ON g.Brand=rb.Brand"); sqlCmd.AppendLine("WHERE rb.UserNo=@UserNo");
                            IDataParameter[] parameters = new IDataParameter[] { command.AddParameter("@UserNo", DataAccess.DataType.String) };
                            parameters[0].Value = userNo;
                            DataAccess.CommandStruct csGoods = new DataAccess.CommandStruct();
                            csGoods.CommandText = sqlCmd.ToString(); csGoods.Parameters = parameters; csGoods.CommandType = CommandType.Text;
                            command.ExecuteNonQuery(csGoods);
                        }
                        else
                        {
                            goodsTable = "Goods";
                        }
                    }
                    else
                    {
                        // Renames the caller's first column in place before upload.
                        System.Data.DataTable dt = dsGoods.Tables[0];
                        dt.Columns[0].ColumnName = "Goods_No";
                        goodsTable = command.DataTableToSqlTmpTable(string.Empty, dt);
                    }
                }
                // With a warehouse number the scope table stays empty. Full rights also leave it
                // empty, while partial rights build a '##' GUID table from the rights table the
                // helper names.
                if (string.IsNullOrEmpty(warehouse_No))
                {
                    if (dsWarehouse == null)
                    {
                        string userRightWareTable = "RightWare";
                        if (!Generic.ExistsAllRightForWarehouse(userNo, true, ref userRightWareTable))
                        {
                            warehouseTable = "##" + Guid.NewGuid().ToString("N");
                            System.Text.StringBuilder sqlCmd = new System.Text.StringBuilder();
                            sqlCmd.AppendFormat("SELECT DISTINCT w.Warehouse_No INTO [{0}] FROM Warehouse w", warehouseTable); sqlCmd.AppendLine();
                            sqlCmd.AppendFormat("INNER JOIN [{0}] rw ON w.Warehouse_No=rw.Warehouse_No", userRightWareTable); sqlCmd.AppendLine();
                            sqlCmd.AppendLine("WHERE rw.UserNo=@UserNo");
                            IDataParameter[] parameters = new IDataParameter[] { command.AddParameter("@UserNo", DataAccess.DataType.String) };
                            parameters[0].Value = userNo;
                            DataAccess.CommandStruct csWare = new DataAccess.CommandStruct();
                            csWare.CommandText = sqlCmd.ToString(); csWare.Parameters = parameters; csWare.CommandType = CommandType.Text;
                            command.ExecuteNonQuery(csWare);
                        }
                    }
                    else
                    {
                        System.Data.DataTable dt = dsWarehouse.Tables[0];
                        dt.Columns[0].ColumnName = "Warehouse_No";
                        warehouseTable = command.DataTableToSqlTmpTable(string.Empty, dt);
                    }
                }

                // Named here; p_GetUsableStock creates and fills it.
                dataTable = "##" + Guid.NewGuid().ToString("N");
                System.Collections.Generic.List<IDataParameter> listParas = new System.Collections.Generic.List<IDataParameter>();
                IDataParameter sqlParameter = command.AddParameter("@Warehouse_No", DataAccess.DataType.String);
                sqlParameter.Value = warehouse_No;
                listParas.Add(sqlParameter);
                sqlParameter = command.AddParameter("@WarehouseTable", DataAccess.DataType.String);
                sqlParameter.Value = warehouseTable;
                listParas.Add(sqlParameter);
                sqlParameter = command.AddParameter("@Goods_No", DataAccess.DataType.String);
                sqlParameter.Value = goods_No;
                listParas.Add(sqlParameter);
                sqlParameter = command.AddParameter("@GoodsTable", DataAccess.DataType.String);
                sqlParameter.Value = goodsTable;
                listParas.Add(sqlParameter);
                sqlParameter = command.AddParameter("@SortingID", DataAccess.DataType.String);
                sqlParameter.Value = sortingID;
                listParas.Add(sqlParameter);
                sqlParameter = command.AddParameter("@ApplyOutID", DataAccess.DataType.String);
                sqlParameter.Value = applyOutID;
                listParas.Add(sqlParameter);
                sqlParameter = command.AddParameter("@SpID", DataAccess.DataType.Int);
                sqlParameter.Value = 0;
                listParas.Add(sqlParameter);
                sqlParameter = command.AddParameter("@WareLoadOutID", DataAccess.DataType.String);
                sqlParameter.Value = wareLoadOutID;
                listParas.Add(sqlParameter);
                sqlParameter = command.AddParameter("@PuRenoticeID", DataAccess.DataType.String);
                sqlParameter.Value = puRenoticeID;
                listParas.Add(sqlParameter);
                sqlParameter = command.AddParameter("@DeliveryID", DataAccess.DataType.String);
                sqlParameter.Value = deliveryId;
                listParas.Add(sqlParameter);
                sqlParameter = command.AddParameter("@PuReturnID", DataAccess.DataType.String);
                sqlParameter.Value = puReturnId;
                listParas.Add(sqlParameter);
                sqlParameter = command.AddParameter("@DataTable", DataAccess.DataType.String);
                sqlParameter.Value = dataTable;
                listParas.Add(sqlParameter);
                // Omitted entirely when the key is null or empty.
                if (!string.IsNullOrEmpty(registerKey))
                {
                    sqlParameter = command.AddParameter("@RegisterKey", DataAccess.DataType.String);
                    sqlParameter.Value = registerKey;
                    listParas.Add(sqlParameter);
                }
                DataAccess.CommandStruct commandStruct = new DataAccess.CommandStruct();
                commandStruct.CommandText = "p_GetUsableStock";
                commandStruct.Parameters = listParas.ToArray();
                commandStruct.CommandType = CommandType.StoredProcedure;
                command.ExecuteNonQuery(commandStruct);
                string goodsTmpTable = Generic.GetTempTableName();
                System.Text.StringBuilder sbSQL = new System.Text.StringBuilder();
                // Inner joins drop rows lacking a Goods record or a vGoodsColor match.
                sbSQL.AppendLine("SELECT a.*,g.Goods_Name,clr.Color,g.Size_Class");
                sbSQL.AppendFormat("INTO {0} \n", goodsTmpTable);
                sbSQL.AppendFormat("FROM [{0}] a", dataTable); sbSQL.AppendLine();
                sbSQL.AppendLine("INNER JOIN Goods g ON a.Goods_No=g.Goods_No");
                sbSQL.AppendLine("INNER JOIN vGoodsColor clr ON a.Goods_No=clr.Goods_No AND a.ColorID=clr.ColorID");

                command.ExecuteNonQuery(sbSQL.ToString());
                
                sbSQL.Clear();
                // Trims spaces, then strips carriage returns from the copy's three key columns;
                // the single-cell GetUsableStock filters on exactly these values.
                sbSQL.AppendLine("UPDATE A SET A.Goods_No = REPLACE(RTRIM(LTRIM(A.Goods_No)),CHAR(13),'')");
                sbSQL.AppendLine("     ,A.ColorID = REPLACE(RTRIM(LTRIM(A.ColorID)),CHAR(13),'')");
                sbSQL.AppendLine("     ,A.Long = REPLACE(RTRIM(LTRIM(A.Long)),CHAR(13),'')");
                sbSQL.AppendLine("FROM " + goodsTmpTable + " A ");
                
                command.ExecuteNonQuery(sbSQL.ToString());

                sbSQL.Clear();
                sbSQL.AppendLine("SELECT * FROM " + goodsTmpTable);
                System.Data.DataSet dsRet = command.ExecuteQueryDataSet(sbSQL.ToString());

                System.Data.DataTable dataTableRet = dsRet.Tables[0];
                // Puts the first five columns in fixed order; a missing column throws.
                dataTableRet.Columns["Goods_No"].SetOrdinal(0);
                dataTableRet.Columns["Goods_Name"].SetOrdinal(1);
                dataTableRet.Columns["ColorID"].SetOrdinal(2);
                dataTableRet.Columns["Color"].SetOrdinal(3);
                dataTableRet.Columns["Long"].SetOrdinal(4);
                return dsRet;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Always runs, including after a failure.
                command.Close();
                command.ManualConnection = false;
            }
        }
        /// <summary>
        /// Eight-parameter form without a registration key. Every later argument becomes an empty
        /// string on the way to the twelve-parameter overload.
        /// </summary>
        public static System.Data.DataSet GetUsableStock(string userNo, string warehouse_No, System.Data.DataSet dsWarehouse,
            string goods_No, System.Data.DataSet dsGoods, string sortingID, string applyOutID, string wareLoadOutID)
        {
            //返回数据集
            return GetUsableStock(userNo, warehouse_No, dsWarehouse, goods_No, dsGoods, sortingID, applyOutID, wareLoadOutID, string.Empty, string.Empty, string.Empty);
        }
        public static System.Data.DataSet GetUsableStock(string userNo, string warehouse_No, string goods_No, System.Data.DataSet dsGoods, string deliveryAdviceID, string registerKey)
        {
            System.Data.DataSet dsRet = null;
            // maxSizeCount decides how many size columns S1..Sn are written; with 3 the insert
            // column list becomes ', S1, S2, S3'.
            int maxSizeCount = Generic.GetMaxSizeCount();
            System.Text.StringBuilder sbColumn = new System.Text.StringBuilder();

            DataAccess command = new DataAccess();
            try
            {
                command.ManualConnection = true;

                // Goods scope is built exactly as in the twelve-parameter overload; this overload
                // has no warehouse scope block.
                string goodsTable = string.Empty; string dataTable;
                if (string.IsNullOrEmpty(goods_No))
                {
                    if (dsGoods == null)
                    {
                        string userRightGoodsTable = "RightBrand";
                        if (!ExistsAllRightForBrand(userNo, false, out userRightGoodsTable))
                        {
                            goodsTable = "##" + Guid.NewGuid().ToString("N");
                            System.Text.StringBuilder sqlCmd = new System.Text.StringBuilder();
                            sqlCmd.AppendFormat("SELECT DISTINCT g.Goods_No INTO [{0}] FROM Goods g", goodsTable); sqlCmd.AppendLine();
                            sqlCmd.AppendLine("INNER JOIN RightBrand rb ON g.Brand=rb.Brand"); sqlCmd.AppendLine("WHERE rb.UserNo=@UserNo");
                            IDataParameter[] parameters = new IDataParameter[] { command.AddParameter("@UserNo", DataAccess.DataType.String) };
                            parameters[0].Value = userNo;
                            DataAccess.CommandStruct csGoods = new DataAccess.CommandStruct();
                            csGoods.CommandText = sqlCmd.ToString(); csGoods.Parameters = parameters; csGoods.CommandType = CommandType.Text;
                            command.ExecuteNonQuery(csGoods);
                        }
                        else
                        {
                            goodsTable = "Goods";
                        }
                    }
                    else
                    {
                        System.Data.DataTable dt = dsGoods.Tables[0];
                        dt.Columns[0].ColumnName = "Goods_No";
                        goodsTable = command.DataTableToSqlTmpTable(string.Empty, dt);
                    }
                }

                // Named here and filled by the procedure; the delivery-advice rows below are
                // inserted into the same table.
                dataTable = "##" + Guid.NewGuid().ToString("N");

                System.Collections.Generic.List<IDataParameter> listParas = new System.Collections.Generic.List<IDataParameter>();
                IDataParameter sqlParameter = command.AddParameter("@Warehouse_No", DataAccess.DataType.String);
                sqlParameter.Value = warehouse_No;
                listParas.Add(sqlParameter);
                sqlParameter = command.AddParameter("@WarehouseTable", DataAccess.DataType.String);
                // Always empty here; the warehouse is given only by number.
                sqlParameter.Value = string.Empty;
                listParas.Add(sqlParameter);
                sqlParameter = command.AddParameter("@Goods_No", DataAccess.DataType.String);
                sqlParameter.Value = goods_No;
                listParas.Add(sqlParameter);
                sqlParameter = command.AddParameter("@GoodsTable", DataAccess.DataType.String);
                sqlParameter.Value = goodsTable;
                listParas.Add(sqlParameter);
                sqlParameter = command.AddParameter("@SpID", DataAccess.DataType.Int);
                sqlParameter.Value = 0;
                listParas.Add(sqlParameter);
                sqlParameter = command.AddParameter("@DataTable", DataAccess.DataType.String);
                sqlParameter.Value = dataTable;
                listParas.Add(sqlParameter);
                if (!string.IsNullOrEmpty(registerKey))
                {
                    sqlParameter = command.AddParameter("@RegisterKey", DataAccess.DataType.String);
                    sqlParameter.Value = registerKey;
                    listParas.Add(sqlParameter);
                }
                DataAccess.CommandStruct commandStruct = new DataAccess.CommandStruct();
                commandStruct.CommandText = "p_GetUsableStock";
                commandStruct.Parameters = listParas.ToArray();
                commandStruct.CommandType = CommandType.StoredProcedure;
                command.ExecuteNonQuery(commandStruct);

                // Adds the detail quantities of the advice's open invoices as extra rows in the
                // procedure's table, so the SUM below combines them with the procedure's rows.
                if (!string.IsNullOrEmpty(deliveryAdviceID))
                {
                    string sqlCmd = "SELECT Type FROM WMS_DeliveryAdvice WHERE DeliveryAdviceID = @DeliveryAdviceID";
                    IDataParameter[] adviceParas = new IDataParameter[] { command.AddParameter("@DeliveryAdviceID", DataAccess.DataType.String) };
                    adviceParas[0].Value = deliveryAdviceID;
                    DataAccess.CommandStruct csAdvice = new DataAccess.CommandStruct();
                    csAdvice.CommandText = sqlCmd; csAdvice.Parameters = adviceParas; csAdvice.CommandType = CommandType.Text;
                    System.Data.DataSet dsAdvice = command.ExecuteQueryDataSet(csAdvice);
                    // An advice that is not found gives type 0.
                    int nDeliveryAdviceType = dsAdvice.Tables[0].Rows.Count > 0 ? DataConvert.ToInt(dsAdvice.Tables[0].Rows[0][0]) : 0;
                    string invoiceIdField = string.Empty;
                    string invoiceGoodsIdField = string.Empty;
                    string invoiceTable = string.Empty;
                    string invoiceGoodsTable = string.Empty;
                    string invoiceDetailTable = string.Empty;
                    // Only the Sorting, ApplyOut and PuRenotice types set the table names. Any
                    // other type leaves invoiceIdField empty and skips the insert, so the result
                    // is plain usable stock.
                    switch (nDeliveryAdviceType)
                    {
                        case (int)SObjectType.Sorting:
                            invoiceIdField = "SortingID";
                            invoiceGoodsIdField = "SortingGoodsID";
                            invoiceTable = "Sorting";
                            invoiceGoodsTable = "SortingGoods";
                            invoiceDetailTable = "SortingDetail";
                            break;
                        case (int)SObjectType.ApplyOut:
                            invoiceIdField = "ApplyOutID";
                            invoiceGoodsIdField = "ApplyOutGoodsID";
                            invoiceTable = "ApplyOut";
                            invoiceGoodsTable = "ApplyOutGoods";
                            invoiceDetailTable = "ApplyOutDetail";
                            break;
                        case (int)SObjectType.PuRenotice:
                            invoiceIdField = "PurenoticeID";
                            invoiceGoodsIdField = "PurenoticeGoodsID";
                            invoiceTable = "Purenotice";
                            invoiceGoodsTable = "PurenoticeGoods";
                            invoiceDetailTable = "PurenoticeDetail";
                            break;
                    }
                    
                    if (!string.IsNullOrEmpty(invoiceIdField))
                    {
                        // The same size list goes into the INSERT column list and the SELECT from
                        // the detail table, so the detail table needs the same S columns;
                        // maxSizeCount 2 gives ', S1, S2'.
                        sbColumn.Length = 0;
                        for (int i = 1; i <= maxSizeCount; i++)
                        {
                            sbColumn.AppendFormat(", S{0}", i.ToString());
                        }
                        string cols = sbColumn.ToString();
                        sbColumn.Length = 0;

                        sbColumn.AppendLine(" INSERT INTO " + dataTable + "( Goods_No, ColorID, Long" + cols + " )");
                        sbColumn.AppendLine(" SELECT B.Goods_No, C.ColorID, C.Long" + cols);
                        // Placeholders 0 to 4 are filled by string.Format below. For ApplyOut the
                        // text reads FROM [ApplyOut] A INNER JOIN [ApplyOutGoods] B ON
                        // A.[ApplyOutID] = B.[ApplyOutID] INNER JOIN [ApplyOutDetail] C ON
                        // B.[ApplyOutGoodsID] = C.[ApplyOutGoodsID].
                        sbColumn.AppendLine(" FROM [{0}] A ");
                        sbColumn.AppendLine("     INNER JOIN [{1}] B ON A.[{2}] = B.[{2}]");
                        sbColumn.AppendLine("     INNER JOIN [{3}] C ON B.[{4}] = C.[{4}]");
                        // Only invoices whose Flag is null or 0 count, and only those listed for
                        // this advice in WMS_DeliveryAdviceSorting. That table's SortingID column
                        // is compared with the invoice's own ID field whatever the family.
                        sbColumn.AppendLine(" WHERE ISNULL(A.Flag,0) = 0 ");
                        sbColumn.AppendLine("   AND EXISTS( SELECT 1 FROM WMS_DeliveryAdviceSorting ");
                        sbColumn.AppendLine("               WHERE DeliveryAdviceID = @DeliveryAdviceID AND A.[{2}] = SortingID )");

                        // The whole statement passes through string.Format, so any brace in the
                        // table name or size list would be read as a placeholder.
                        sqlCmd = string.Format(sbColumn.ToString(), invoiceTable, invoiceGoodsTable, invoiceIdField, invoiceDetailTable, invoiceGoodsIdField);
                        IDataParameter[] insertParas = new IDataParameter[] { command.AddParameter("@DeliveryAdviceID", DataAccess.DataType.String) };
                        insertParas[0].Value = deliveryAdviceID;
                        DataAccess.CommandStruct csInsert = new DataAccess.CommandStruct();
                        csInsert.CommandText = sqlCmd; csInsert.Parameters = insertParas; csInsert.CommandType = CommandType.Text;
                        command.ExecuteNonQuery(csInsert);
                    }
                }

                // Every size column is summed with nulls as 0, for S1 as SUM(ISNULL(S1,0)) As S1.
                // Procedure rows and inserted invoice rows for the same goods/color/Long collapse
                // into one total.
                sbColumn.Length = 0;
                for (int i = 1; i <= maxSizeCount; i++)
                {
                    sbColumn.AppendFormat(", SUM(ISNULL(S{0},0)) As S{0}", i.ToString());
                }
               
                string withColumn = sbColumn.ToString();
                sbColumn.Length = 0;
                // Goods_Name and Color come from inner joins, so rows without a Goods or
                // vGoodsColor match are dropped; this overload does no key trimming.
                sbColumn.AppendLine(" SELECT A.Goods_No, G.Goods_Name, A.ColorID, GC.Color, A.Long" + withColumn);
                sbColumn.AppendLine(" FROM [" + dataTable + "] A");
                sbColumn.AppendLine("       INNER JOIN Goods G ON A.Goods_No = G.Goods_No");
                sbColumn.AppendLine("       INNER JOIN vGoodsColor GC ON A.Goods_No = GC.Goods_No AND A.ColorID = GC.ColorID");
                sbColumn.AppendLine(" GROUP BY A.Goods_No, G.Goods_Name, A.ColorID, GC.Color, A.Long");

                dsRet = command.ExecuteQueryDataSet(sbColumn.ToString());
                
                // The SELECT already lists these five columns first; SetOrdinal pins that order.
                DataTable dataTableRet = dsRet.Tables[0];
                dataTableRet.Columns["Goods_No"].SetOrdinal(0);
                dataTableRet.Columns["Goods_Name"].SetOrdinal(1);
                dataTableRet.Columns["ColorID"].SetOrdinal(2);
                dataTableRet.Columns["Color"].SetOrdinal(3);
                dataTableRet.Columns["Long"].SetOrdinal(4);
            }
            catch (Exception ex)
            {
                  throw ex;
            }
            finally
            {
                command.Close();
                command.ManualConnection = false;
            }
            // Reached only after a successful query, since failures are rethrown.
            return dsRet;
        }

        /// <summary>
        /// 获取仓库库存信息
        /// </summary>
        /// <param name="warehouse_No">仓库编号</param>
        /// <param name="dtGoods">商品编号列表</param>
        /// <returns></returns>
        public static System.Data.DataSet GetWarehouseStock(string warehouse_No, System.Data.DataTable dtGoods)
        {
            System.Data.DataSet dsRet = null;
            System.Text.StringBuilder sbSQL = new System.Text.StringBuilder();
            try
            {
                // Uses Enterprise Library directly instead of DataAccess. The using block keeps
                // one opened connection for the upload, the recalculation and the final query.
                Database db = DatabaseService.NewDatabase();
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    // dtGoods is uploaded as given, with no column renaming and no rights
                    // filtering.
                    string goodsTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dtGoods);
                    // Passes the warehouse number with an empty warehouse-table argument and gets
                    // back the name of the stock table to read. The range bounds are
                    // DateTime.MinValue and midnight of the current day.
                    string dataTable = ReCalcStockByWarehouse(db, conn, string.Empty, warehouse_No, goodsTable, string.Empty, DateTime.MinValue, DateTime.Today.Date);
                    // withColumn sits between Size_Class and the Quantity column, outside GROUP
                    // BY. It therefore has to yield aggregated size columns with no leading or
                    // trailing comma.
                    string withColumn = Generic.GetListSizeString("A.", true, true);
                    string plusSizeString = Generic.GetPlusSizeString("A.");
                    sbSQL.Length = 0;
                    sbSQL.AppendLine("SELECT A.Goods_No,A.ColorID,CLR.Color,A.Long,");
                    sbSQL.AppendLine("G.Size_Class,");
                    sbSQL.AppendLine(withColumn);
                    // Quantity is the sum, over each group, of the size expression from
                    // GetPlusSizeString.
                    sbSQL.AppendLine(string.Format(",SUM({0}) Quantity", plusSizeString));
                    sbSQL.AppendLine("FROM [" + dataTable + "] A");
                    sbSQL.AppendLine("   INNER JOIN Goods G ON A.Goods_No = G.Goods_No ");
                    // Inner joins drop stock rows without a Goods record or vGoodsColor entry.
                    sbSQL.AppendLine("   INNER JOIN vGoodsColor CLR ON A.Goods_No = CLR.Goods_No AND A.ColorID = CLR.ColorID");
                    sbSQL.AppendLine("GROUP BY A.Goods_No,A.ColorID,CLR.Color,A.Long,G.Size_Class");
                    sbSQL.AppendLine("ORDER BY A.Goods_No,A.ColorID,A.Long");

                    // Runs on the connection that built the temporary tables, before the using
                    // block disposes it.
                    System.Data.Common.DbCommand cmd = db.GetSqlStringCommand(sbSQL.ToString());
                    cmd.Connection = conn;
                    dsRet = db.ExecuteDataSet(cmd);
                }
                
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return dsRet;
        }
        /// <summary>
        /// 获取仓库商品库存信息
        /// </summary>
        /// <param name="dtWarehouse"></param>
        /// <param name="dtGoods"></param>
        /// <returns></returns>
        public static System.Data.DataSet GetWarehouseStock(System.Data.DataTable dtWarehouse, System.Data.DataTable dtGoods, string optionValue = "")
        {
            System.Data.DataSet dsRet = null;
            System.Text.StringBuilder sbSQL = new System.Text.StringBuilder();
            try
            {
                Database db = DatabaseService.NewDatabase();
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    // A null list means no restriction: the base Goods or Warehouse table itself
                    // is passed as the scope.
                    string goodsTable = "Goods";
                    if (dtGoods != null)
                    {
                        goodsTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dtGoods);
                    }
                    string warehouseTable = "Warehouse";
                    if (dtWarehouse != null)
                    {
                        warehouseTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dtWarehouse);
                    }
                    // Here the warehouse table fills the third argument and the single warehouse
                    // number is empty, the reverse of the overload above.
                    string dataTable = ReCalcStockByWarehouse(db, conn, warehouseTable, string.Empty, goodsTable, string.Empty, DateTime.MinValue, DateTime.Today.Date);
                    string withColumn = Generic.GetListSizeString("A.", true, true);
                    string plusSizeString = Generic.GetPlusSizeString("A.");
                    sbSQL.Length = 0;
                    // Warehouse_No and Goods_Name are grouped, so each warehouse gets its own
                    // rows. There is no vGoodsColor join, so no Color column is returned.
                    sbSQL.AppendLine("SELECT A.Warehouse_No,A.Goods_No,G.Goods_Name,A.ColorID,A.Long,");
                    sbSQL.AppendLine("G.Size_Class,");
                    sbSQL.AppendLine(withColumn);
                    sbSQL.AppendLine(string.Format(",SUM({0}) Quantity", plusSizeString));
                    sbSQL.AppendLine("FROM [" + dataTable + "] A");
                    sbSQL.AppendLine("   INNER JOIN Goods G ON A.Goods_No = G.Goods_No ");                   
                    sbSQL.AppendLine("GROUP BY A.Goods_No,A.ColorID,A.Long,G.Size_Class,A.Warehouse_No,G.Goods_Name");
                    // ORDER BY leaves out Warehouse_No, so the order among warehouses for the same
                    // goods/color/Long is not fixed.
                    sbSQL.AppendLine("ORDER BY A.Goods_No,A.ColorID,A.Long");

                    System.Data.Common.DbCommand cmd = db.GetSqlStringCommand(sbSQL.ToString());
                    cmd.Connection = conn;
                    dsRet = db.ExecuteDataSet(cmd);
                }

            }
            catch (Exception ex)
            {
                throw ex;
            }
            return dsRet;
        }
        /// <summary>
        /// 获取客户库存情况
        /// </summary>
        /// <param name="customer_ID"></param>
        /// <param name="goods_no"></param>
        public static DataSet GetCustomerStock(string customer_ID, string goods_no, string RenoticeID="", string ShopApplyOutID="", string ShopToutID = "", string DealeReturnID = "")
        {
            // The size column list and Quantity expression are built with the same helpers and
            // prefix as in GetWarehouseStock.
            string withColumn = Generic.GetListSizeString("A.", true, true);
            string plusSizeString = Generic.GetPlusSizeString("A.");
            DataAccess command = new DataAccess();
            try
            {
                command.ManualConnection = true;
                
                // ReCalcStockByCustomer works on this DataAccess and returns the name of a
                // customer stock table up to DateTime.Now, the current moment rather than
                // midnight. The four optional document IDs are passed through unchanged.
                string customerTmpTable = ReCalcStockByCustomer(command, "", customer_ID, "", goods_no, DateTime.MinValue, DateTime.Now, RenoticeID, ShopApplyOutID, ShopToutID, DealeReturnID);
                StringBuilder sbColumn = new StringBuilder();
                sbColumn.AppendLine("SELECT A.Goods_No, G.Goods_Name, A.ColorID, GC.Color, A.Long,");
                sbColumn.AppendLine(withColumn);
                sbColumn.AppendFormat(", SUM({0}) Quantity", plusSizeString); sbColumn.AppendLine();
                // The table name is written without brackets.
                sbColumn.AppendLine("FROM " + customerTmpTable + " A");
                // LEFT JOINs keep stock rows whose goods or color has no master record; Goods_Name
                // or Color is then null.
                sbColumn.AppendLine("LEFT  JOIN Goods G ON A.Goods_No = G.Goods_No ");
                sbColumn.AppendLine("LEFT  JOIN vGoodsColor GC ON A.Goods_No = GC.Goods_No AND A.ColorID = GC.ColorID");
                // Both filters are equalities, so the result covers exactly one customer and one
                // goods number; an empty goods_no matches only rows whose Goods_No is empty.
                sbColumn.AppendLine("WHERE A.Customer_ID = @Customer_ID AND A.Goods_No = @Goods_No");
                // One row per goods, color and Long, with sizes and Quantity summed over the
                // customer's rows.
                sbColumn.AppendLine("GROUP BY A.Goods_No, G.Goods_Name, A.ColorID, GC.Color, A.Long");
                sbColumn.AppendLine("ORDER BY A.Goods_No, G.Goods_Name, A.ColorID, GC.Color, A.Long");

                IDataParameter[] parameters = new IDataParameter[] { command.AddParameter("@Customer_ID", DataAccess.DataType.String), 
                    command.AddParameter("@Goods_No", DataAccess.DataType.String)};
                parameters[0].Value = customer_ID;
                parameters[1].Value = goods_no;
                DataAccess.CommandStruct cmdStruct = new DataAccess.CommandStruct();
                cmdStruct.CommandText = sbColumn.ToString(); cmdStruct.Parameters = parameters; cmdStruct.CommandType = CommandType.Text;
                // The query completes before finally closes the DataAccess.
                return command.ExecuteQueryDataSet(cmdStruct);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Runs on success and failure alike, then resets ManualConnection.
                command.Close();
                command.ManualConnection = false;
            }

        }
    }
}
