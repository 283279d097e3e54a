/*
 * Turns command-line options into a BatchedMigrationOptions object and passes it to a
 * MigrationScriptBuilder, which is resolved from dependency injection and produces the migration
 * SQL script that is then written to disk. Main declares the options and a handler. The handler
 * reads the parsed values, requires either --assembly or --project, and runs ExecuteAsync.
 * ExecuteAsync sets up console logging, checks the input paths and batch size, creates the output
 * folder, then builds, validates and writes the script and logs a summary. It returns 0 on success
 * and 1 on any failure it detects or catches, and the handler ends the process with that code
 * through Environment.Exit.
 */
using System.CommandLine;
using System.CommandLine.Builder;
using System.CommandLine.Parsing;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Migrations.Internal;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Microsoft.EntityFrameworkCore.ValueGeneration;
using Microsoft.EntityFrameworkCore.ValueGeneration.Internal;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Reflection.Metadata;
using Microsoft.Extensions.Options;
using EFMigrationOptimizer.Models;
using EFMigrationOptimizer.Services;

namespace EFMigrationOptimizer
{
    class Program
    {
        /// <summary>
        /// Main's own return value is only reached when the handler does not run, for example on
        /// --help or when parsing fails because the required --output is missing.
        /// </summary>
        static async Task<int> Main(string[] args)
        {
            var rootCommand = new RootCommand("EF Migration Optimizer - Generate optimized Entity Framework Core migration SQL scripts with batch checking logic");

            // Define command-line options
            var assemblyOption = new Option<string>(
                "--assembly",
                "Path to the assembly containing the DbContext (use --project instead for project-based approach)")
            {
                IsRequired = false
            };
            assemblyOption.AddAlias("-a");

            // Neither --assembly nor --project is required here, because "one of the two must be
            // given" is checked by hand inside the handler.
            var projectOption = new Option<string>(
                "--project",
                "Target project containing the DbContext (alternative to --assembly)")
            {
                IsRequired = false
            };
            projectOption.AddAlias("-p");

            // The value is passed through unchanged, and no fallback to --project is applied in
            // this file.
            var startupProjectOption = new Option<string>(
                "--startup-project",
                "Startup project for dependency resolution (defaults to --project if not specified)")
            {
                IsRequired = false
            };
            startupProjectOption.AddAlias("-s");

            var contextOption = new Option<string>(
                "--context",
                "Full name of the DbContext class (optional if only one DbContext in assembly)")
            {
                IsRequired = false
            };
            contextOption.AddAlias("-c");

            // This is the only required option, so leaving it out stops parsing before the handler
            // is reached.
            var outputOption = new Option<string>(
                "--output",
                "Output file path for the generated SQL script")
            {
                IsRequired = true
            };
            outputOption.AddAlias("-o");

            // The parser accepts any integer, including 0 or negative values, and ExecuteAsync
            // rejects those with exit code 1.
            var batchSizeOption = new Option<int>(
                "--batch-size",
                () => 15,
                "Number of migrations per batch (default: 15)");
            batchSizeOption.AddAlias("-b");

            // Because the default is true, giving the bare flag changes nothing, so turning it off
            // needs an explicit value such as "--idempotent false".
            var idempotentOption = new Option<bool>(
                "--idempotent",
                () => true,
                "Generate an idempotent script (default: true)");
            idempotentOption.AddAlias("-i");

            var noTransactionsOption = new Option<bool>(
                "--no-transactions",
                () => false,
                "Don't generate SQL transaction statements (default: false)");

            var sqlCmdOption = new Option<bool>(
                "--sqlcmd",
                () => false,
                "Emit SQLCMD directives like ':on error exit' (only valid for sqlcmd/SSMS SQLCMD mode). Default false emits portable T-SQL that Microsoft.Data.SqlClient can run.");

            // Both --from and --to stay null when omitted and are handed on as raw names without
            // any check here.
            var fromMigrationOption = new Option<string>(
                "--from",
                "Starting migration (inclusive)")
            {
                IsRequired = false
            };

            var toMigrationOption = new Option<string>(
                "--to",
                "Ending migration (inclusive)")
            {
                IsRequired = false
            };

            // In ExecuteAsync this lowers the console log level from Information to Debug.
            var verboseOption = new Option<bool>(
                "--verbose",
                () => false,
                "Enable verbose logging (default: false)");
            verboseOption.AddAlias("-v");

            var includeTimingOption = new Option<bool>(
                "--include-timing",
                () => false,
                "Include timing comments in the generated script (default: false)");
            includeTimingOption.AddAlias("-t");

            var noBuildOption = new Option<bool>(
                "--no-build",
                () => false,
                "Skip building projects and use existing assemblies (default: false)");

            var progressOption = new Option<bool>(
                "--progress",
                () => false,
                "Enable progress reporting during script generation (default: false)");

            // Add options to root command
            rootCommand.AddOption(assemblyOption);
            rootCommand.AddOption(projectOption);
            rootCommand.AddOption(startupProjectOption);
            rootCommand.AddOption(contextOption);
            rootCommand.AddOption(outputOption);
            rootCommand.AddOption(batchSizeOption);
            rootCommand.AddOption(idempotentOption);
            rootCommand.AddOption(noTransactionsOption);
            rootCommand.AddOption(sqlCmdOption);
            rootCommand.AddOption(fromMigrationOption);
            rootCommand.AddOption(toMigrationOption);
            rootCommand.AddOption(verboseOption);
            rootCommand.AddOption(includeTimingOption);
            rootCommand.AddOption(noBuildOption);
            rootCommand.AddOption(progressOption);

            // Set up command handler
            rootCommand.SetHandler(async (context) =>
            {
                // Values are looked up through the option objects captured by this closure, so
                // unset string options come back null and the options with factories get their
                // defaults, for example batch size 15.
                var assemblyPath = context.ParseResult.GetValueForOption(assemblyOption);
                var projectPath = context.ParseResult.GetValueForOption(projectOption);
                var startupProjectPath = context.ParseResult.GetValueForOption(startupProjectOption);
                var contextName = context.ParseResult.GetValueForOption(contextOption);
                var outputPath = context.ParseResult.GetValueForOption(outputOption);
                var batchSize = context.ParseResult.GetValueForOption(batchSizeOption);
                var idempotent = context.ParseResult.GetValueForOption(idempotentOption);
                var noTransactions = context.ParseResult.GetValueForOption(noTransactionsOption);
                var sqlCmdMode = context.ParseResult.GetValueForOption(sqlCmdOption);
                var fromMigration = context.ParseResult.GetValueForOption(fromMigrationOption);
                var toMigration = context.ParseResult.GetValueForOption(toMigrationOption);
                var verbose = context.ParseResult.GetValueForOption(verboseOption);
                var includeTiming = context.ParseResult.GetValueForOption(includeTimingOption);
                var noBuild = context.ParseResult.GetValueForOption(noBuildOption);
                var enableProgressReporting = context.ParseResult.GetValueForOption(progressOption);

                // Validate that either assembly or project is specified
                if (string.IsNullOrEmpty(assemblyPath) && string.IsNullOrEmpty(projectPath))
                {
                    // Logging is not configured until ExecuteAsync runs, so this error goes
                    // straight to the console.
                    Console.WriteLine("Error: Either --assembly or --project must be specified.");
                    // The process ends here, so the options object below is never built with both
                    // paths empty.
                    Environment.Exit(1);
                }

                // AssemblyPath and DbContextTypeName are turned into empty strings, while
                // ProjectPath and the other optional strings stay null, so later checks use
                // IsNullOrEmpty, which treats both the same way.
                var options = new BatchedMigrationOptions
                {
                    AssemblyPath = assemblyPath ?? string.Empty,
                    ProjectPath = projectPath,
                    StartupProjectPath = startupProjectPath,
                    DbContextTypeName = contextName ?? string.Empty,
                    OutputPath = outputPath,
                    BatchSize = batchSize,
                    Idempotent = idempotent,
                    NoTransactions = noTransactions,
                    SqlCmdMode = sqlCmdMode,
                    FromMigration = fromMigration,
                    ToMigration = toMigration,
                    Verbose = verbose,
                    IncludeTiming = includeTiming,
                    NoBuild = noBuild,
                    EnableProgressReporting = enableProgressReporting
                };

                var exitCode = await ExecuteAsync(options);
                // The process exit code comes from ExecuteAsync, and the InvokeAsync result in
                // Main is never returned on this path.
                Environment.Exit(exitCode);
            });

            // Execute the command
            return await rootCommand.InvokeAsync(args);
        }

