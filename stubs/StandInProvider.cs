// Stand-in for SQL Server, which cannot run here: the ADO.NET provider's factory, connection,
// transaction and data adapter. DatabaseFactory registers the factory with DbProviderFactories
// under StandInServer.ProviderName, so a connectionStrings entry with that providerName chooses it.
using System.Data;
using System.Data.Common;

namespace SqlServerStandIn
{
    public sealed class StandInFactory : DbProviderFactory
    {
        public static readonly StandInFactory Instance = new StandInFactory();

        public override DbConnection CreateConnection() { return new StandInConnection(); }
        public override DbCommand CreateCommand() { return new StandInCommand(); }
        public override DbParameter CreateParameter() { return new StandInParameter(); }
        public override DbDataAdapter CreateDataAdapter() { return new StandInDataAdapter(); }
    }

    public sealed class StandInConnection : DbConnection
    {
        private ConnectionState state = ConnectionState.Closed;

        public int Id { get; } = StandInServer.NextConnectionId();
        public override string ConnectionString { get; set; }
        public override string Database { get { return string.Empty; } }
        public override string DataSource { get { return string.Empty; } }
        public override string ServerVersion { get { return string.Empty; } }
        public override ConnectionState State { get { return state; } }

        /// <summary>
        /// Open only sets the state; unlike SqlConnection.Open, no server is reached and no
        /// connection string is read.
        /// </summary>
        public override void Open() { state = ConnectionState.Open; }
        public override void Close() { state = ConnectionState.Closed; }
        public override void ChangeDatabase(string databaseName) { }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return new StandInTransaction(this, isolationLevel);
        }

        protected override DbCommand CreateDbCommand()
        {
            return new StandInCommand { Connection = this };
        }
    }

    public sealed class StandInTransaction : DbTransaction
    {
        private readonly StandInConnection connection;
        private readonly IsolationLevel isolationLevel;

        internal StandInTransaction(StandInConnection connection, IsolationLevel isolationLevel)
        {
            this.connection = connection;
            this.isolationLevel = isolationLevel;
        }

        public override IsolationLevel IsolationLevel { get { return isolationLevel; } }
        protected override DbConnection DbConnection { get { return connection; } }

        /// <summary>
        /// Commit and Rollback do nothing, unlike SqlTransaction, so commands stay recorded either
        /// way.
        /// </summary>
        public override void Commit() { }
        public override void Rollback() { }
    }

    public sealed class StandInDataAdapter : DbDataAdapter
    {
    }
}
