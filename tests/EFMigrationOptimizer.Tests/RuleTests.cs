/*
 * Tests the batching rules, batch validation, benefit figures, script warnings and whole-script
 * building in process, without launching the tool. The first four tests call MigrationBatcher and
 * MigrationScriptBuilder with hand-made inputs. The last two point the script builder at this test
 * assembly's own file and name a context declared below. The builder then loads that context and
 * its migrations, which are tied to it by their DbContext and Migration attributes and ordered by
 * their ids. RulesContext's migrations each exercise one rule that decides whether a migration
 * gets a batch of its own.
 */
using EFMigrationOptimizer.Models;
using EFMigrationOptimizer.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace EFMigrationOptimizer.Tests;

public class RuleTests
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets a fresh batcher; the
    /// null logger discards output.
    /// </summary>
    private readonly MigrationBatcher _batcher = new(NullLogger<MigrationBatcher>.Instance);

    /// <summary>
    /// Id and Name are set to the same text, so ids asserted later can be compared directly.
    /// </summary>
    private static MigrationInfo Migration(string id) => new() { Id = id, Name = id };

    [Fact]
    public void StandaloneMigrationsSplitTheRegularBatchesAroundThem()
    {
        // The flag marks a migration that must run alone. With batch size 2, "1" and "2" fill
        // batch 1, "3" opens batch 2, and "4" closes it early because "4" takes batch 3 alone; "5"
        // then opens batch 4.
        var analyses = new[] { ("1", false), ("2", false), ("3", false), ("4", true), ("5", false) }
            .Select(a => (Migration(a.Item1), a.Item2));

        var batches = _batcher.CreateBatches(analyses, 2);

        Assert.Equal(new[] { "1,2", "3", "4", "5" }, batches.Select(b => string.Join(",", b.MigrationIds)));
        // Numbers run from 1 across regular and standalone batches alike.
        Assert.Equal(new[] { 1, 2, 3, 4 }, batches.Select(b => b.Number));
        Assert.Equal(new[] { false, false, true, false }, batches.Select(b => b.IsStandalone));
        // A batch size of zero is rejected with ArgumentException rather than yielding an empty or
        // endless result.
        Assert.Throws<ArgumentException>(() => _batcher.CreateBatches(analyses, 0));
    }

    [Fact]
    public void BatchesMustHoldEveryMigrationOnceAndInOrder()
    {
        var migrations = new[] { "1", "2", "3" }.Select(Migration).ToList();
        // Only MigrationIds matters to the validation, so the other batch properties are left at
        // their defaults.
        MigrationBatch Batch(params string[] ids) => new() { MigrationIds = ids.ToList() };

        Assert.True(_batcher.ValidateBatches([Batch("1", "2"), Batch("3")], migrations));
        // Fails because "3" is never placed.
        Assert.False(_batcher.ValidateBatches([Batch("1", "2")], migrations));
        // Fails because "1" appears twice and "2" is missing.
        Assert.False(_batcher.ValidateBatches([Batch("1", "1"), Batch("3")], migrations));
        // Fails even though every id appears once, because "3" comes before "2".
        Assert.False(_batcher.ValidateBatches([Batch("1", "3"), Batch("2")], migrations));
    }

    /// <summary>
    /// Zero migrations give 0, equal migration and batch counts give 0, and 10 migrations in 2
    /// batches give 30.
    /// </summary>
    [Theory]
    [InlineData(0, 0, 0)]
    [InlineData(10, 2, 30)]
    [InlineData(2, 2, 0)]
    public void OptimizationBenefitIsOneUnitPerBatchPlusHalfAMigrationAndNeverNegative(int migrations, int batches, double expected)
    {
        // The comparison is made to six decimal places, so small floating-point error does not
        // fail it.
        Assert.Equal(expected, _batcher.CalculateOptimizationBenefit(migrations, batches), 6);
    }

    [Fact]
    public void ScriptValidationWarnsAboutMissingSeparatorsAndRepeatedDeclarations()
    {
        var builder = CreateScriptBuilder();

        // Each DECLARE is followed by GO, and the two variables differ, so no warning is expected.
        Assert.Empty(builder.ValidateScript("DECLARE @a INT;\nGO\nDECLARE @b INT;\nGO\n"));
        Assert.Equal(new[] { "Script contains variable declarations but no batch separators (GO statements)" },
            builder.ValidateScript("DECLARE @a INT;\n"));
        // A repeated name is reported even though GO puts each declaration in its own batch, so
        // the check goes by variable name across the whole script.
        Assert.Equal(new[] { "Potential duplicate variable declarations found: @a" },
            builder.ValidateScript("DECLARE @a INT;\nGO\nDECLARE @a INT;\nGO\n"));
    }

    [Fact]
    public async Task MigrationsThatMustNotShareABatchGetStandaloneBatches()
    {
        // BatchSize 100 is larger than the nine migrations, so every split in the result comes
        // from a standalone rule, not from size.
        var result = await CreateScriptBuilder().BuildOptimizedScriptAsync(new BatchedMigrationOptions
        {
            AssemblyPath = typeof(RulesContext).Assembly.Location,
            DbContextTypeName = nameof(RulesContext),
            BatchSize = 100
        });

        Assert.True(result.Success, result.ErrorMessage);
        // Splitting "-- Standalone Migration: <id>" on spaces puts the id at index 3.
        var standalone = result.Script.Split('\n')
            .Where(line => line.StartsWith("-- Standalone Migration: "))
            .Select(line => line.Split(' ')[3]);
        // Tables and ColumnThenOtherData are absent, so they are expected to share regular
        // batches.
        Assert.Equal(new[] { "20240101000002_CircularKeys", "20240101000003_ColumnThenItsData", "20240101000005_DataOnChangedTable", "20240101000006_SuppressedTransaction",
            "20240101000007_AlterDatabase", "20240101000008_DatabaseSetting", "20240101000009_Procedure" }, standalone);
        // Every migration here must produce SQL, so no error marker may appear in the script.
        Assert.DoesNotContain("-- ERROR", result.Script);
    }

    [Fact]
    public async Task AMigrationWhoseSqlCannotBeGeneratedFailsTheRun()
    {
        var result = await CreateScriptBuilder().BuildOptimizedScriptAsync(new BatchedMigrationOptions
        {
            AssemblyPath = typeof(UnscriptableContext).Assembly.Location,
            DbContextTypeName = nameof(UnscriptableContext)
        });

        Assert.False(result.Success);
        // The message must name the failing migration so the run can stop with a clear reason.
        Assert.StartsWith("Could not generate SQL for migration 20240101000001_DropIndexWithoutTable", result.ErrorMessage);
    }

    /// <summary>
    /// Real loader, batcher and discovery services are wired with null loggers, so these tests
    /// exercise the same collaborators the tool uses.
    /// </summary>
    private static MigrationScriptBuilder CreateScriptBuilder() => new(
        new DbContextLoader(NullLogger<DbContextLoader>.Instance),
        new MigrationBatcher(NullLogger<MigrationBatcher>.Instance),
        new ProjectDiscoveryService(NullLogger<ProjectDiscoveryService>.Instance),
        NullLogger<MigrationScriptBuilder>.Instance);
}

