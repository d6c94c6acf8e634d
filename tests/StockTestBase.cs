using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using SqlServerStandIn;
using Xunit;

// The stand-in keeps one record of what was sent, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torvoza.Fgs.DAL.Tests
{
    /// <summary>
    /// Starts each test with no answers registered and nothing sent.
    /// </summary>
    public abstract class StockTestBase
    {
        protected StockTestBase()
        {
            StandInServer.Reset();
        }

        /// <summary>
        /// A table with the comma-separated columns, typed from the first row, and the values
        /// row after row.
        /// </summary>
        protected static DataTable Table(string columns, params object[] values)
        {
            DataTable table = new DataTable();
            string[] names = columns.Split(',');
            for (int i = 0; i < names.Length; i++)
            {
                table.Columns.Add(names[i], i < values.Length ? values[i].GetType() : typeof(string));
            }
            for (int row = 0; row < values.Length; row += names.Length)
            {
                table.Rows.Add(values.Skip(row).Take(names.Length).ToArray());
            }
            return table;
        }

        protected static DataSet Set(DataTable table)
        {
            DataSet dataSet = new DataSet();
            dataSet.Tables.Add(table);
            return dataSet;
        }

        protected static void SizeCount(int count)
        {
            StandInServer.AnswerScalar("FROM DictSize", count);
        }

        /// <summary>
        /// The first command sent whose text holds the piece.
        /// </summary>
        protected static SentCommand Sent(string piece)
        {
            SentCommand sent = StandInServer.Sent.FirstOrDefault(c => c.Text.Contains(piece));
            Assert.True(sent != null, "nothing sent holds: " + piece);
            return sent;
        }

        protected static List<SentCommand> SentAll(string piece)
        {
            return StandInServer.Sent.Where(c => c.Text.Contains(piece)).ToList();
        }

        /// <summary>
        /// The temp table that a SELECT ... INTO names: the first "##" name after "INTO".
        /// </summary>
        protected static string IntoTable(SentCommand sent)
        {
            return Regex.Match(sent.Text, @"INTO\s+\[?(##\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
        }

        protected static string[] ColumnNames(DataTable table)
        {
            return table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray();
        }

        protected static string Today
        {
            get { return DateTime.Today.ToString("yyyy-MM-dd"); }
        }
    }
}
