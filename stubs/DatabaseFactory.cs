// Replacement of Microsoft.Practices.EnterpriseLibrary.Data.DatabaseFactory, an outside library
// that no package registry serves here. It reads the one connection-string entry, "Fgs", from the
// calling program's configuration file; its providerName picks the ADO.NET provider. The Regent
// replacement reads the same entry through it.
using System.Configuration;
using System.Data.Common;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    public static class DatabaseFactory
    {
        public const string ConnectionStringName = "Fgs";

        static DatabaseFactory()
        {
            // SQL Server's provider, as .NET Framework's machine.config lists it (its type is loaded
            // only when an entry asks for it), and the SQL Server stand-in.
            DbProviderFactories.RegisterFactory("System.Data.SqlClient", "System.Data.SqlClient.SqlClientFactory, System.Data.SqlClient");
            DbProviderFactories.RegisterFactory(SqlServerStandIn.StandInServer.ProviderName, SqlServerStandIn.StandInFactory.Instance);
        }

        public static Database CreateDatabase()
        {
            return new Database(ConnectionString, ProviderFactory);
        }

        internal static string ConnectionString
        {
            get { return ConfigurationManager.ConnectionStrings[ConnectionStringName].ConnectionString; }
        }

        internal static DbProviderFactory ProviderFactory
        {
            get { return DbProviderFactories.GetFactory(ConfigurationManager.ConnectionStrings[ConnectionStringName].ProviderName); }
        }
    }
}
