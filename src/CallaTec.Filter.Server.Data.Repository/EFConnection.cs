/*
 * Builds the Entity Framework connection string once and caches it in a static field, so every
 * repository context uses the same value. A SQL Server connection string is wrapped in an entity
 * connection string that also points at the model metadata.
 */
using System.Linq.Expressions;
using System.Reflection.Emit;
using System.Data.Entity;
using System.Data.SqlClient;


namespace CallaTec.Filter.Server.Data.Repository
{
    public static class EFConnection
    {
        /// <summary>
        /// Null until the first call. Each build produces the same text, so a repeated build only
        /// stores an equal string.
        /// </summary>
        static string constr;
        public static string ConnectionString()
        {
            if (constr == null)
            {

                string provider = "System.Data.SqlClient";
                string datasource = "";
                // The leading dot means the local machine. The part after the backslash names a
                // SQL Server instance.
                datasource = @".\CallaTec";
                string initialcatalog = "cctiblocal";

                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
                builder.ApplicationName = "EntityFramework";
                builder.MultipleActiveResultSets = true;
                builder.DataSource = datasource;
                builder.InitialCatalog = initialcatalog;
                // Uses SQL login authentication with the UserID and Password set below, not
                // Windows authentication.
                builder.IntegratedSecurity = false;
                builder.MultipleActiveResultSets = true;
                builder.MaxPoolSize = 150;
                // ConnectTimeout is in seconds, so 36000 waits up to ten hours for a connection.
                builder.ConnectTimeout = 36000;
                builder.UserID = "sa";
                builder.Password = "<db-password>";
                string providerconnectionstring = builder.ToString();


                var entityBuilder =
                new System.Data.Entity.Core.EntityClient.EntityConnectionStringBuilder();

                entityBuilder.Provider = provider;
                entityBuilder.ProviderConnectionString = providerconnectionstring;
                // The three resources are the conceptual, storage and mapping models embedded in
                // the data assembly. Creating a context fails if these names do not match the
                // embedded resource names.
                entityBuilder.Metadata = @"res://CallaTec.Filter.Server.Data/FilterModel.csdl|res://CallaTec.Filter.Server.Data/FilterModel.ssdl|res://CallaTec.Filter.Server.Data/FilterModel.msl";
                constr = entityBuilder.ToString();
            }
            return constr;
        }
    }
}
