using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore.Update;
using EFMigrationOptimizer.Models;
using System.Diagnostics;
using System.Linq;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace EFMigrationOptimizer.Services;

/// <summary>
/// Builds one T-SQL script from a DbContext's migrations. Ordinary migrations are grouped into
/// batches, each in one transaction with per-migration history guards. Migrations flagged for
/// separation are emitted as standalone, untransacted sections.
/// </summary>
public class MigrationScriptBuilder
{
    private readonly DbContextLoader _contextLoader;
    private readonly MigrationBatcher _batcher;
    private readonly ProjectDiscoveryService _projectDiscovery;
    private readonly ILogger<MigrationScriptBuilder> _logger;
    /// <summary>
    /// Keyed as described in GenerateMigrationSql. Entries are never removed, so cached SQL lives
    /// as long as this instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _migrationSqlCache = new();

    public MigrationScriptBuilder(
        DbContextLoader contextLoader,
        MigrationBatcher batcher,
        ProjectDiscoveryService projectDiscovery,
        ILogger<MigrationScriptBuilder> logger)
    {
        _contextLoader = contextLoader;
        _batcher = batcher;
        _projectDiscovery = projectDiscovery;
        _logger = logger;
    }

    public async Task<OptimizationResult> BuildOptimizedScriptAsync(BatchedMigrationOptions options)
    {
        var stopwatch = Stopwatch.StartNew();
        var result = new OptimizationResult();

        try
        {
            _logger.LogInformation("Starting optimized migration script generation");

            // Discover projects if project paths are specified
            if (!string.IsNullOrEmpty(options.ProjectPath) || !string.IsNullOrEmpty(options.StartupProjectPath))
            {
                // The discovered paths overwrite AssemblyPath and StartupAssemblyPath on the
                // caller's options object.
                var projectInfo = await _projectDiscovery.DiscoverProjectAsync(
                    options.ProjectPath, 
                    options.StartupProjectPath, 
                    options.NoBuild);
                
                // Update options with discovered paths
                options.AssemblyPath = projectInfo.AssemblyPath;
                options.StartupAssemblyPath = projectInfo.StartupAssemblyPath;
            }

            // Load DbContext
            var contextType = _contextLoader.LoadDbContextType(
                options.AssemblyPath, 
                options.DbContextTypeName, 
                options.StartupAssemblyPath);
            
            // The context stays alive until the method returns, which covers script generation,
            // because that step is awaited inside this scope.
            using var context = _contextLoader.CreateDbContext(contextType);
            
            // Validate migrations configuration
            if (!_contextLoader.ValidateMigrationsConfiguration(context))
            {
                throw new InvalidOperationException("No migrations found in the specified DbContext");
            }

            // Load and filter migrations
            var allMigrations = _contextLoader.LoadMigrations(context);
            
            _logger.LogInformation("Found {Count} migrations", allMigrations.Count);

            var filteredMigrations = FilterMigrations(allMigrations, options.FromMigration, options.ToMigration);
            
            _logger.LogInformation("Processing {Count} migrations after filtering", filteredMigrations.Count);

            // With no migrations left, the result succeeds with a comment-only script, and
            // EstimatedReduction and GenerationTime keep their defaults.
            if (!filteredMigrations.Any())
            {
                result.Success = true;
                result.Script = "-- No migrations to process" + Environment.NewLine;
                result.MigrationCount = 0;
                result.BatchCount = 0;
                return result;
            }

            // Get migrator
            var migrator = context.GetService<IMigrator>();
            
            // Generate SQL for each migration in order with proper analysis separation
            _logger.LogInformation("Analyzing migrations for batch separation requirements...");
            var migrationsWithAnalysis = new List<(MigrationInfo Migration, bool RequiresBatchSeparation)>();
            // This is the migration just before the first filtered one, in the order
            // LoadMigrations returned. It is null when the range starts at the first migration, so
            // scripting starts from an empty database.
            string? previousMigrationId = allMigrations.TakeWhile(m => m.Id != filteredMigrations[0].Id).LastOrDefault()?.Id;
            
            foreach (var migration in filteredMigrations)
            {
                // Always check the batch separation requirement
                var requiresBatchSeparation = MigrationRequiresBatchSeparation(migration);
                
                if (requiresBatchSeparation)
                {
                    _logger.LogWarning("Migration '{Id}' requires batch separation (contains complex operations) and will not be batched", migration.Id);
                }
                else
                {
                    _logger.LogDebug("Migration '{Id}' can be batched", migration.Id);
                }
                
                migrationsWithAnalysis.Add((migration, requiresBatchSeparation));
                
                // Generate SQL for analysis
                GenerateMigrationSql(migration, migrator, options, previousMigrationId);
                // The generated SQL is discarded here. The call fills _migrationSqlCache, and a
                // later call with the same predecessor reuses it. A generation failure throws and
                // ends the whole run through the outer catch.
                previousMigrationId = migration.Id;
            }
            
            // Create batches with proper separation
            var batches = _batcher.CreateBatches(migrationsWithAnalysis, options.BatchSize);
            
            _logger.LogInformation("Created {Count} batches", batches.Count);

            // Validate batches
            if (!_batcher.ValidateBatches(batches, filteredMigrations))
            {
                throw new InvalidOperationException("Batch validation failed");
            }

            // Generate optimized script
            var script = await GenerateOptimizedScriptAsync(context, batches, filteredMigrations, options, migrator, allMigrations);
            
            // Calculate performance metrics
            var optimizationBenefit = _batcher.CalculateOptimizationBenefit(filteredMigrations.Count, batches.Count);
            
            result.Success = true;
            result.Script = script;
            result.MigrationCount = filteredMigrations.Count;
            result.BatchCount = batches.Count;
            result.EstimatedReduction = optimizationBenefit;
            result.GenerationTime = stopwatch.Elapsed;
            
            _logger.LogInformation("Script generation completed in {ElapsedMs}ms", stopwatch.ElapsedMilliseconds);
            _logger.LogInformation("Estimated performance improvement: {Improvement:F2}%", optimizationBenefit);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to generate optimized migration script");
            result.Success = false;
            result.ErrorMessage = ex.Message;
            result.GenerationTime = stopwatch.Elapsed;
            return result;
        }
    }

