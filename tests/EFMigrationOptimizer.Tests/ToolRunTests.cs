/*
 * Launches the built tool as a child process against the SampleShop sample assembly and projects,
 * then checks its exit code, its console log and the script file it writes. RunTool starts the
 * process and gathers both output streams; RunScript adds a fresh --output path and reads the file
 * back. DefaultShopRun runs the default ShopContext case once, shared by every test that reads it.
 * Batch cuts one batch out of a script between its start and end markers, so assertions can target
 * a single batch.
 */
using System.Diagnostics;
using Xunit;

namespace EFMigrationOptimizer.Tests;

/// <summary>
/// Runs the built tool on the sample projects. The tests of one class run one after another,
/// so the builds that the tool starts never overlap.
/// </summary>
public class ToolRunTests
{
    /// <summary>
    /// From bin/&lt;configuration&gt;/&lt;framework&gt;/ four levels up reaches the tests folder,
    /// where both sample projects live.
    /// </summary>
    private static readonly string TestsDirectory = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    private static readonly string SampleProject = Path.Combine(TestsDirectory, "SampleShop", "SampleShop.csproj");
    private static readonly string StartupProject = Path.Combine(TestsDirectory, "SampleShop.Startup", "SampleShop.Startup.csproj");
    /// <summary>
    /// The sample assembly is copied next to the test assembly, so tests can run against it without
    /// a build step.
    /// </summary>
    private static readonly string SampleAssembly = Path.Combine(AppContext.BaseDirectory, "SampleShop.dll");

