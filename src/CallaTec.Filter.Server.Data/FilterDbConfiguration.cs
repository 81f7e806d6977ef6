namespace CallaTec.Filter.Server.Data
{
    using System.Data.Entity;
    using System.Data.Entity.SqlServer;

    /// <summary>
    /// Code-based Entity Framework configuration, found by EF in the context's assembly: registers
    /// the SQL Server provider that the model's store (System.Data.SqlClient) names, so no
    /// configuration file is needed.
    /// </summary>
    public class FilterDbConfiguration : DbConfiguration
    {
        public FilterDbConfiguration()
        {
            SetProviderServices(SqlProviderServices.ProviderInvariantName, SqlProviderServices.Instance);
        }
    }
}