    /// <summary>
    /// Migrations are sorted by Id, which in EF Core begins with a timestamp. Bounds are inclusive
    /// and match either Id or Name, case-insensitively, taking the first hit. With 5 migrations,
    /// from index 1 and to index 3, items 1 to 3 are returned. An empty list with no bounds gives
    /// fromIndex 0 and toIndex -1, which throws.
    /// </summary>
    private List<MigrationInfo> FilterMigrations(List<MigrationInfo> migrations, string? fromMigration, string? toMigration)
    {
        var sortedMigrations = migrations.OrderBy(m => m.Id).ToList();
        
        int fromIndex = 0;
        int toIndex = sortedMigrations.Count - 1;

        if (!string.IsNullOrEmpty(fromMigration))
        {
            fromIndex = sortedMigrations.FindIndex(m => 
                m.Id.Equals(fromMigration, StringComparison.OrdinalIgnoreCase) || 
                m.Name.Equals(fromMigration, StringComparison.OrdinalIgnoreCase));
            
            if (fromIndex == -1)
            {
                throw new ArgumentException($"From migration '{fromMigration}' not found");
            }
        }

        if (!string.IsNullOrEmpty(toMigration))
        {
            toIndex = sortedMigrations.FindIndex(m => 
                m.Id.Equals(toMigration, StringComparison.OrdinalIgnoreCase) || 
                m.Name.Equals(toMigration, StringComparison.OrdinalIgnoreCase));
            
            if (toIndex == -1)
            {
                throw new ArgumentException($"To migration '{toMigration}' not found");
            }
        }

        if (fromIndex > toIndex)
        {
            throw new ArgumentException("From migration cannot be after To migration");
        }

        return sortedMigrations.Skip(fromIndex).Take(toIndex - fromIndex + 1).ToList();
    }

    private async Task<string> GenerateOptimizedScriptAsync(
        DbContext context, 
        List<MigrationBatch> batches, 
        List<MigrationInfo> migrations, 
        BatchedMigrationOptions options,
        IMigrator migrator,
        List<MigrationInfo> allMigrations)
    {
        var script = new StringBuilder();
        
        // Add header
        script.AppendLine("-- Optimized EF Core Migration Script");
        script.AppendLine($"-- Generated on: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC");
        script.AppendLine($"-- Migrations: {migrations.Count}");
        script.AppendLine($"-- Batches: {batches.Count}");
        script.AppendLine($"-- Batch Size: {options.BatchSize}");
        script.AppendLine($"-- Estimated Reduction: {_batcher.CalculateOptimizationBenefit(migrations.Count, batches.Count):F2}%");
        script.AppendLine();

        // Add mode-specific setup
        if (options.SqlCmdMode)
        {
            script.AppendLine("-- IMPORTANT: Execute this script in SQLCMD mode for reliable error handling");
            script.AppendLine("-- In SSMS: Query > SQLCMD Mode");
            script.AppendLine("-- Command line: sqlcmd -S server -d database -i script.sql -b");
            // This is a SQLCMD directive, valid only in SQLCMD mode. With it, the client stops at
            // the first error THROW raises.
            script.AppendLine(":on error exit");
            script.AppendLine();
        }
        else
        {
            // Portable T-SQL mode: batches are separated by GO and wrapped in
            // BEGIN TRY/CATCH with THROW instead of SQLCMD directives.
            script.AppendLine("-- Portable T-SQL. Batches are separated by GO and each is wrapped in");
            script.AppendLine("-- SET XACT_ABORT ON + BEGIN TRY/CATCH/THROW, which aborts on error.");
            script.AppendLine("-- For SQLCMD-mode error handling, regenerate with the --sqlcmd option.");
            script.AppendLine();
        }

        script.AppendLine("-- Global Error Handling and Safety Configuration");
        // Session settings persist across GO, so one SET at the top covers every batch.
        script.AppendLine("SET XACT_ABORT ON;  -- Abort batch immediately on any error");
        script.AppendLine("SET NOCOUNT ON;     -- Reduce output noise");
        script.AppendLine();

        script.AppendLine();

        // Get the required services for SQL generation
        var dependencies = context.GetService<MigrationsSqlGeneratorDependencies>();
        var preparer = context.GetService<ICommandBatchPreparer>();
        
        // Scripts are generated through the migrator
        var sqlGenerator = new OptimizedSqlServerMigrationsSqlGenerator(dependencies, preparer);

        // Process batches sequentially to avoid DbContext concurrency issues
        _logger.LogDebug("Processing batches sequentially");
        
        var batchResults = new List<BatchSqlResult>();
        for (int i = 0; i < batches.Count; i++)
        {
            var batch = batches[i];
            var isLastBatch = i == batches.Count - 1;
            
            var batchResult = GenerateBatchSql(batch, allMigrations, migrator, options, isLastBatch);
            batchResults.Add(batchResult);
            
            // Report progress if enabled
            if (options.EnableProgressReporting)
            {
                // Example: with 4 batches, the first report shows 1/4 (25.0%).
                var progressPercentage = (i + 1) * 100.0 / batches.Count;
                _logger.LogInformation("Progress: {Current}/{Total} batches completed ({Percentage:F1}%)", 
                    i + 1, batches.Count, progressPercentage);
            }
        }

        // Combine results in correct order
        foreach (var batchResult in batchResults)
        {
            script.AppendLine($"-- ========== BATCH {batchResult.BatchNumber} START ===========");
            
            // Add variable declarations and error handling setup
            script.AppendLine("DECLARE @ErrorMessage NVARCHAR(4000);");
            script.AppendLine("DECLARE @ErrorSeverity INT;");
            script.AppendLine("DECLARE @ErrorState INT;");
            // Every regular batch ends with GO, which opens a new T-SQL scope, so this DECLARE
            // block can repeat without a duplicate-variable error. The batch number and total are
            // written as literals.
            script.AppendLine("DECLARE @BatchNumber INT = " + batchResult.BatchNumber + ";");
            script.AppendLine("DECLARE @TotalBatches INT = " + batchResults.Count + ";");
            script.AppendLine();

            // Add batch start logging
            script.AppendLine("PRINT 'Starting Batch ' + CAST(@BatchNumber AS NVARCHAR(10)) + ' of ' + CAST(@TotalBatches AS NVARCHAR(10));");
            script.AppendLine();
            
            // Handle standalone migrations differently from regular batches
            if (batchResult.IsStandalone)
            {
                // Standalone migrations cannot be wrapped in transactions due to DDL+DML separation
                script.AppendLine("-- WARNING: Standalone migration with GO statements - cannot be wrapped in transaction");
                // The standalone check part is always empty. Its parts are emitted unindented and
                // unwrapped, because they contain GO separators.
                script.Append(batchResult.BatchCheckSql);
                script.Append(batchResult.MigrationsSql);
                script.Append(batchResult.BatchCloseSql);
            }
            else
            {
                // Regular batches with full transaction safety
                script.AppendLine("BEGIN TRY");
                script.AppendLine("    BEGIN TRANSACTION;");
                script.AppendLine();
                
                // Add migration-specific content with proper transaction safety
                var indentedCheck = IndentSql(batchResult.BatchCheckSql, "    ");
                // Indentation is applied per Environment.NewLine line, and whitespace-only lines
                // stay as they are.
                var indentedMigrations = IndentSql(batchResult.MigrationsSql, "    ");
                var indentedClose = IndentSql(batchResult.BatchCloseSql, "    ");
                
                script.Append(indentedCheck);
                script.Append(indentedMigrations);
                script.Append(indentedClose);
                
                script.AppendLine("    COMMIT TRANSACTION;");
                script.AppendLine("    PRINT 'Batch ' + CAST(@BatchNumber AS NVARCHAR(10)) + ' completed successfully.';");
                script.AppendLine("END TRY");
                script.AppendLine("BEGIN CATCH");
                script.AppendLine("    -- Rollback transaction on error");
                // This avoids issuing ROLLBACK when no transaction is open, for example when the
                // error happened before BEGIN TRANSACTION. A ROLLBACK then would raise a second
                // error.
                script.AppendLine("    IF @@TRANCOUNT > 0");
                script.AppendLine("        ROLLBACK TRANSACTION;");
                script.AppendLine();
                
                script.AppendLine("    -- Capture error information");
                script.AppendLine("    SELECT @ErrorMessage = ERROR_MESSAGE(),");
                script.AppendLine("           @ErrorSeverity = ERROR_SEVERITY(),");
                script.AppendLine("           @ErrorState = ERROR_STATE();");
                script.AppendLine();
                
                script.AppendLine("    -- Log the error");
                script.AppendLine("    PRINT 'ERROR in Batch ' + CAST(@BatchNumber AS NVARCHAR(10)) + ':';");
                script.AppendLine("    PRINT '  Message: ' + @ErrorMessage;");
                script.AppendLine("    PRINT '  Severity: ' + CAST(@ErrorSeverity AS NVARCHAR(10));");
                script.AppendLine("    PRINT '  State: ' + CAST(@ErrorState AS NVARCHAR(10));");
                script.AppendLine();
                
                script.AppendLine("    -- Re-throw the error to stop execution");
                script.AppendLine("    THROW; -- Preserves original error and stops execution");
                script.AppendLine("END CATCH;");
                script.AppendLine("GO");
            }
            
            script.AppendLine();
            script.AppendLine($"-- ========== BATCH {batchResult.BatchNumber} END ===========");
            script.AppendLine();
        }

        // Add final summary
        script.AppendLine("-- ========== MIGRATION SCRIPT COMPLETED SUCCESSFULLY ==========");
        script.AppendLine($"PRINT 'All {batchResults.Count} batches completed successfully!';");
        script.AppendLine("PRINT 'Migration script execution completed at: ' + CONVERT(NVARCHAR(30), GETDATE(), 121);");

        return script.ToString();
    }

