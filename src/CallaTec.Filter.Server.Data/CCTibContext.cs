/*
 * Entity Framework context that exposes one DbSet for each entity class in this namespace, plus
 * one composable store function. OnModelCreating refuses to build a model from the classes, so the
 * connection used must carry model mapping metadata. The parameterless constructor reads the
 * CCTibContext entry from the application config, and the other takes a connection string and
 * raises the command timeout.
 */
namespace CallaTec.Filter.Server.Data
{
    using System;
    using System.Data.Entity;
    using System.Data.Entity.Infrastructure;
    using System.Data.Entity.Core.Objects;
    using System.Linq;
    
    public class CCTibContext : DbContext
    {
        static CCTibContext()
        {
        }
    
        public CCTibContext(string ConnectionString) : base(ConnectionString)
        {
            ((IObjectContextAdapter)this).ObjectContext.CommandTimeout = 7200;
        }

        public CCTibContext()
            : base("name=CCTibContext")
        {
        }
    
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Entity Framework signals this when the context runs in Code First mode instead of
            // getting its model from the connection's mapping.
            throw new UnintentionalCodeFirstException();
        }
    
        public virtual DbSet<BlockedWord> BlockedWords { get; set; }
        public virtual DbSet<ClientSetting> ClientSettings { get; set; }
        public virtual DbSet<GeneralSetting> GeneralSettings { get; set; }
        public virtual DbSet<ipLog> ipLogs { get; set; }
        public virtual DbSet<process> processes { get; set; }
        public virtual DbSet<TLDRule> TLDRules { get; set; }
        public virtual DbSet<WebSite> WebSites { get; set; }
        public virtual DbSet<WorkStatu> WorkStatus { get; set; }
    
        [DbFunction("CCTibContext", "GetRowNumber")]
        public virtual IQueryable<Nullable<long>> GetRowNumber(string address, Nullable<bool> allowed)
        {
            // A null argument still becomes a parameter with a declared type, so the query can be
            // composed; allowed is handled the same way below.
            var addressParameter = address != null ?
                new ObjectParameter("Address", address) :
                new ObjectParameter("Address", typeof(string));
    
            var allowedParameter = allowed.HasValue ?
                new ObjectParameter("Allowed", allowed) :
                new ObjectParameter("Allowed", typeof(bool));
    
            // Nothing executes until the returned query is enumerated.
            return ((IObjectContextAdapter)this).ObjectContext.CreateQuery<Nullable<long>>("[CCTibContext].[GetRowNumber](@Address, @Allowed)", addressParameter, allowedParameter);
        }
    }
}
