using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace SampleShop.Startup;

/// <summary>
/// The startup project's design-time factory for the migrations project's AuditContext.
/// </summary>
public class AuditContextFactory : IDesignTimeDbContextFactory<AuditContext>
{
    public AuditContext CreateDbContext(string[] args) =>
        new(new DbContextOptionsBuilder<AuditContext>().UseSqlServer("Server=localhost;Database=Audit;Trusted_Connection=true;").Options);
}