    /// <summary>
    /// Strips transaction statements but keeps GO lines, because the standalone path depends on
    /// them. Only lines that are exactly one of these statements after trimming are removed,
    /// case-insensitively.
    /// </summary>
    private string RemoveTransactionStatements(string sql)
    {
        if (string.IsNullOrEmpty(sql))
            return string.Empty;

        var lines = sql.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
        var filteredLines = new List<string>();
        var skipNextEmptyLine = false;

        foreach (var line in lines)
        {
            var trimmedLine = line.Trim();
            
            // Skip transaction-related statements for standalone migrations
            if (trimmedLine.Equals("BEGIN TRANSACTION;", StringComparison.OrdinalIgnoreCase) ||
                trimmedLine.Equals("COMMIT;", StringComparison.OrdinalIgnoreCase) ||
                trimmedLine.Equals("COMMIT TRANSACTION;", StringComparison.OrdinalIgnoreCase))
            {
                skipNextEmptyLine = true;
                continue;
            }
            
            // Skip empty lines that immediately follow skipped transaction statements
            if (string.IsNullOrWhiteSpace(trimmedLine) && skipNextEmptyLine)
            {
                skipNextEmptyLine = false;
                continue;
            }
            
            skipNextEmptyLine = false;
            filteredLines.Add(line);
        }

        // Return filtered SQL without transaction statements
        return string.Join(Environment.NewLine, filteredLines);
    }

    private int CountGoStatements(string sql)
    {
        if (string.IsNullOrEmpty(sql))
            return 0;
        
        return sql.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                  .Count(line => line.Trim().Equals("GO", StringComparison.OrdinalIgnoreCase));
    }

    private static string EscapeSqlLiteral(string value)
    {
        // Null becomes an empty string. Quotes are doubled for use inside a T-SQL string literal.
        return value?.Replace("'", "''") ?? string.Empty;
    }