    /// <summary>
    /// Returns the exit code and stdout followed by stderr, so a message is found whichever stream
    /// the tool writes it to.
    /// </summary>
    private static (int ExitCode, string Log) RunTool(params string[] args)
    {
        var startInfo = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Path.GetTempPath()
        };
        // ArgumentList passes each argument as its own item, so paths with spaces need no manual
        // quoting.
        startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "EFMigrationOptimizer.dll"));
        foreach (var arg in args)
        {
            startInfo.ArgumentList.Add(arg);
        }

        using var process = Process.Start(startInfo)!;
        // Stderr is drained in the background while stdout is read, so a full stderr pipe cannot
        // stall the child while this process waits on stdout.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }

    /// <summary>
    /// Runs the tool with an --output path in a folder that does not exist yet.
    /// </summary>
    private static (int ExitCode, string Log, string Script) RunScript(params string[] args)
    {
        // A new GUID folder with an "out" subfolder that does not exist yet forces the tool to
        // create the output directory and keeps runs apart.
        var output = Path.Combine(Path.GetTempPath(), "efmo-" + Guid.NewGuid().ToString("N"), "out", "script.sql");
        var (exitCode, log) = RunTool([.. args, "--output", output]);
        // When no file was written, an empty script is returned so failure tests can still check
        // the log.
        return (exitCode, log, File.Exists(output) ? File.ReadAllText(output) : string.Empty);
    }

    /// <summary>
    /// The run with default options on ShopContext, shared by the tests that read it.
    /// </summary>
    private static readonly Lazy<(int ExitCode, string Log, string Script)> DefaultShopRun =
        new(() => RunScript("-a", SampleAssembly, "--context", "ShopContext"));

    /// <summary>
    /// The slice runs from the START marker up to, but not including, the END marker; ordinal
    /// search avoids culture-specific matching.
    /// </summary>
    private static string Batch(string script, int number)
    {
        var start = script.IndexOf($"-- ========== BATCH {number} START", StringComparison.Ordinal);
        var end = script.IndexOf($"-- ========== BATCH {number} END", StringComparison.Ordinal);
        Assert.True(start >= 0 && end > start, $"batch {number} not found");
        return script[start..end];
    }

    [Fact]
    public void AssemblyRunWritesGuardedBatchesIntoANewFolder()
    {
        // The default batch size yields 3 batches for 5 migrations: InitialCreate, AddEmail and
        // SeedCustomers share batch 1, and AddIndex's index is in batch 3.
        var (exitCode, log, script) = DefaultShopRun.Value;

        Assert.Equal(0, exitCode);
        Assert.Contains("Created output directory", log);
        Assert.Contains("Migrations processed: 5", log);
        Assert.Contains("Batches created: 3", log);
        Assert.Contains("Script size:", log);
        Assert.StartsWith("-- Optimized EF Core Migration Script", script);
        Assert.Contains("-- Migrations: 5", script);
        Assert.Contains("-- Portable T-SQL", script);
        // The sqlcmd directive only appears with --sqlcmd.
        Assert.DoesNotContain(":on error exit", script);

        var first = Batch(script, 1);
        Assert.Contains("BEGIN TRY", first);
        Assert.Contains("COMMIT TRANSACTION;", first);
        Assert.Contains("END CATCH;\nGO", first);
        Assert.Contains("-- First Migration (Always Check): 20240101000000_InitialCreate", first);
        Assert.Contains("CREATE TABLE [__EFMigrationsHistory]", first);
        Assert.Contains("WHERE MigrationId IN ('20240102000000_AddEmail', '20240103000000_SeedCustomers')", first);
        Assert.Contains("WHERE [MigrationId] = N'20240103000000_SeedCustomers'", first);
        Assert.Contains("CREATE INDEX [IX_Customers_Email]", Batch(script, 3));
        Assert.Contains("PRINT 'All 3 batches completed successfully!';", script);
    }

    [Fact]
    public void ProjectIsBuiltAndTheStartupProjectsFactoryIsUsed()
    {
        // Giving a startup project makes the tool build both projects, load the startup project's
        // output and use the factory found there.
        var (exitCode, log, script) = RunScript("-p", SampleProject, "-s", StartupProject, "-c", "AuditContext", "--verbose");

        Assert.Equal(0, exitCode);
        Assert.Contains($"Found assembly: {Path.Combine(TestsDirectory, "SampleShop.Startup", "bin")}", log);
        Assert.Contains("Building project: SampleShop.csproj", log);
        Assert.Contains("Building project: SampleShop.Startup.csproj", log);
        Assert.Contains("Using design-time factory: SampleShop.Startup.AuditContextFactory", log);
        Assert.Contains("CREATE TABLE [AuditEntries]", script);

        (exitCode, log, script) = RunScript("-p", SampleProject, "--no-build", "-c", "AuditContext");

        Assert.Equal(0, exitCode);
        Assert.DoesNotContain("Building project", log);
        Assert.DoesNotContain("Using design-time factory", log);
        Assert.Contains("CREATE TABLE [AuditEntries]", script);
    }

    [Fact]
    public void WithoutAKnownContextTheRunFailsListingTheContexts()
    {
        // Both a missing --context and an unknown name must fail, and the log must list the three
        // contexts in this order.
        foreach (var args in new[] { new[] { "-a", SampleAssembly }, new[] { "-a", SampleAssembly, "-c", "OrdersContext" } })
        {
            var (exitCode, log, _) = RunScript(args);

            Assert.Equal(1, exitCode);
            Assert.Contains("SampleShop.ShopContext, SampleShop.ReportingContext, SampleShop.AuditContext", log);
        }
    }

    [Fact]
    public void ContextsAreCreatedByFactorySelfConfigurationOrInjection()
    {
        // Each context takes a different creation path, and --verbose surfaces the debug message
        // for each; AuditContext is also named without its namespace.
        var cases = new[]
        {
            ("SampleShop.ShopContext", "DbContext instance created via IDesignTimeDbContextFactory"),
            ("SampleShop.ReportingContext", "DbContext instance created via self-configuring parameterless constructor"),
            ("AuditContext", "DbContext instance created successfully")
        };
        foreach (var (context, expected) in cases)
        {
            var (exitCode, log, _) = RunScript("-a", SampleAssembly, "-c", context, "--verbose");

            Assert.Equal(0, exitCode);
            Assert.Contains("dbug: ", log);
            Assert.Contains(expected, log);
        }
    }

    [Fact]
    public void BatchSizeSplitsRegularBatchesAroundAStandaloneMigration()
    {
        // With batch size 2, InitialCreate and AddEmail fill batch 1, SeedCustomers is left alone
        // in batch 2 because the standalone AddCustomerView follows, and AddIndex takes batch 4.
        var (exitCode, log, script) = RunScript("-a", SampleAssembly, "-c", "ShopContext", "-b", "2");

        Assert.Equal(0, exitCode);
        Assert.Contains("Batches created: 4", log);
        Assert.Contains("20240102000000_AddEmail", Batch(script, 1));
        Assert.DoesNotContain("20240103000000_SeedCustomers", Batch(script, 1));
        Assert.Contains("WHERE MigrationId IN ('20240103000000_SeedCustomers')", Batch(script, 2));
        var standalone = Batch(script, 3);
        Assert.Contains("-- Standalone Migration: 20240104000000_AddCustomerView", standalone);
        // Standalone batches are guarded with NOEXEC and skip or error flags instead of TRY/CATCH.
        Assert.Contains("SET NOEXEC ON;", standalone);
        Assert.Contains("IF @migrationWasSkipped = 0 AND @migrationError = 0", standalone);
        Assert.DoesNotContain("BEGIN TRY", standalone);
        Assert.Contains("WHERE MigrationId IN ('20240105000000_AddIndex')", Batch(script, 4));
    }

    [Fact]
    public void FromAndToScriptOnlyTheirRange()
    {
        // --from accepts a name without its timestamp, and both ends are inclusive, so AddEmail
        // through SeedCustomers makes 2 migrations.
        var (exitCode, _, script) = RunScript("-a", SampleAssembly, "-c", "ShopContext", "--from", "AddEmail", "--to", "20240103000000_SeedCustomers");

        Assert.Equal(0, exitCode);
        Assert.Contains("-- Migrations: 2", script);
        Assert.Contains("ALTER TABLE [Customers] ADD [Email]", script);
        Assert.Contains("VALUES (N'20240103000000_SeedCustomers'", script);
        Assert.DoesNotContain("InitialCreate", script);
        Assert.DoesNotContain("CREATE TABLE", script);
        Assert.DoesNotContain("AddCustomerView", script);

        // Unknown names and a reversed range must each fail with their own message.
        var failures = new[]
        {
            (new[] { "--from", "Nope" }, "From migration 'Nope' not found"),
            (new[] { "--to", "Nope" }, "To migration 'Nope' not found"),
            (new[] { "--from", "AddIndex", "--to", "AddEmail" }, "From migration cannot be after To migration")
        };
        foreach (var (range, message) in failures)
        {
            var (failedExitCode, log, _) = RunScript(["-a", SampleAssembly, "-c", "ShopContext", .. range]);

            Assert.Equal(1, failedExitCode);
            Assert.Contains(message, log);
        }
    }

    [Fact]
    public void ScriptOptionsShapeTheScriptAndTheLog()
    {
        // The default run is idempotent, so it is the baseline for what the option flags change.
        var idempotent = DefaultShopRun.Value.Script;
        var (exitCode, log, script) = RunScript("-a", SampleAssembly, "-c", "ShopContext",
            "--idempotent", "false", "--no-transactions", "--sqlcmd", "-t", "--progress");

        Assert.Equal(0, exitCode);
        Assert.Contains("IF NOT EXISTS (\n", idempotent);
        Assert.DoesNotContain("IF NOT EXISTS (\n", script);
        // Under the idempotent default, GO follows the PRINT again with the view's CREATE VIEW
        // moved elsewhere; without idempotency, CREATE VIEW comes right after the PRINT and GO.
        Assert.Contains("PRINT 'Applying standalone migration: 20240104000000_AddCustomerView';\nGO\n\nGO\n", idempotent);
        Assert.Contains("PRINT 'Applying standalone migration: 20240104000000_AddCustomerView';\nGO\n\nCREATE VIEW", script);
        Assert.Contains(":on error exit", script);
        Assert.DoesNotContain("-- Portable T-SQL", script);
        Assert.Contains("-- Batch 1 started at ", script);
        Assert.Contains("-- Batch 3 started at ", script);
        Assert.DoesNotContain("-- Batch 1 started at ", idempotent);
        // --progress logs a count per batch; three of three gives 100.0%.
        Assert.Contains("Progress: 3/3 batches completed (100.0%)", log);
        // Without --verbose, no debug lines are logged.
        Assert.DoesNotContain("dbug: ", log);
    }

    [Fact]
    public void RawDataSqlIsWrappedInExecWithQuotesDoubled()
    {
        // Turning off idempotency makes the tool emit raw data SQL wrapped in EXEC.
        var (exitCode, _, script) = RunScript("-a", SampleAssembly, "-c", "ShopContext", "--idempotent", "false");

        Assert.Equal(0, exitCode);
        // The literal 'O''Brien' already doubles its quote; wrapping it in EXEC(N'...') doubles
        // every quote again, giving ''O''''Brien''.
        Assert.Contains("EXEC(N'INSERT INTO [Customers] ([Name]) VALUES (''O''''Brien'')')", script);
        Assert.DoesNotContain("VALUES ('O''Brien')", script);
    }

    [Fact]
    public void ValidationWarningsAreLoggedWithTheScript()
    {
        var (exitCode, log, _) = DefaultShopRun.Value;

        Assert.Equal(0, exitCode);
        // The default script declares @ErrorMessage more than once, which trips the
        // duplicate-declaration check and is reported in the log, not as a failure.
        Assert.Contains("Potential duplicate variable declarations found: @ErrorMessage", log);
        Assert.Contains("1 warning(s) found - please review the generated script", log);
    }

    /// <summary>
    /// Each row gives the expected message first; the remaining values bind to params string[] as
    /// the tool's arguments.
    /// </summary>
    [Theory]
    [InlineData("Error: Either --assembly or --project must be specified.", "-o", "x.sql")]
    [InlineData("Assembly file not found: nope.dll", "-a", "nope.dll", "-o", "x.sql")]
    [InlineData("Project file not found: nope.csproj", "-p", "nope.csproj", "-o", "x.sql")]
    [InlineData("Batch size must be greater than 0", "-a", "SampleShop.dll", "-o", "x.sql", "-b", "0")]
    [InlineData("Option '--output' is required.", "-a", "SampleShop.dll")]
    public void InputErrorsEndWithExitCodeOneAndTheirMessage(string message, params string[] args)
    {
        // The bare name SampleShop.dll is swapped for the full path, so in that row only the batch
        // size or missing --output causes the error.
        var (exitCode, log) = RunTool(args.Select(a => a == "SampleShop.dll" ? SampleAssembly : a).ToArray());

        Assert.Equal(1, exitCode);
        Assert.Contains(message, log);
    }
}