/// <summary>
/// It configures SQL Server itself in OnConfiguring and has a parameterless constructor, so the
/// loader can create it with no factory or injected options.
/// </summary>
public class RulesContext : DbContext
{
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder) =>
        optionsBuilder.UseSqlServer("Server=localhost;Database=Rules;Trusted_Connection=true;");
}

[DbContext(typeof(RulesContext)), Migration("20240101000001_Tables")]
public class Tables : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Each table carries a key column for the other, so CircularKeys can link them both ways.
        migrationBuilder.CreateTable("Orders", t => new { Id = t.Column<int>(), ShipmentId = t.Column<int>(), Code = t.Column<string>() });
        migrationBuilder.CreateTable("Shipments", t => new { Id = t.Column<int>(), OrderId = t.Column<int>() });
    }
}

[DbContext(typeof(RulesContext)), Migration("20240101000002_CircularKeys")]
public class CircularKeys : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Each of the two keys points at the table the other starts from, which is the circular
        // case expected to be standalone.
        migrationBuilder.AddForeignKey("FK_Orders_Shipments", "Orders", "ShipmentId", "Shipments", principalColumn: "Id");
        migrationBuilder.AddForeignKey("FK_Shipments_Orders", "Shipments", "OrderId", "Orders", principalColumn: "Id");
    }
}