    private BatchSqlResult GenerateBatchSql(MigrationBatch batch, List<MigrationInfo> migrations, 
                                          IMigrator migrator, BatchedMigrationOptions options, bool isLastBatch)
    {
        var batchResult = new BatchSqlResult
        {
            BatchNumber = batch.Number,
            IsLastBatch = isLastBatch,
            IsStandalone = batch.IsStandalone
        };
        
        var batchCheckSql = new StringBuilder();
        var migrationsSql = new StringBuilder();
        var batchCloseSql = new StringBuilder();
        
        _logger.LogDebug("Processing batch {BatchNumber} with {Count} migrations{Standalone}", 
            batch.Number, batch.ExpectedCount, batch.IsStandalone ? " (standalone)" : "");

        // Handle standalone migrations differently (no transaction wrapper for GO statements)
        if (batch.IsStandalone)
        {
            // Standalone batches carry exactly one migration. A different count aborts the run.
            if (batch.MigrationIds.Count != 1)
            {
                throw new InvalidOperationException($"Standalone batch must contain exactly one migration, but found {batch.MigrationIds.Count}");
            }
            
            var migration = migrations.First(m => m.Id == batch.MigrationIds.Single());
            _logger.LogDebug("Generating standalone migration: {Id} (requires batch separation)", 
                migration.Id);
            
            // Find the immediate previous migration chronologically
            string? previousMigrationId = null;
            // The predecessor comes from the full migration list sorted by Id, so a standalone
            // migration is always scripted from its chronological neighbour. It is null for the
            // very first migration.
            var allSortedMigrations = migrations.OrderBy(m => m.Id).ToList();
            var migrationIndex = allSortedMigrations.FindIndex(m => m.Id == migration.Id);
            if (migrationIndex > 0)
            {
                previousMigrationId = allSortedMigrations[migrationIndex - 1].Id;
            }
            
            var migrationSql = GenerateMigrationSql(migration, migrator, options, previousMigrationId);
            
            // Remove transaction statements for standalone migrations
            var filteredSql = RemoveTransactionStatements(migrationSql);
            // The Id is spliced into N'...' literals and PRINT strings below, so its quotes are
            // doubled once here.
            var escapedId = EscapeSqlLiteral(migration.Id);
            
            // Add standalone migration header
            migrationsSql.AppendLine($"-- Standalone Migration: {migration.Id} (requires batch separation)");
            
            // Check if migration already applied
            migrationsSql.AppendLine("-- Check if migration already applied");
            migrationsSql.AppendLine("DECLARE @migrationApplied BIT = 0;");
            migrationsSql.AppendLine("IF OBJECT_ID(N'[__EFMigrationsHistory]') IS NOT NULL");
            migrationsSql.AppendLine("BEGIN");
            migrationsSql.AppendLine($"    IF EXISTS (SELECT 1 FROM [__EFMigrationsHistory] WHERE [MigrationId] = N'{escapedId}')");
            migrationsSql.AppendLine("    BEGIN");
            migrationsSql.AppendLine("        SET @migrationApplied = 1;");
            migrationsSql.AppendLine($"        PRINT 'Skipping already applied migration: {escapedId}';");
            migrationsSql.AppendLine("    END");
            migrationsSql.AppendLine("END");
            migrationsSql.AppendLine();
            
            // Enable NOEXEC if migration already applied
            migrationsSql.AppendLine("-- Skip execution if already applied");
            migrationsSql.AppendLine("IF @migrationApplied = 1");
            // SET NOEXEC ON makes the server compile every following statement without running it,
            // across GO separators, until SET NOEXEC OFF below. An IF block cannot span a GO, so
            // this is how an already-applied migration with several T-SQL batches is skipped as a
            // whole.
            migrationsSql.AppendLine("    SET NOEXEC ON;");
            migrationsSql.AppendLine();
            
            // Execute the migration (will be skipped if NOEXEC is ON)
            migrationsSql.AppendLine("-- Migration executes only if not already applied");
            migrationsSql.AppendLine($"PRINT 'Applying standalone migration: {escapedId}';");
            // This GO ends the T-SQL batch holding the history check, so the migration's own
            // GO-separated SQL starts in a fresh batch. @migrationApplied is out of scope from
            // here on, and the NOEXEC setting is what carries over.
            migrationsSql.AppendLine("GO");
            migrationsSql.AppendLine();
            
            // Add the actual migration SQL
            migrationsSql.Append(filteredSql);
            
            // Ensure the migration SQL ends with GO if it doesn't already
            if (!filteredSql.TrimEnd().EndsWith("GO", StringComparison.OrdinalIgnoreCase))
            {
                migrationsSql.AppendLine("GO");
            }
            
            migrationsSql.AppendLine();
            
            // Re-enable execution if it was disabled
            migrationsSql.AppendLine("-- Re-enable execution after migration, keeping the error of its last batch");
            migrationsSql.AppendLine("DECLARE @migrationError INT = @@ERROR;");
            // SET NOEXEC OFF takes effect even while NOEXEC is on, so execution always resumes
            // here. Without it, every later batch in the script would be compiled but never run.
            migrationsSql.AppendLine("SET NOEXEC OFF;");
            migrationsSql.AppendLine();
            
            // Check if migration was skipped and record in history if it ran
            migrationsSql.AppendLine("-- Record migration in history if it ran");
            // History is read again after the run. The script from IMigrator.GenerateScript
            // inserts the migration's own history row, so after a successful run the row is
            // normally already there and the insert below is not repeated.
            migrationsSql.AppendLine("DECLARE @migrationWasSkipped BIT = 0;");
            migrationsSql.AppendLine("IF OBJECT_ID(N'[__EFMigrationsHistory]') IS NOT NULL");
            migrationsSql.AppendLine("BEGIN");
            migrationsSql.AppendLine($"    IF EXISTS (SELECT 1 FROM [__EFMigrationsHistory] WHERE [MigrationId] = N'{escapedId}')");
            migrationsSql.AppendLine("        SET @migrationWasSkipped = 1;");
            migrationsSql.AppendLine("END");
            migrationsSql.AppendLine();
            
            // Only insert into history if migration wasn't skipped (wasn't already there) and didn't fail
            migrationsSql.AppendLine("IF @migrationWasSkipped = 0 AND @migrationError = 0");
            migrationsSql.AppendLine("BEGIN");
            migrationsSql.AppendLine("    INSERT INTO [__EFMigrationsHistory] ([MigrationId], [ProductVersion])");
            
            // EF Core product version recorded in the history table
            var efVersion = "8.0.11";
            migrationsSql.AppendLine($"    VALUES (N'{escapedId}', N'{efVersion}');");
            migrationsSql.AppendLine("END");
            
            // Build proper batch close SQL for standalone migrations
            var batchCloseSqlBuilder = new StringBuilder();
            batchCloseSqlBuilder.AppendLine("-- Determine completion status based on whether migration was skipped");
            batchCloseSqlBuilder.AppendLine("DECLARE @batchStatus NVARCHAR(50) = 'completed';");
            batchCloseSqlBuilder.AppendLine("IF OBJECT_ID(N'[__EFMigrationsHistory]') IS NOT NULL");
            batchCloseSqlBuilder.AppendLine("BEGIN");
            batchCloseSqlBuilder.AppendLine($"    IF EXISTS (SELECT 1 FROM [__EFMigrationsHistory] WHERE [MigrationId] = N'{escapedId}')");
            batchCloseSqlBuilder.AppendLine("        SET @batchStatus = 'skipped (already applied)';");
            batchCloseSqlBuilder.AppendLine("END");
            batchCloseSqlBuilder.AppendLine("IF @migrationError <> 0");
            batchCloseSqlBuilder.AppendLine("    SET @batchStatus = 'failed';");
            batchCloseSqlBuilder.AppendLine($"PRINT 'Standalone migration batch {batch.Number} ' + @batchStatus + '.';");
            
            // Set batch result for standalone migration (without transaction wrapper)
            batchResult.BatchCheckSql = ""; // No check needed for standalone (GO statement issue)
            batchResult.MigrationsSql = migrationsSql.ToString();
            batchResult.BatchCloseSql = batchCloseSqlBuilder.ToString();
            
            return batchResult;
        }

        // Regular batch processing
        // Add batch timing if enabled
        if (options.IncludeTiming)
        {
            // The timestamp is taken when the script is generated, not when it is executed.
            batchCheckSql.AppendLine($"-- Batch {batch.Number} started at {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC");
        }

        // Collect the migrations of this batch in chronological order
        var allMigrationsSorted = migrations.OrderBy(m => m.Id).ToList();
        var batchMigrations = allMigrationsSorted
            .Where(m => batch.MigrationIds.Contains(m.Id))
            .ToList();
            
        // Check if this includes the first migration
        var isFirstBatch = batch.Number == 1;
        // The special first-migration path applies only in batch 1, and only when its earliest
        // member is either the overall first migration or has an Id containing that text.
        var hasFirstMigration = isFirstBatch && batchMigrations.Any();
        var firstMigrationInBatch = hasFirstMigration ? batchMigrations.First() : default(MigrationInfo);
        
        // Handle the first migration specially to ensure it always executes
        if (isFirstBatch && firstMigrationInBatch != null && 
            (firstMigrationInBatch.Id.Contains("CreateIdentitySchema") || 
             firstMigrationInBatch.Id == allMigrationsSorted.First().Id))
        {
            // This is the first migration - always check if it's applied before executing
            _logger.LogDebug("Handling first migration {Id} separately to ensure __EFMigrationsHistory exists", firstMigrationInBatch.Id);
            
            // Add specific check for first migration outside the batch count check
            batchCheckSql.AppendLine($"-- First Migration (Always Check): {firstMigrationInBatch.Id}");
            // The first migration runs under its own history check, ahead of the remaining-count
            // block. It is scripted from its own sorted predecessor, or from an empty database
            // when it is the overall first.
            batchCheckSql.AppendLine("DECLARE @firstMigrationExists BIT = 0;");
            batchCheckSql.AppendLine("IF EXISTS (SELECT * FROM sys.tables WHERE name = '__EFMigrationsHistory')");
            batchCheckSql.AppendLine("BEGIN");
            batchCheckSql.AppendLine($"    IF EXISTS (SELECT * FROM [__EFMigrationsHistory] WHERE [MigrationId] = N'{EscapeSqlLiteral(firstMigrationInBatch.Id)}')");
            batchCheckSql.AppendLine("        SET @firstMigrationExists = 1;");
            batchCheckSql.AppendLine("END");
            batchCheckSql.AppendLine("IF @firstMigrationExists = 0");
            batchCheckSql.AppendLine("BEGIN");
            
            // Generate NORMAL SQL for first migration (non-idempotent)
            // This is safe because we verified it doesn't exist
            var firstMigrationSql = GenerateMigrationSql(firstMigrationInBatch, migrator, options,
                allMigrationsSorted.TakeWhile(m => m.Id != firstMigrationInBatch.Id).LastOrDefault()?.Id);
            var cleanedFirstSql = CleanMigrationSql(firstMigrationSql);
            
            // Add first migration with proper indentation
            var indentedFirstSql = IndentSql(cleanedFirstSql, "    ");
            batchCheckSql.Append(indentedFirstSql);
            
            batchCheckSql.AppendLine("END;");
            batchCheckSql.AppendLine();
            
            // Remove first migration from batch migrations list
            batchMigrations = batchMigrations.Skip(1).ToList();
        }

        // Now handle remaining migrations in the batch with normal batch logic
        if (batchMigrations.Any())
        {
            // Generate batch existence check for remaining migrations only
            var remainingMigrationIds = batchMigrations.Select(m => m.Id).ToList();
            var expectedRemainingCount = remainingMigrationIds.Count;
            
            batchCheckSql.AppendLine($"-- Batch {batch.Number}: Checking {expectedRemainingCount} remaining migrations");
            batchCheckSql.AppendLine($"DECLARE @batch{batch.Number}Count INT = 0;");
            batchCheckSql.AppendLine("IF OBJECT_ID(N'[__EFMigrationsHistory]') IS NOT NULL");
            batchCheckSql.AppendLine("BEGIN");
            batchCheckSql.AppendLine($"    SET @batch{batch.Number}Count = (");
            batchCheckSql.AppendLine("        SELECT COUNT(*) FROM [__EFMigrationsHistory]");
            batchCheckSql.AppendLine($"        WHERE MigrationId IN ({string.Join(", ", remainingMigrationIds.Select(id => $"'{EscapeSqlLiteral(id)}'"))})");
            batchCheckSql.AppendLine("    );");
            batchCheckSql.AppendLine("END");
            // The block runs unless every remaining migration is already recorded. With 3
            // remaining and 2 in history, 2 < 3 and the block runs, and the per-migration guards
            // skip the 2 applied ones. With no history table the count stays 0 and everything
            // runs. Including the batch number in the variable name keeps names distinct between
            // batches.
            batchCheckSql.AppendLine($"IF @batch{batch.Number}Count < {expectedRemainingCount}");
            batchCheckSql.AppendLine("BEGIN");
        }
        else
        {
            // All migrations handled separately
            batchCheckSql.AppendLine($"-- Batch {batch.Number}: All migrations handled separately");
        }

        // Add individual migration checks within the batch
        string? previousBatchMigrationId = null;
        
        // Determine the predecessor of the first remaining migration
        if (batchMigrations.Any())
        {
            // The chain starts at the migration just before the first remaining one in the full
            // sorted list, even if it belongs to an earlier batch. Each later member then scripts
            // from the member before it. GenerateScript covers every migration after the
            // predecessor, so members are expected to be consecutive in sorted order.
            var firstRemainingMigrationIndex = allMigrationsSorted.FindIndex(m => m.Id == batchMigrations.First().Id);
            if (firstRemainingMigrationIndex > 0)
            {
                previousBatchMigrationId = allMigrationsSorted[firstRemainingMigrationIndex - 1].Id;
            }
        }
        foreach (var migration in batchMigrations)
        {
            migrationsSql.AppendLine($"    -- Migration: {migration.Id}");
            // Each migration has its own guard, so only unrecorded migrations run even inside a
            // batch that does execute. Deferred name resolution lets the history reference compile
            // while the table does not exist yet.
            migrationsSql.AppendLine("    IF OBJECT_ID(N'[__EFMigrationsHistory]') IS NULL");
            migrationsSql.AppendLine("       OR NOT EXISTS (");
            migrationsSql.AppendLine("           SELECT * FROM [__EFMigrationsHistory]");
            migrationsSql.AppendLine($"           WHERE [MigrationId] = N'{EscapeSqlLiteral(migration.Id)}'");
            migrationsSql.AppendLine("       )");
            migrationsSql.AppendLine("    BEGIN");
            
            // Generate SQL for this migration
            if (migration.Migration != null)
            {
                // Each migration is applied independently with its proper predecessor
                var migrationSql = GenerateMigrationSql(migration, migrator, options, previousBatchMigrationId);
                var cleanedSql = CleanMigrationSql(migrationSql);
                
                // Add extra indentation for better formatting within batch
                var indentedSql = IndentSql(cleanedSql, "        ");
                migrationsSql.Append(indentedSql);
            }
            
            migrationsSql.AppendLine("    END;");
            migrationsSql.AppendLine();
            
            // Update for the next migration in the batch
            previousBatchMigrationId = migration.Id;
        }

        // Close the batch conditional block (only needed if there are remaining migrations)
        if (batchMigrations.Any())
        {
            batchCloseSql.AppendLine("END");
            batchCloseSql.AppendLine("ELSE");
            batchCloseSql.AppendLine("BEGIN");
            batchCloseSql.AppendLine($"    PRINT 'Batch {batch.Number} skipped (all migrations already applied).';");
            batchCloseSql.AppendLine("END");
        }
        
        batchCloseSql.AppendLine();

        // Assign results to batch result object
        batchResult.BatchCheckSql = batchCheckSql.ToString();
        batchResult.MigrationsSql = migrationsSql.ToString();
        batchResult.BatchCloseSql = batchCloseSql.ToString();

        return batchResult;
    }

