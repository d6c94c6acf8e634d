// Replacement of Regent.DB.DataAccess, an outside library that no package registry serves here.
// It holds only the members that the library calls and does the work through the ADO.NET
// provider of the configured connection string (the same entry that DatabaseFactory reads).
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Regent.DB
{
    public class DataAccess
    {
        /// <summary>
        /// Parameter types, as the callers name them.
        /// </summary>
        public enum DataType
        {
            STRING, String, TextType, AnsiString, VarChar, INT, Int, Int32, Decimal
        }

        public struct CommandStruct
        {
            public string CommandText;
            public CommandType CommandType;
            public IDataParameter[] Parameters;
        }

        private readonly DbProviderFactory factory = DatabaseFactory.ProviderFactory;
        private bool manualConnection;

        public DataAccess()
        {
        }

        /// <summary>
        /// With one configured entry, this gives the same database as the constructor without
        /// the flag.
        /// </summary>
        public DataAccess(bool queryDatabase)
        {
        }

        public DbConnection Connection { get; set; }

        /// <summary>
        /// While true, every call runs on Connection, opened on first use and kept open until
        /// Close. Setting it to false closes that connection; each call then opens its own.
        /// </summary>
        public bool ManualConnection
        {
            get { return manualConnection; }
            set
            {
                manualConnection = value;
                if (!value) Close();
            }
        }

        public DbConnection NewConnection()
        {
            DbConnection connection = factory.CreateConnection();
            connection.ConnectionString = DatabaseFactory.ConnectionString;
            return connection;
        }

        public void Open()
        {
            if (Connection == null) Connection = NewConnection();
            if (Connection.State != ConnectionState.Open) Connection.Open();
        }

        public void Close()
        {
            if (Connection != null) Connection.Close();
        }

        public IDataParameter AddParameter(string name, DataType dataType)
        {
            DbParameter parameter = factory.CreateParameter();
            parameter.ParameterName = name;
            switch (dataType)
            {
                case DataType.AnsiString:
                case DataType.VarChar:
                    parameter.DbType = DbType.AnsiString; break;
                case DataType.INT:
                case DataType.Int:
                case DataType.Int32:
                    parameter.DbType = DbType.Int32; break;
                case DataType.Decimal:
                    parameter.DbType = DbType.Decimal; break;
                default:
                    parameter.DbType = DbType.String; break;
            }
            return parameter;
        }

        public IDataParameter AddParameter(string name, DataType dataType, int size)
        {
            IDbDataParameter parameter = (IDbDataParameter)AddParameter(name, dataType);
            parameter.Size = size;
            return parameter;
        }

        public int ExecuteNonQuery(string commandText)
        {
            return ExecuteNonQuery(TextCommand(commandText));
        }

        /// <summary>
        /// Output parameter values come back in the parameter objects the caller passed.
        /// </summary>
        public int ExecuteNonQuery(CommandStruct commandStruct)
        {
            return Execute(commandStruct, delegate (DbCommand command) { return command.ExecuteNonQuery(); });
        }

        public object ExecuteScalar(CommandStruct commandStruct)
        {
            return Execute(commandStruct, delegate (DbCommand command) { return command.ExecuteScalar(); });
        }

        public DataSet ExecuteQueryDataSet(string commandText)
        {
            return ExecuteQueryDataSet(TextCommand(commandText));
        }

        public DataSet ExecuteQueryDataSet(CommandStruct commandStruct)
        {
            return Execute(commandStruct, delegate (DbCommand command)
            {
                DataSet dataSet = new DataSet();
                DbDataAdapter adapter = factory.CreateDataAdapter();
                adapter.SelectCommand = command;
                adapter.Fill(dataSet);
                return dataSet;
            });
        }

        public DataTable ExecuteQueryDataTable(CommandStruct commandStruct)
        {
            return ExecuteQueryDataSet(commandStruct).Tables[0];
        }

        /// <summary>
        /// The adapter comes from the configured provider, so on SQL Server it is a
        /// SqlDataAdapter.
        /// </summary>
        public IDataAdapter NewDataAdapater(string selectCommandText, DbConnection connection)
        {
            DbDataAdapter adapter = factory.CreateDataAdapter();
            adapter.SelectCommand = connection.CreateCommand();
            adapter.SelectCommand.CommandText = selectCommandText;
            return adapter;
        }

        /// <summary>
        /// Copies the DataTable into a new global temp table, its columns typed from the
        /// DataTable's and every row inserted with its values as parameters, and returns the
        /// table's name. An empty tableName gives a new unique name. The table lives as long as
        /// the connection, so ManualConnection must be on.
        /// </summary>
        public string DataTableToSqlTmpTable(string tableName, DataTable dataTable)
        {
            string name = string.IsNullOrEmpty(tableName) ? "##" + Guid.NewGuid().ToString("N") : tableName;
            StringBuilder create = new StringBuilder();
            StringBuilder columns = new StringBuilder();
            StringBuilder values = new StringBuilder();
            foreach (DataColumn column in dataTable.Columns)
            {
                string separator = column.Ordinal == 0 ? string.Empty : ",";
                create.AppendFormat("{0}{1} {2} NULL", separator, QuoteName(column.ColumnName), SqlTypeOf(column));
                columns.AppendFormat("{0}{1}", separator, QuoteName(column.ColumnName));
                values.AppendFormat("{0}@P{1}", separator, column.Ordinal);
            }
            ExecuteNonQuery(string.Format("CREATE TABLE {0}({1})", QuoteName(name), create));

            string insert = string.Format("INSERT INTO {0}({1}) VALUES({2})", QuoteName(name), columns, values);
            foreach (DataRow row in dataTable.Rows)
            {
                IDataParameter[] parameters = new IDataParameter[dataTable.Columns.Count];
                for (int i = 0; i < parameters.Length; i++)
                {
                    parameters[i] = factory.CreateParameter();
                    parameters[i].ParameterName = "@P" + i;
                    parameters[i].Value = row[i];
                }
                CommandStruct commandStruct = TextCommand(insert);
                commandStruct.Parameters = parameters;
                ExecuteNonQuery(commandStruct);
            }
            return name;
        }

        private static string QuoteName(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Text columns are NVARCHAR(450): wide enough for any code inserted into the copy later,
        /// and still short enough for an index key. Longer values take NVARCHAR(MAX).
        /// </summary>
        private static string SqlTypeOf(DataColumn column)
        {
            switch (Type.GetTypeCode(column.DataType))
            {
                case TypeCode.Boolean: return "BIT";
                case TypeCode.Byte: return "TINYINT";
                case TypeCode.Int16: return "SMALLINT";
                case TypeCode.Int32: return "INT";
                case TypeCode.Int64: return "BIGINT";
                case TypeCode.Decimal: return "DECIMAL(18,4)";
                case TypeCode.Single:
                case TypeCode.Double: return "FLOAT";
                case TypeCode.DateTime: return "DATETIME";
            }
            int length = 1;
            foreach (DataRow row in column.Table.Rows)
            {
                length = Math.Max(length, Convert.ToString(row[column]).Length);
            }
            return length <= 450 ? "NVARCHAR(450)" : "NVARCHAR(MAX)";
        }

        private static CommandStruct TextCommand(string commandText)
        {
            CommandStruct commandStruct = new CommandStruct();
            commandStruct.CommandText = commandText;
            commandStruct.CommandType = CommandType.Text;
            return commandStruct;
        }

        private T Execute<T>(CommandStruct commandStruct, Func<DbCommand, T> action)
        {
            DbConnection connection;
            if (manualConnection)
            {
                Open();
                connection = Connection;
            }
            else
            {
                connection = NewConnection();
                connection.Open();
            }
            DbCommand command = connection.CreateCommand();
            command.CommandText = commandStruct.CommandText;
            command.CommandType = commandStruct.CommandType;
            if (commandStruct.Parameters != null)
            {
                foreach (IDataParameter parameter in commandStruct.Parameters) command.Parameters.Add(parameter);
            }
            try
            {
                return action(command);
            }
            finally
            {
                // The caller's parameter objects are freed for its next command.
                command.Parameters.Clear();
                if (!manualConnection) connection.Close();
            }
        }
    }
}
