using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace SampleShop;

/// <summary>
/// Built by its design-time factory.
/// </summary>
public class ShopContext : DbContext
{
    public ShopContext(DbContextOptions<ShopContext> options) : base(options)
    {
    }
}

public class ShopContextFactory : IDesignTimeDbContextFactory<ShopContext>
{
    public ShopContext CreateDbContext(string[] args) =>
        new(new DbContextOptionsBuilder<ShopContext>().UseSqlServer("Server=localhost;Database=Shop;Trusted_Connection=true;").Options);
}

/// <summary>
/// Configures itself in OnConfiguring.
/// </summary>
public class ReportingContext : DbContext
{
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder) =>
        optionsBuilder.UseSqlServer("Server=localhost;Database=Reporting;Trusted_Connection=true;");
}

/// <summary>
/// Has only an options constructor; SampleShop.Startup holds its design-time factory.
/// </summary>
public class AuditContext : DbContext
{
    public AuditContext(DbContextOptions<AuditContext> options) : base(options)
    {
    }
}