    /// <summary>
    /// Example key: from "A" to "B" with transactions kept and the idempotent option set gives
    /// "A_B_Tx_Idem". Both flags are part of the key because they change the generated text. A null
    /// predecessor is written as "NULL".
    /// </summary>
    private string GenerateMigrationSql(MigrationInfo migration, IMigrator migrator, BatchedMigrationOptions options, string? fromMigrationId = null)
    {
        // Use composite cache key: fromMigrationId_migrationId_options
        var cacheKey = $"{fromMigrationId ?? "NULL"}_{migration.Id}_{(options.NoTransactions ? "NoTx" : "Tx")}_{(options.Idempotent ? "Idem" : "Plain")}";
        
        if (_migrationSqlCache.TryGetValue(cacheKey, out var cachedSql))
        {
            _logger.LogDebug("Using cached SQL for migration {MigrationId} (from: {FromId})", migration.Id, fromMigrationId ?? "NULL");
            return cachedSql;
        }

        try
        {
            // Generate script from the specified predecessor to this migration (rolling chain)
            var sqlOptions = MigrationsSqlGenerationOptions.Default;
            
            if (options.Idempotent)
                sqlOptions |= MigrationsSqlGenerationOptions.Idempotent;
            
            if (options.NoTransactions)
                sqlOptions |= MigrationsSqlGenerationOptions.NoTransactions;

            // GenerateScript(from, to) scripts every migration after from, up to and including to.
            // A null from means starting from an empty database.
            var sql = migrator.GenerateScript(fromMigrationId, migration.Id, sqlOptions);
            
            // Wrap raw data SQL (INSERT/UPDATE/DELETE) declared via migrationBuilder.Sql()
            // in EXEC(N'...') so a SQL parse error in the payload fails at runtime instead
            // of aborting the whole batch at compile time.
            sql = WrapRawDataSqlInExec(sql, migration);

            // Handle empty SQL scenarios
            if (string.IsNullOrWhiteSpace(sql))
            {
                _logger.LogDebug("No SQL generated for migration {MigrationId} (from: {FromId}) - possibly already applied or empty migration", 
                    migration.Id, fromMigrationId ?? "NULL");
                // Empty output is replaced by a comment line, so callers always get non-blank
                // text. The placeholder is cached like real SQL.
                sql = $"        -- Migration {migration.Id}: No SQL to execute" + Environment.NewLine;
            }
            else
            {
                _logger.LogDebug("Generated SQL for migration {MigrationId} (from: {FromId}) - {Length} characters", 
                    migration.Id, fromMigrationId ?? "NULL", sql.Length);
            }

            // Only successful results are cached. A failure is rethrown on every call. TryAdd
            // keeps the first value if two callers race on the same key.
            _migrationSqlCache.TryAdd(cacheKey, sql);
            return sql;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Could not generate SQL for migration {MigrationId} (from: {FromId}): {Message}", 
                migration.Id, fromMigrationId ?? "NULL", ex.Message);
            throw new InvalidOperationException($"Could not generate SQL for migration {migration.Id}: {ex.Message}", ex);
        }
    }

    // Statement prefixes of raw data SQL that is wrapped in EXEC(N'...').
    private static readonly string[] WrappableDmlPrefixes =
        { "INSERT", "UPDATE", "DELETE", "MERGE", "SELECT", "WITH" };

    // Statements that cannot run inside a user transaction and require the
    // standalone migration path.
    private static readonly string[] NonTransactableStatementPrefixes =
        { "ALTER DATABASE", "CREATE DATABASE", "CREATE FULLTEXT", "ALTER FULLTEXT",
          "DROP FULLTEXT", "BACKUP ", "RESTORE " };

    /// <summary>
    /// Wraps raw data-migration SQL (INSERT/UPDATE/DELETE/MERGE/SELECT/WITH) declared
    /// through <c>migrationBuilder.Sql()</c> in <c>EXEC(N'&lt;payload&gt;')</c> dynamic
    /// SQL, so a parse error in the payload surfaces as a runtime error that the
    /// batch's <c>TRY/CATCH</c> can handle instead of a compile-time error of the batch.
    ///
    /// SQL containing GO separators, SET statements and other non-DML SQL is left untouched.
    /// </summary>
    private string WrapRawDataSqlInExec(string generatedSql, MigrationInfo migration)
    {
        if (string.IsNullOrEmpty(generatedSql) || migration?.Migration == null)
            return generatedSql;

        // Only SQL declared via migrationBuilder.Sql() (SqlOperation) is considered;
        // typed data operations stay untouched.
        foreach (var op in migration.Migration.UpOperations.OfType<SqlOperation>())
        {
            var sql = op.Sql;
            if (string.IsNullOrWhiteSpace(sql))
                continue;

            var trimmed = sql.TrimStart();

            // Never wrap migrations whose raw SQL contains an EF batch separator.
            if (ContainsGoSeparator(sql))
                continue;

            // SET statements are left as they are.
            if (trimmed.StartsWith("SET ", StringComparison.OrdinalIgnoreCase))
                continue;

            // Only the leading keyword of the trimmed payload decides. A payload that starts with
            // a comment or a DECLARE is left unwrapped.
            if (!WrappableDmlPrefixes.Any(p => trimmed.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                continue;

            // Single quotes are doubled so the payload fits the N'...' literal. For example,
            // INSERT INTO T VALUES ('a') becomes EXEC(N'INSERT INTO T VALUES (''a'')').
            var wrapped = "EXEC(N'" + sql.Trim().Replace("'", "''") + "')";

            // Skip SQL that is already wrapped; otherwise locate the rendered run of
            // the raw SQL lines and wrap it, keeping the indentation of its first line.
            if (generatedSql.Contains(wrapped))
                continue;

            var match = BuildRenderedSqlRegex(sql).Match(generatedSql);
            if (match.Success)
            {
                var indent = match.Groups["indent"].Value;
                // match.Index includes the captured indent, so the indent is written back before
                // the wrapped text. Only the first rendered occurrence is replaced.
                generatedSql = generatedSql.Substring(0, match.Index) + indent + wrapped
                    + generatedSql.Substring(match.Index + match.Length);
            }
            else
            {
                // Fallback when the rendered lines do not match the pattern. This replaces every
                // verbatim occurrence of the raw payload.
                generatedSql = generatedSql.Replace(sql, wrapped);
            }
        }

        return generatedSql;
    }

    /// <summary>
    /// Builds a regex matching the raw SQL payload as rendered in the generated
    /// script: its meaningful lines (trimmed and non-blank) each on their own run,
    /// separated only by line breaks with optional leading indentation before the
    /// first line. The leading indentation is captured as the named group
    /// <c>indent</c> so the wrapped payload can reproduce it.
    /// </summary>
    private static Regex BuildRenderedSqlRegex(string raw)
    {
        // Example: "UPDATE T\n  SET X = 1" gives the lines "UPDATE T" and "SET X = 1". Blank lines
        // are dropped, so rendered output only matches if it has no blank line between them.
        // Callers pass non-blank SQL, so the list is never empty.
        var lines = raw.Replace("\r\n", "\n").Replace("\r", "\n")
            .Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .Select(Regex.Escape)
            .ToList();

        // Between lines, only horizontal whitespace and a single LF or CRLF are allowed. The
        // result is "(?<indent>[ \t]*)UPDATE T[ \t]*\r?\n[ \t]*SET X = 1".
        var bodyPattern = string.Join(@"[ \t]*\r?\n[ \t]*", lines);
        return new Regex(@"(?<indent>[ \t]*)" + bodyPattern);
    }

    private bool ContainsGoSeparator(string sql)
    {
        // Look for "GO" as a standalone delimiter line
        var lines = sql.Split(new[] { '\r', '\n' }, StringSplitOptions.None);
        return lines.Any(line => line.Trim().Equals("GO", StringComparison.OrdinalIgnoreCase));
    }

    private string CleanMigrationSql(string sql)
    {
        if (string.IsNullOrEmpty(sql))
            return string.Empty;

        // Splits only on Environment.NewLine, so the matching works only when the generated SQL
        // uses that line ending. A removed statement also swallows the one blank line right after
        // it: "BEGIN TRANSACTION;", "", "CREATE ..." becomes "CREATE ...".
        var lines = sql.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
        var filteredLines = new List<string>();
        var skipNextEmptyLine = false;

        foreach (var line in lines)
        {
            var trimmedLine = line.Trim();
            
            // Skip transaction-related statements
            if (trimmedLine.Equals("BEGIN TRANSACTION;", StringComparison.OrdinalIgnoreCase) ||
                trimmedLine.Equals("COMMIT;", StringComparison.OrdinalIgnoreCase) ||
                trimmedLine.Equals("COMMIT TRANSACTION;", StringComparison.OrdinalIgnoreCase) ||
                trimmedLine.Equals("GO", StringComparison.OrdinalIgnoreCase))
            {
                // Unlike RemoveTransactionStatements, GO lines are dropped too. This SQL is nested
                // inside one BEGIN TRY and one transaction, and a GO there would end the T-SQL
                // batch in the middle of the block. Dropping COMMIT leaves the batch-level COMMIT
                // as the only one.
                skipNextEmptyLine = true;
                continue;
            }
            
            // Skip empty lines that immediately follow skipped transaction statements
            if (string.IsNullOrWhiteSpace(trimmedLine) && skipNextEmptyLine)
            {
                skipNextEmptyLine = false;
                continue;
            }
            
            skipNextEmptyLine = false;
            filteredLines.Add(line);
        }

        // Return filtered SQL without transaction statements
        // Transaction management is handled at the batch level
        return string.Join(Environment.NewLine, filteredLines);
    }


    private bool MigrationRequiresBatchSeparation(MigrationInfo migration)
    {
        // Null migrations never require separation. Checks run in order and the first hit wins.
        // Only Up operations are inspected.
        if (migration?.Migration == null)
            return false;
            
        var operations = migration.Migration.UpOperations;
        
        // Check for schema changes followed by data operations
        if (HasSchemaChangeFollowedByDataOperation(operations))
        {
            _logger.LogDebug("Migration {Id}: Schema change followed by data operation requiring batch separation", migration.Id);
            return true;
        }

        foreach (var operation in operations)
        {
            // Database-level alterations always run outside a batch wrapper.
            if (operation is AlterDatabaseOperation)
            {
                _logger.LogDebug("Migration {Id}: AlterDatabaseOperation requires batch separation", migration.Id);
                return true;
            }

            // Check for operations that cannot run inside transactions
            if (operation is SqlOperation sqlOp)
            {
                // Operations that suppress the transaction cannot be wrapped in a
                // user transaction and need the standalone path.
                if (sqlOp.SuppressTransaction)
                {
                    _logger.LogDebug("Migration {Id}: SqlOperation has SuppressTransaction=true; requires standalone (no-transaction) path", migration.Id);
                    return true;
                }
                
                // Check for complex DDL operations that might contain GO statements
                if (ContainsComplexDdl(sqlOp.Sql))
                {
                    _logger.LogDebug("Migration {Id}: SqlOperation contains complex DDL requiring batch separation", migration.Id);
                    return true;
                }
                        
                // Check for statements that cannot run inside a transaction
                // (e.g. ALTER DATABASE), which must use the standalone migration path.
                if (ContainsNonTransactableStatement(sqlOp.Sql))
                {
                    _logger.LogDebug("Migration {Id}: SqlOperation contains a non-transactable statement requiring standalone path", migration.Id);
                    return true;
                }
            }
        }

        // Additional check: Look for circular foreign key dependencies
        if (operations.Any(op => op is CreateTableOperation || op is AddForeignKeyOperation))
        {
            if (HasCircularForeignKeyDependencies(operations))
            {
                _logger.LogDebug("Migration {Id}: Circular FK dependencies detected requiring batch separation", migration.Id);
                return true;
            }
        }

        return false;
    }
    
    /// <summary>
    /// Checks for data operations that use tables or columns changed earlier in the same migration
    /// </summary>
    private bool HasSchemaChangeFollowedByDataOperation(IReadOnlyList<MigrationOperation> operations)
    {
        var addedColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var modifiedTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        
        foreach (var operation in operations)
        {
            // Track schema changes
            switch (operation)
            {
                case AddColumnOperation addColumn:
                    addedColumns.Add($"{addColumn.Table}.{addColumn.Name}");
                    modifiedTables.Add(addColumn.Table);
                    break;
                    
                case DropColumnOperation dropColumn:
                    modifiedTables.Add(dropColumn.Table);
                    break;
                    
                case AlterColumnOperation alterColumn:
                    modifiedTables.Add(alterColumn.Table);
                    break;
                    
                case CreateTableOperation createTable:
                    modifiedTables.Add(createTable.Name);
                    break;
                    
                case DropTableOperation dropTable:
                    modifiedTables.Add(dropTable.Name);
                    break;
                    
                case RenameTableOperation renameTable:
                    // Both the old and the new table names count as modified.
                    modifiedTables.Add(renameTable.Name);
                    modifiedTables.Add(renameTable.NewName);
                    break;
                    
                case RenameColumnOperation renameColumn:
                    modifiedTables.Add(renameColumn.Table);
                    break;
                    
                case CreateIndexOperation createIndex:
                    modifiedTables.Add(createIndex.Table);
                    break;
                    
                case DropIndexOperation dropIndex:
                    modifiedTables.Add(dropIndex.Table);
                    break;
                    
                case AddPrimaryKeyOperation addPrimaryKey:
                    modifiedTables.Add(addPrimaryKey.Table);
                    break;
                    
                case DropPrimaryKeyOperation dropPrimaryKey:
                    modifiedTables.Add(dropPrimaryKey.Table);
                    break;
                    
                case AddForeignKeyOperation addForeignKey:
                    modifiedTables.Add(addForeignKey.Table);
                    break;
                    
                case DropForeignKeyOperation dropForeignKey:
                    modifiedTables.Add(dropForeignKey.Table);
                    break;
            }
            
            // Check for data operations that depend on recent schema changes
            switch (operation)
            {
                case InsertDataOperation insertData:
                    // Check if the columns being inserted include columns that were recently added
                    foreach (var column in insertData.Columns)
                    {
                        // Keys are "Table.Column" without schema and compared case-insensitively.
                        // Only columns added earlier in the operation list are in the set, because
                        // it fills in the same pass.
                        if (addedColumns.Contains($"{insertData.Table}.{column}"))
                        {
                            _logger.LogDebug("Separating migration: InsertDataOperation on table '{Table}' uses newly added column '{Column}'.",
                                insertData.Table, column);
                            return true; // Found schema change followed by data operation that uses the new column
                        }
                    }
                    break;
                    
                case UpdateDataOperation updateData:
                    // Check if the columns being updated include columns that were recently added
                    foreach (var column in updateData.Columns)
                    {
                        if (addedColumns.Contains($"{updateData.Table}.{column}"))
                        {
                            _logger.LogDebug("Separating migration: UpdateDataOperation on table '{Table}' uses newly added column '{Column}'.",
                                updateData.Table, column);
                            return true; // Found schema change followed by data operation that uses the new column
                        }
                    }
                    break;
                    
                case SqlOperation sqlOp:
                    // Check if this SQL operation references recently modified tables
                    var sql = sqlOp.Sql?.ToUpperInvariant() ?? "";
                    // These are plain substring tests on upper-cased text. A keyword or table name
                    // found anywhere, including inside a longer identifier or a comment, counts as
                    // a match.
                    if (sql.Contains("UPDATE") || sql.Contains("INSERT") || sql.Contains("DELETE"))
                    {
                        // Look for table names that were modified
                        foreach (var modifiedTable in modifiedTables)
                        {
                            if (sql.Contains(modifiedTable.ToUpperInvariant()))
                            {
                                _logger.LogDebug("Separating migration: SqlOperation with DML may be acting on modified table '{ModifiedTable}'.",
                                    modifiedTable);
                                return true; // Found data operation that operates on recently modified table
                            }
                        }
                    }
                    break;
            }
        }
        
        return false;
    }
    
    /// <summary>
    /// Checks for circular dependencies in foreign key relationships
    /// </summary>
    private bool HasCircularForeignKeyDependencies(IReadOnlyList<MigrationOperation> operations)
    {
        var foreignKeys = new List<(string Table, string PrincipalTable)>();
        
        // Collect all foreign key relationships
        foreach (var createTable in operations.OfType<CreateTableOperation>())
        {
            if (createTable.ForeignKeys != null)
            {
                foreignKeys.AddRange(createTable.ForeignKeys.Select(fk => 
                    (createTable.Name, fk.PrincipalTable)));
            }
        }
        
        foreach (var addFK in operations.OfType<AddForeignKeyOperation>())
        {
            foreignKeys.Add((addFK.Table, addFK.PrincipalTable));
        }
        
        // Check for potential circular dependencies
        return HasCircularDependency(foreignKeys);
    }
    
    private bool HasCircularDependency(List<(string Table, string PrincipalTable)> foreignKeys)
    {
        // With fewer than two foreign keys no cycle is reported, even for a single self-reference.
        // With two or more, a self-reference is found as a cycle.
        if (foreignKeys.Count <= 1)
            return false;
            
        // Build adjacency list
        var dependencies = foreignKeys
            .GroupBy(fk => fk.Table)
            .ToDictionary(g => g.Key, g => g.Select(fk => fk.PrincipalTable).ToList(), 
                StringComparer.OrdinalIgnoreCase);
        
        // Check each table for cycles using DFS
        foreach (var table in dependencies.Keys)
        {
            // Fresh sets for each start table. For example, with A→B and B→A, starting at A
            // reaches B, finds A still on the stack and reports a cycle. Names ignore schema.
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var recursionStack = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            
            if (HasCycleDFS(table, dependencies, visited, recursionStack))
                return true;
        }
        
        return false;
    }
    
    private bool HasCycleDFS(string table, Dictionary<string, List<string>> dependencies, 
        HashSet<string> visited, HashSet<string> recursionStack)
    {
        visited.Add(table);
        recursionStack.Add(table);
        
        if (dependencies.TryGetValue(table, out var deps))
        {
            foreach (var dep in deps)
            {
                if (!visited.Contains(dep))
                {
                    if (HasCycleDFS(dep, dependencies, visited, recursionStack))
                        return true;
                }
                else if (recursionStack.Contains(dep))
                {
                    // A dependency that is already visited and still on the recursion stack closes
                    // a loop. One visited but off the stack is a finished branch.
                    return true;
                }
            }
        }
        
        recursionStack.Remove(table);
        return false;
    }

    /// <summary>
    /// Detects complex DDL operations that might require batch separation due to T-SQL restrictions
    /// </summary>
    private bool ContainsComplexDdl(string sql)
    {
        if (string.IsNullOrEmpty(sql))
            return false;
            
        // Matches exact single-space phrases only. "CREATE PROC" or a double space is not
        // detected. The EXEC(N' forms catch DDL that is already wrapped as dynamic SQL.
        var upperSql = sql.ToUpperInvariant();
        
        // Stored procedures, functions, views, and triggers often require batch separation
        return upperSql.Contains("CREATE PROCEDURE") ||
               upperSql.Contains("ALTER PROCEDURE") ||
               upperSql.Contains("CREATE FUNCTION") ||
               upperSql.Contains("ALTER FUNCTION") ||
               upperSql.Contains("CREATE VIEW") ||
               upperSql.Contains("ALTER VIEW") ||
               upperSql.Contains("CREATE TRIGGER") ||
               upperSql.Contains("ALTER TRIGGER") ||
               upperSql.Contains("EXEC(N'CREATE") ||
               upperSql.Contains("EXEC(N'ALTER");
    }

    private bool ContainsNonTransactableStatement(string sql)
    {
        if (string.IsNullOrEmpty(sql))
            return false;

        // Inspect the leading statement of each line. These statement types cannot run
        // inside a user transaction, so the migration needs the standalone path.
        return sql.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Any(line =>
        {
            // Only the start of each line is tested, so a statement that follows other text on the
            // same line is not seen. The trailing space in "BACKUP " and "RESTORE " keeps longer
            // words from matching.
            var trimmed = line.TrimStart();
            return NonTransactableStatementPrefixes.Any(p =>
                trimmed.StartsWith(p, StringComparison.OrdinalIgnoreCase));
        });
    }

    private string IndentSql(string sql, string indent)
    {
        if (string.IsNullOrEmpty(sql))
            return string.Empty;
            
        var lines = sql.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
        var indentedLines = lines.Select(line => 
            string.IsNullOrWhiteSpace(line) ? line : indent + line);
            
        return string.Join(Environment.NewLine, indentedLines);
    }

    public List<string> ValidateScript(string script)
    {
        var issues = new List<string>();

        // Check for common issues
        if (script.Contains("DECLARE @") && !script.Contains("GO"))
        {
            issues.Add("Script contains variable declarations but no batch separators (GO statements)");
        }

        // Check for variable scope issues
        var variablePattern = @"DECLARE\s+(@\w+)";
        // The regex is case-sensitive, so lowercase "declare" is not counted.
        var variables = Regex.Matches(script, variablePattern)
            .Select(m => m.Groups[1].Value)
            .ToList();

        // Declarations are counted over the whole script without regard to GO scopes. The
        // per-batch DECLARE block therefore reports duplicates whenever there are two or more
        // batches.
        var duplicateVariables = variables
            .GroupBy(v => v)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key);

        if (duplicateVariables.Any())
        {
            issues.Add($"Potential duplicate variable declarations found: {string.Join(", ", duplicateVariables)}");
        }

        return issues;
    }
}
