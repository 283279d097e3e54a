using EFMigrationOptimizer.Models;
using Microsoft.Extensions.Logging;

namespace EFMigrationOptimizer.Services;

/// <summary>
/// Service for grouping migrations into batches based on dependency analysis and optimal sizing.
/// </summary>
public class MigrationBatcher
{
    private readonly ILogger<MigrationBatcher> _logger;

    public MigrationBatcher(ILogger<MigrationBatcher> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Groups migrations into batches based on batch size preferences.
    /// </summary>
    /// <param name="migrations">The migrations to batch, ordered by dependency</param>
    /// <param name="batchSize">Maximum number of migrations per batch</param>
    /// <returns>A list of migration batches</returns>
    public List<MigrationBatch> CreateBatches(IEnumerable<MigrationInfo> migrations, int batchSize = 15)
    {
        if (batchSize <= 0)
        {
            throw new ArgumentException("Batch size must be greater than 0", nameof(batchSize));
        }

        var migrationList = migrations.ToList();
        var batches = new List<MigrationBatch>();

        _logger.LogInformation($"Creating batches from {migrationList.Count} migrations with batch size {batchSize}");

        // Simple batching by size (no dependency analysis)
        var batchNumber = 1;
        
        for (int i = 0; i < migrationList.Count; i += batchSize)
        {
            var batchMigrations = migrationList.Skip(i).Take(batchSize);
            var migrationIds = batchMigrations.Select(m => m.Id).ToList();
            
            var batch = new MigrationBatch
            {
                Number = batchNumber++,
                MigrationIds = migrationIds
            };
            
            batches.Add(batch);
            _logger.LogDebug($"Created batch {batch.Number} with {batch.ExpectedCount} migrations: {string.Join(", ", migrationIds.Take(3))}{(migrationIds.Count > 3 ? "..." : "")}");
        }

        _logger.LogInformation($"Created {batches.Count} batches from {migrationList.Count} migrations");
        return batches;
    }

    /// <summary>
    /// Creates batches with dynamic splitting based on migration content analysis.
    /// Splits around migrations that require batch separation (data transformations, complex operations).
    /// </summary>
    /// <param name="migrationAnalyses">Ordered migration analyses with separation requirements</param>
    /// <param name="batchSize">Maximum number of regular migrations per batch</param>
    /// <returns>List of migration batches with appropriate splitting</returns>
    public List<MigrationBatch> CreateBatches(IEnumerable<(MigrationInfo migration, bool requiresBatchSeparation)> migrationAnalyses, int batchSize = 15)
    {
        if (batchSize <= 0)
        {
            throw new ArgumentException("Batch size must be greater than 0", nameof(batchSize));
        }

        var analyses = migrationAnalyses.ToList();
        var batches = new List<MigrationBatch>();
        var currentRegularBatch = new List<MigrationInfo>();
        var batchNumber = 1;

        _logger.LogInformation($"Creating batches from {analyses.Count} migrations with dynamic splitting based on separation requirements");

        foreach (var (migration, requiresSeparation) in analyses)
        {
            if (requiresSeparation)
            {
                // Complete current regular batch if it has migrations
                if (currentRegularBatch.Any())
                {
                    batches.Add(CreateBatchFromList(currentRegularBatch, batchNumber++, isStandalone: false));
                    currentRegularBatch.Clear();
                }

                // Create standalone batch for this migration
                batches.Add(CreateBatchFromList(new List<MigrationInfo> { migration }, batchNumber++, isStandalone: true));
                _logger.LogDebug($"Created standalone batch {batchNumber - 1} for migration '{migration.Id}' (requires batch separation)");
            }
            else
            {
                currentRegularBatch.Add(migration);

                // Check if we've reached the batch size limit
                if (currentRegularBatch.Count == batchSize)
                {
                    batches.Add(CreateBatchFromList(currentRegularBatch, batchNumber++, isStandalone: false));
                    _logger.LogDebug($"Created regular batch {batchNumber - 1} with {currentRegularBatch.Count} migrations");
                    currentRegularBatch.Clear();
                }
            }
        }

        // Handle remaining migrations
        if (currentRegularBatch.Any())
        {
            batches.Add(CreateBatchFromList(currentRegularBatch, batchNumber++, isStandalone: false));
            _logger.LogDebug($"Created final batch {batchNumber - 1} with {currentRegularBatch.Count} remaining migrations");
        }

        _logger.LogInformation($"Created {batches.Count} batches from {analyses.Count} migrations ({batches.Count(b => b.IsStandalone)} standalone, {batches.Count(b => !b.IsStandalone)} regular)");
        return batches;
    }

    /// <summary>
    /// Creates a batch from a list of migrations with appropriate metadata.
    /// </summary>
    /// <param name="migrations">The migrations for this batch</param>
    /// <param name="batchNumber">The batch number</param>
    /// <param name="isStandalone">Whether this is a standalone batch</param>
    /// <returns>The created migration batch</returns>
    private MigrationBatch CreateBatchFromList(List<MigrationInfo> migrations, int batchNumber, bool isStandalone)
    {
        return new MigrationBatch
        {
            Number = batchNumber,
            MigrationIds = migrations.Select(m => m.Id).ToList(),
            IsStandalone = isStandalone
        };
    }

    /// <summary>
    /// Creates batches for the given migrations; delegates to size-based batching.
    /// </summary>
    /// <param name="migrations">The migrations to batch</param>
    /// <param name="batchSize">Maximum number of migrations per batch</param>
    /// <returns>A list of migration batches</returns>
    public List<MigrationBatch> CreateBatchesWithDependencyAnalysis(IEnumerable<MigrationInfo> migrations, int batchSize = 15)
    {
        return CreateBatches(migrations, batchSize);
    }

    /// <summary>
    /// Estimates the percentage improvement of batched execution over serial execution.
    /// </summary>
    /// <param name="totalMigrations">Total number of migrations</param>
    /// <param name="batchCount">Number of batches</param>
    /// <returns>Estimated improvement in percent, never below 0</returns>
    public double CalculateOptimizationBenefit(int totalMigrations, int batchCount)
    {
        if (totalMigrations == 0)
        {
            return 0;
        }

        // Estimate original serial execution time (simplified model)
        var originalTime = totalMigrations; // Assuming 1 time unit per migration serially

        // Estimate execution time with batching: one unit per batch plus a fixed overhead per migration
        var parallelizationOverhead = 0.5; // Overhead per migration
        var batchedTime = batchCount + (totalMigrations * parallelizationOverhead);

        // Calculate percentage improvement
        var improvementPercent = ((originalTime - batchedTime) / originalTime) * 100;

        return Math.Max(0, improvementPercent);
    }

    /// <summary>
    /// Validates that the batch configuration is correct and complete.
    /// </summary>
    /// <param name="batches">The batches to validate</param>
    /// <param name="originalMigrations">The original migrations list</param>
    /// <returns>True if validation passes</returns>
    public bool ValidateBatches(List<MigrationBatch> batches, List<MigrationInfo> originalMigrations)
    {
        var batchedMigrationIds = batches.SelectMany(b => b.MigrationIds).ToList();
        var originalMigrationIds = originalMigrations.Select(m => m.Id).ToList();

        // Check that all migrations are included exactly once
        if (batchedMigrationIds.Count != originalMigrationIds.Count)
        {
            _logger.LogError($"Batch validation failed: Expected {originalMigrationIds.Count} migrations, got {batchedMigrationIds.Count}");
            return false;
        }

        if (batchedMigrationIds.Distinct().Count() != batchedMigrationIds.Count)
        {
            _logger.LogError("Batch validation failed: Duplicate migrations found in batches");
            return false;
        }

        // Check that migration order is preserved
        for (int i = 0; i < originalMigrationIds.Count; i++)
        {
            if (originalMigrationIds[i] != batchedMigrationIds[i])
            {
                _logger.LogError($"Batch validation failed: Migration order changed at position {i}");
                return false;
            }
        }

        _logger.LogDebug("Batch validation passed");
        return true;
    }

    /// <summary>
    /// Suggests an optimal batch size based on the number of migrations.
    /// </summary>
    /// <param name="migrationCount">Total number of migrations</param>
    /// <returns>Suggested batch size</returns>
    public int SuggestOptimalBatchSize(int migrationCount)
    {
        return migrationCount switch
        {
            <= 50 => 10,
            <= 150 => 15,
            <= 300 => 20,
            _ => 25
        };
    }
}
