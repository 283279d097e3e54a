namespace EFMigrationOptimizer.Models;

/// <summary>
/// Configuration options for batched migration script generation.
/// </summary>
public class BatchedMigrationOptions
{
    /// <summary>
    /// EntityFramework assembly path (optional - will auto-detect).
    /// </summary>
    public string AssemblyPath { get; set; } = string.Empty;
    
    /// <summary>
    /// Startup assembly path containing DbContext and configuration.
    /// </summary>
    public string? StartupAssemblyPath { get; set; }
    
    /// <summary>
    /// The type name of the DbContext to use for migrations.
    /// </summary>
    public string DbContextTypeName { get; set; } = string.Empty;
    
    /// <summary>
    /// Optional project path (will auto-detect from assembly if not provided).
    /// </summary>
    public string? ProjectPath { get; set; }
    
    /// <summary>
    /// Optional startup project path (defaults to ProjectPath if not provided).
    /// </summary>
    public string? StartupProjectPath { get; set; }
    
    /// <summary>
    /// Output file path for the generated SQL script.
    /// </summary>
    public string OutputPath { get; set; } = string.Empty;
    
    /// <summary>
    /// Number of migrations per batch.
    /// </summary>
    public int BatchSize { get; set; } = 15;
    
    /// <summary>
    /// Generate idempotent SQL (can be run multiple times safely).
    /// </summary>
    public bool Idempotent { get; set; } = true;
    
    /// <summary>
    /// Do not wrap migrations in transactions.
    /// </summary>
    public bool NoTransactions { get; set; }
    
    /// <summary>
    /// Enable SQLCMD mode (generates :On Error Exit).
    /// </summary>
    public bool SqlCmdMode { get; set; }
    
    /// <summary>
    /// Include timing information in SQL output.
    /// </summary>
    public bool IncludeTiming { get; set; }
    
    /// <summary>
    /// Variable prefix for batching variables.
    /// </summary>
    public string VariablePrefix { get; set; } = "@";
    
    /// <summary>
    /// Verbose logging.
    /// </summary>
    public bool Verbose { get; set; }
    
    /// <summary>
    /// Skip building projects before running.
    /// </summary>
    public bool NoBuild { get; set; }
    
    /// <summary>
    /// From migration ID to start batching from.
    /// </summary>
    public string? FromMigration { get; set; }
    
    /// <summary>
    /// To migration ID to stop batching at.
    /// </summary>
    public string? ToMigration { get; set; }
    
    /// <summary>
    /// Enable progress reporting and performance monitoring.
    /// </summary>
    public bool EnableProgressReporting { get; set; }
}
