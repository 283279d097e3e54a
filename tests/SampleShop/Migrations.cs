/*
 * Migrations for three contexts: the DbContext attribute on each class ties it to one context, and
 * the Migration id sets its order within that context, so the five ShopContext steps run in
 * timestamp order. Each step relies on earlier ones, for example the index needs the Email column.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace SampleShop.Migrations;

[DbContext(typeof(ShopContext))]
[Migration("20240101000000_InitialCreate")]
public class InitialCreate : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The identity annotation "1, 1" makes SQL Server number Id from 1, stepping by 1.
        migrationBuilder.CreateTable(
            name: "Customers",
            columns: table => new
            {
                Id = table.Column<int>(nullable: false).Annotation("SqlServer:Identity", "1, 1"),
                Name = table.Column<string>(maxLength: 100, nullable: false)
            },
            constraints: table => table.PrimaryKey("PK_Customers", x => x.Id));
    }
}

[DbContext(typeof(ShopContext))]
[Migration("20240102000000_AddEmail")]
public class AddEmail : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AddColumn<string>(name: "Email", table: "Customers", maxLength: 200, nullable: true);
    }
}

[DbContext(typeof(ShopContext))]
[Migration("20240103000000_SeedCustomers")]
public class SeedCustomers : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The doubled quote escapes the apostrophe, so the stored name is O'Brien; Id comes from
        // the identity column and Email stays null.
        migrationBuilder.Sql("INSERT INTO [Customers] ([Name]) VALUES ('O''Brien')");
    }
}

[DbContext(typeof(ShopContext))]
[Migration("20240104000000_AddCustomerView")]
public class AddCustomerView : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The view reads Customers, so it must run after InitialCreate.
        migrationBuilder.Sql("CREATE VIEW [CustomerNames] AS SELECT [Name] FROM [Customers]");
    }
}

[DbContext(typeof(ShopContext))]
[Migration("20240105000000_AddIndex")]
public class AddIndex : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Needs the Email column from AddEmail; the index is not unique, so repeated or null
        // emails are allowed.
        migrationBuilder.CreateIndex(name: "IX_Customers_Email", table: "Customers", column: "Email");
    }
}

/// <summary>
/// Tied to ReportingContext, so it is applied apart from the ShopContext steps.
/// </summary>
[DbContext(typeof(ReportingContext))]
[Migration("20240201000000_CreateReports")]
public class CreateReports : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable(
            name: "Reports",
            columns: table => new { Id = table.Column<int>(nullable: false) },
            constraints: table => table.PrimaryKey("PK_Reports", x => x.Id));
    }
}

[DbContext(typeof(AuditContext))]
[Migration("20240301000000_CreateAuditEntries")]
public class CreateAuditEntries : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable(
            name: "AuditEntries",
            columns: table => new { Id = table.Column<int>(nullable: false) },
            constraints: table => table.PrimaryKey("PK_AuditEntries", x => x.Id));
    }
}
