using Microsoft.EntityFrameworkCore.Migrations;
using System;

namespace EFMigrationOptimizer.Models;

/// <summary>
/// Contains detailed information about a single migration.
/// </summary>
public class MigrationInfo
{
    /// <summary>
    /// Migration ID (e.g., "20240919120324_InitialCreate").
    /// </summary>
    public string Id { get; set; } = string.Empty;
    
    /// <summary>
    /// Migration name (e.g., "InitialCreate").
    /// </summary>
    public string Name { get; set; } = string.Empty;
    
    /// <summary>
    /// EF Core Migration instance for detailed analysis.
    /// </summary>
    public Migration Migration { get; set; } = null!;
    
    /// <summary>
    /// Migration type for reflection-based analysis.
    /// </summary>
    public Type MigrationType { get; set; } = null!;
}
