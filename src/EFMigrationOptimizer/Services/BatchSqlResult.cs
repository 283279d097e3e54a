namespace EFMigrationOptimizer.Services;

/// <summary>
/// SQL script parts generated for a single migration batch.
/// </summary>
internal class BatchSqlResult
{
    public int BatchNumber { get; set; }

    public bool IsLastBatch { get; set; }

    public bool IsStandalone { get; set; }

    public string BatchCheckSql { get; set; } = string.Empty;

    public string MigrationsSql { get; set; } = string.Empty;

    public string BatchCloseSql { get; set; } = string.Empty;
}
