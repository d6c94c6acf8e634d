// Replacement of Microsoft.Practices.EnterpriseLibrary.Data.Database, an outside library that no
// package registry serves here. It holds only the members that the library calls and does the
// work through the ADO.NET provider that the configured connection string names, so with
// System.Data.SqlClient it talks to a real SQL Server.
using System;
using System.Data;
using System.Data.Common;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    public class Database
    {
        private readonly string connectionString;
        private readonly DbProviderFactory dbProviderFactory;

        public Database(string connectionString, DbProviderFactory dbProviderFactory)
        {
            this.connectionString = connectionString;
            this.dbProviderFactory = dbProviderFactory;
        }

        public DbConnection CreateConnection()
        {
            DbConnection connection = dbProviderFactory.CreateConnection();
            connection.ConnectionString = connectionString;
            return connection;
        }

        public DbCommand GetSqlStringCommand(string query)
        {
            return CreateCommand(CommandType.Text, query);
        }

        public DbCommand GetStoredProcCommand(string storedProcedureName)
        {
            return CreateCommand(CommandType.StoredProcedure, storedProcedureName);
        }

        /// <summary>
        /// The name is passed on as the caller wrote it, with or without "@".
        /// </summary>
        public void AddInParameter(DbCommand command, string name, DbType dbType, object value)
        {
            AddParameter(command, name, dbType, ParameterDirection.Input, value);
        }

        public void AddOutParameter(DbCommand command, string name, DbType dbType, int size)
        {
            AddParameter(command, name, dbType, ParameterDirection.Output, DBNull.Value).Size = size;
        }

        public object GetParameterValue(DbCommand command, string name)
        {
            return command.Parameters[name].Value;
        }

        public DataSet ExecuteDataSet(DbCommand command)
        {
            return Execute(command, delegate (DbCommand cmd)
            {
                DataSet dataSet = new DataSet();
                DbDataAdapter adapter = dbProviderFactory.CreateDataAdapter();
                adapter.SelectCommand = cmd;
                adapter.Fill(dataSet);
                return dataSet;
            });
        }

        public int ExecuteNonQuery(DbCommand command)
        {
            return Execute(command, delegate (DbCommand cmd) { return cmd.ExecuteNonQuery(); });
        }

        public object ExecuteScalar(DbCommand command)
        {
            return Execute(command, delegate (DbCommand cmd) { return cmd.ExecuteScalar(); });
        }

        private DbCommand CreateCommand(CommandType commandType, string commandText)
        {
            DbCommand command = dbProviderFactory.CreateCommand();
            command.CommandType = commandType;
            command.CommandText = commandText;
            return command;
        }

        private DbParameter AddParameter(DbCommand command, string name, DbType dbType, ParameterDirection direction, object value)
        {
            DbParameter parameter = dbProviderFactory.CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = dbType;
            parameter.Direction = direction;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
            return parameter;
        }

        /// <summary>
        /// A command whose Connection the caller set runs on that connection, so it sees the
        /// temp tables made there. Otherwise a connection is opened for this one call and closed
        /// after it.
        /// </summary>
        private T Execute<T>(DbCommand command, Func<DbCommand, T> action)
        {
            if (command.Connection != null)
                return action(command);
            using (DbConnection connection = CreateConnection())
            {
                connection.Open();
                command.Connection = connection;
                try
                {
                    return action(command);
                }
                finally
                {
                    command.Connection = null;
                }
            }
        }
    }
}
