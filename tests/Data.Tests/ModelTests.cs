using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using System.Linq;
using CallaTec.Filter.Server.Data;
using CallaTec.Filter.Server.Data.Repository;
using Xunit;

namespace Data.Tests
{
    /// <summary>
    /// The embedded model loads through EFConnection and turns the repositories' queries into
    /// T-SQL; ToString only generates the command, it opens no connection.
    /// </summary>
    public class ModelTests
    {
        [Fact]
        public void RepositoryQueriesBecomeSql()
        {
            // No database is needed: ToString and ToTraceString only build the SQL.
            using (var context = new CCTibContext(EFConnection.ConnectionString()))
            {
                // Kept in a local, so StartsWith turns into a LIKE rather than a constant.
                string prefix = "example";
                var lookup = context.WebSites.Where(c => c.webaddress.StartsWith(prefix) && c.allowed)
                    .Select(c => new { c.webaddress, c.notsublink }).ToString();
                Assert.Contains("FROM [dbo].[WebSites]", lookup);
                Assert.Contains("LIKE", lookup);
                Assert.Contains("[notsublink]", lookup);

                var paged = context.WebSites.Where(c => c.allowed == true)
                    .OrderBy(c => c.webaddress).Skip(20).Take(10).ToString();
                // Skip needs the OrderBy before it. It is paged with row_number and a "> 20"
                // filter.
                Assert.Contains("row_number() OVER (ORDER BY [Extent1].[webaddress] ASC)", paged);
                Assert.Contains("> 20", paged);

                var duplicates = context.WebSites.GroupBy(c => c.webaddress)
                    .Where(gr => gr.Count() > 1).Select(gr => gr.Key).ToString();
                Assert.Contains("GROUP BY", duplicates);

                // GetRowNumber maps to the database function; the trace string shows the call with
                // its two parameters.
                var rowNumber = ((ObjectQuery)context.GetRowNumber("example.com", true)).ToTraceString();
                Assert.Contains("[dbo].[GetRowNumber](@Address, @Allowed)", rowNumber);

                // The tables CreateIfNotExists makes are those the repositories' raw SQL names.
                var script = ((IObjectContextAdapter)context).ObjectContext.CreateDatabaseScript();
                Assert.Contains("create table [dbo].[WebSites]", script);
                Assert.Contains("[version] [bigint] not null", script);
                Assert.Contains("create table [dbo].[TLDRules]", script);
            }
        }
    }
}
