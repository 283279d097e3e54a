namespace EFMigrationOptimizer.Models;

/// <summary>
/// Represents a batch of migrations that will be applied together in a single conditional block.
/// </summary>
public class MigrationBatch
{
    /// <summary>
    /// Sequential batch number for ordering and variable naming.
    /// </summary>
    public int Number { get; set; }
    
    /// <summary>
    /// List of migration IDs to be executed in this batch.
    /// </summary>
    public List<string> MigrationIds { get; set; } = new();
    
    /// <summary>
    /// For validation - should be equal to MigrationIds.Count.
    /// </summary>
    public int ExpectedCount => MigrationIds.Count;
    
    /// <summary>
    /// Variable name for counting applied migrations in this batch (e.g., "@batch1Applied").
    /// </summary>
    public string BatchVariableName => $"@batch{Number}Applied";

    /// <summary>
    /// Whether this is a standalone migration (should be idempotent-only, no batching).
    /// </summary>
    public bool IsStandalone { get; set; }
}
