namespace EFMigrationOptimizer.Models;

/// <summary>
/// Contains the results of migration script optimization.
/// </summary>
public class OptimizationResult
{
    /// <summary>
    /// Whether the optimization was successful.
    /// </summary>
    public bool Success { get; set; }
    
    /// <summary>
    /// Generated optimized SQL script.
    /// </summary>
    public string Script { get; set; } = string.Empty;
    
    /// <summary>
    /// Number of migrations processed.
    /// </summary>
    public int MigrationCount { get; set; }
    
    /// <summary>
    /// Number of batches generated.
    /// </summary>
    public int BatchCount { get; set; }
    
    /// <summary>
    /// Estimated percentage reduction in execution operations.
    /// </summary>
    public double EstimatedReduction { get; set; }
    
    /// <summary>
    /// Time taken to generate the optimization strategy.
    /// </summary>
    public TimeSpan GenerationTime { get; set; }
    
    /// <summary>
    /// Any warnings encountered during generation.
    /// </summary>
    public List<string> Warnings { get; set; } = new();
    
    /// <summary>
    /// Error message if optimization failed.
    /// </summary>
    public string? ErrorMessage { get; set; }
}