        /// <summary>
        /// Each validation failure returns 1 before any output is written, and exceptions thrown
        /// inside the try block are logged and also return 1.
        /// </summary>
        static async Task<int> ExecuteAsync(BatchedMigrationOptions options)
        {
            // Set up dependency injection and logging
            var services = new ServiceCollection();
            services.AddLogging(builder =>
            {
                builder.AddConsole();
                if (options.Verbose)
                {
                    builder.SetMinimumLevel(LogLevel.Debug);
                }
                else
                {
                    builder.SetMinimumLevel(LogLevel.Information);
                }
            });

            // These services are resolved straight from the root provider without creating a
            // scope, so each one acts as a single instance for this run.
            services.AddScoped<DbContextLoader>();
            services.AddScoped<MigrationBatcher>();
            services.AddScoped<ProjectDiscoveryService>();
            services.AddScoped<MigrationScriptBuilder>();
            services.AddScoped<OptimizedSqlServerMigrationsSqlGenerator>();

            // Disposing the provider on return flushes the console logger's queue
            using var serviceProvider = services.BuildServiceProvider();
            var logger = serviceProvider.GetRequiredService<ILogger<Program>>();

            try
            {
                logger.LogInformation("EF Migration Optimizer starting...");
                // When only --project was given, AssemblyPath is the empty string set in Main, so
                // this line prints just the label.
                logger.LogInformation($"Assembly: {options.AssemblyPath}");
                logger.LogInformation($"Output: {options.OutputPath}");
                logger.LogInformation($"Batch Size: {options.BatchSize}");

                // Validate input files
                if (!string.IsNullOrEmpty(options.AssemblyPath) && !File.Exists(options.AssemblyPath))
                {
                    logger.LogError($"Assembly file not found: {options.AssemblyPath}");
                    return 1;
                }

                // File.Exists is used, so --project must point at a project file, and passing a
                // folder fails here.
                if (!string.IsNullOrEmpty(options.ProjectPath) && !File.Exists(options.ProjectPath))
                {
                    logger.LogError($"Project file not found: {options.ProjectPath}");
                    return 1;
                }

                // This repeats the guard on batch size because the parser allowed zero and
                // negative values through.
                if (options.BatchSize <= 0)
                {
                    logger.LogError("Batch size must be greater than 0");
                    return 1;
                }

                // Ensure output directory exists
                var outputDirectory = Path.GetDirectoryName(options.OutputPath);
                // For a bare file name such as "out.sql", GetDirectoryName returns an empty
                // string, so nothing is created, while CreateDirectory also creates any missing
                // parent folders.
                if (!string.IsNullOrEmpty(outputDirectory) && !Directory.Exists(outputDirectory))
                {
                    Directory.CreateDirectory(outputDirectory);
                    logger.LogInformation($"Created output directory: {outputDirectory}");
                }

                // Build the optimized script
                var scriptBuilder = serviceProvider.GetRequiredService<MigrationScriptBuilder>();
                // Failures the builder reports in its result come back through Success and
                // ErrorMessage, while exceptions it throws land in the catch below.
                var result = await scriptBuilder.BuildOptimizedScriptAsync(options);

                if (!result.Success)
                {
                    logger.LogError($"Script generation failed: {result.ErrorMessage}");
                    return 1;
                }

                // Validate the generated script
                var warnings = scriptBuilder.ValidateScript(result.Script);
                // Warnings are only logged, so the script is still written even when some are
                // found.
                foreach (var warning in warnings)
                {
                    logger.LogWarning(warning);
                }

                // Write the script to file
                await File.WriteAllTextAsync(options.OutputPath, result.Script);

                logger.LogInformation("✅ Script generation completed successfully!");
                logger.LogInformation($"📊 Migrations processed: {result.MigrationCount}");
                logger.LogInformation($"📦 Batches created: {result.BatchCount}");
                // F2 keeps two decimals, so a reduction of 42.5 prints as "42.50%".
                logger.LogInformation($"🚀 Estimated performance improvement: {result.EstimatedReduction:F2}%");
                logger.LogInformation($"⏱\uFE0F  Generation time: {result.GenerationTime.TotalMilliseconds:F0}ms");
                logger.LogInformation($"📁 Output written to: {options.OutputPath}");

                // Display file size
                var fileInfo = new FileInfo(options.OutputPath);
                // The size is read back from disk after writing, so it counts encoded bytes and
                // can exceed the script's character count when it holds characters outside ASCII.
                logger.LogInformation($"📏 Script size: {fileInfo.Length:N0} bytes");

                // The total count is repeated after the summary so the warnings are noted again at
                // the end of the output.
                if (warnings.Any())
                {
                    logger.LogWarning($"⚠\uFE0F  {warnings.Count} warning(s) found - please review the generated script");
                }

                return 0;
            }
            catch (Exception ex)
            {
                // The catch also covers failures from creating the folder and writing the file,
                // but errors thrown while building the service provider happen before the try
                // block and are not caught here.
                logger.LogError(ex, "An unexpected error occurred");
                return 1;
            }
        }
    }
}
