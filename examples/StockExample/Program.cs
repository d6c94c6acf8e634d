/*
 * Runs one usable-stock lookup against canned data and then shows the SQL it produced. Up to five
 * arguments are read by position, each with a default. A sample usable-stock table is handed to
 * StandInServer, and Stock.GetUsableStock is asked for one quantity, which is printed. Every
 * command StandInServer recorded is then printed with its type, connection, text and parameters.
 */
using System;
using System.Data;
using SqlServerStandIn;
using Torvoza.Fgs.DAL;

namespace StockExample
{
    /// <summary>
    /// 查询一个货品在一个仓库、一个尺码的可用库存。SQL Server 由 App.config 指定的替身代替，
    /// 它回答下面登记的可用库存表。
    /// 用法：StockExample [仓库] [货号] [颜色] [长度] [尺码列，如 S2]
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // A missing argument keeps its default by position, so two arguments still give colour
            // "01", long "A" and size "S2".
            string warehouse = args.Length > 0 ? args[0] : "W01";
            string goods = args.Length > 1 ? args[1] : "G001";
            string color = args.Length > 2 ? args[2] : "01";
            string glong = args.Length > 3 ? args[3] : "A";
            string sizeField = args.Length > 4 ? args[4] : "S2";

            // What p_GetUsableStock would leave for the warehouse: usable stock by article,
            // colour and length in the size columns S1..S3.
            DataTable usable = new DataTable();
            usable.Columns.Add("Goods_No");
            usable.Columns.Add("ColorID");
            usable.Columns.Add("Long");
            // Only the size columns are typed int; the other columns are left as strings.
            foreach (string size in new string[] { "S1", "S2", "S3" }) usable.Columns.Add(size, typeof(int));
            usable.Columns.Add("Goods_Name");
            usable.Columns.Add("Color");
            usable.Columns.Add("Size_Class");
            // The default arguments G001, 01 and A equal this row's Goods_No, ColorID and Long,
            // and its S2 holds 3.
            usable.Rows.Add("G001", "01", "A", 5, 3, 0, "T-shirt", "Black", "C1");
            usable.Rows.Add("G001", "02", "A", 2, 7, 1, "T-shirt", "White", "C1");
            usable.Rows.Add("G002", "01", "B", 4, 4, 4, "Trousers", "Black", "C2");
            // This has to come before GetUsableStock so that the table is registered when that
            // call queries.
            StandInServer.AnswerTables("SELECT * FROM ##", usable);

            int quantity = Stock.GetUsableStock(warehouse, goods, color, glong, sizeField);
            Console.WriteLine("Usable stock of {0} colour {1} long {2} size {3} in {4}: {5}", goods, color, glong, sizeField, warehouse, quantity);

            Console.WriteLine();
            Console.WriteLine("Commands sent:");
            // Sent is read after the call, so it lists the commands that GetUsableStock issued.
            foreach (SentCommand sent in StandInServer.Sent)
            {
                Console.WriteLine("-- {0} on connection {1}", sent.CommandType, sent.Connection);
                Console.WriteLine(sent.Text.Trim());
                foreach (var parameter in sent.Parameters)
                {
                    Console.WriteLine("   {0} = '{1}'", parameter.Key, parameter.Value);
                }
            }
        }
    }
}