[DbContext(typeof(RulesContext)), Migration("20240101000003_ColumnThenItsData")]
public class ColumnThenItsData : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AddColumn<string>("Note", "Orders", nullable: true);
        // The update writes Note, the column added just above in the same migration.
        migrationBuilder.UpdateData("Orders", ["Id"], ["int"], [1], ["Note"], ["nvarchar(max)"], ["x"]);
    }
}

[DbContext(typeof(RulesContext)), Migration("20240101000004_ColumnThenOtherData")]
public class ColumnThenOtherData : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AddColumn<string>("Memo", "Orders", nullable: true);
        // The data change writes Code, not the new Memo column, so this migration is expected to
        // stay in a regular batch.
        migrationBuilder.UpdateData("Orders", ["Id"], ["int"], [1], ["Code"], ["nvarchar(max)"], ["y"]);
        // Raw SQL here targets Shipments, a table this migration does not change.
        migrationBuilder.Sql("UPDATE [Shipments] SET [OrderId] = 2");
    }
}

[DbContext(typeof(RulesContext)), Migration("20240101000005_DataOnChangedTable")]
public class DataOnChangedTable : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateIndex("IX_Orders_Code", "Orders", "Code");
        // Raw SQL writes to Orders, the same table the index above was created on.
        migrationBuilder.Sql("UPDATE [Orders] SET [Code] = 'z'");
    }
}

[DbContext(typeof(RulesContext)), Migration("20240101000006_SuppressedTransaction")]
public class SuppressedTransaction : Migration
{
    /// <summary>
    /// suppressTransaction asks for the SQL to run outside a transaction, so it cannot share a
    /// transactional batch.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder) =>
        migrationBuilder.Sql("UPDATE [Shipments] SET [OrderId] = 1", suppressTransaction: true);
}

[DbContext(typeof(RulesContext)), Migration("20240101000007_AlterDatabase")]
public class AlterDatabase : Migration
{
    /// <summary>
    /// A database-level operation with no settings passed.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder) => migrationBuilder.AlterDatabase();
}

[DbContext(typeof(RulesContext)), Migration("20240101000008_DatabaseSetting")]
public class DatabaseSetting : Migration
{
    /// <summary>
    /// A database-level setting issued through raw SQL rather than through AlterDatabase.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder) =>
        migrationBuilder.Sql("ALTER DATABASE CURRENT SET READ_COMMITTED_SNAPSHOT ON");
}

[DbContext(typeof(RulesContext)), Migration("20240101000009_Procedure")]
public class Procedure : Migration
{
    /// <summary>
    /// CREATE PROCEDURE must be the first statement in its T-SQL batch.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder) =>
        migrationBuilder.Sql("CREATE PROCEDURE [ListOrders] AS SELECT * FROM [Orders]");
}

/// <summary>
/// A separate context keeps the failing migration out of the RulesContext run above.
/// </summary>
public class UnscriptableContext : DbContext
{
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder) =>
        optionsBuilder.UseSqlServer("Server=localhost;Database=Unscriptable;Trusted_Connection=true;");
}

[DbContext(typeof(UnscriptableContext)), Migration("20240101000001_DropIndexWithoutTable")]
public class DropIndexWithoutTable : Migration
{
    /// <summary>
    /// No table is given for the index, which is what the test expects to make SQL generation fail.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder) => migrationBuilder.DropIndex("IX_Orders_Code");
}
