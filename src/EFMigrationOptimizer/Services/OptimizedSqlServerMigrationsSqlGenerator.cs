using EFMigrationOptimizer.Models;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Update;
using System.Text;

namespace EFMigrationOptimizer.Services;

/// <summary>
/// Custom SQL Server migrations SQL generator with unique variable naming,
/// batch check helpers and timing instrumentation.
/// </summary>
public class OptimizedSqlServerMigrationsSqlGenerator : SqlServerMigrationsSqlGenerator
{
    private readonly Dictionary<string, string> _variableMap = new();
    private int _variableCounter = 0;
    private MigrationBatch? _currentBatch = null;

    public OptimizedSqlServerMigrationsSqlGenerator(
        MigrationsSqlGeneratorDependencies dependencies,
        ICommandBatchPreparer commandBatchPreparer)
        : base(dependencies, commandBatchPreparer)
    {
    }

    /// <summary>
    /// Get a unique variable name, avoiding conflicts across multiple operations.
    /// </summary>
    private string Uniquify(string variableName, bool increase = true)
    {
        if (increase)
        {
            _variableCounter++;
        }

        if (_variableCounter == 0)
        {
            return variableName;
        }

        return variableName + _variableCounter.ToString();
    }

    /// <summary>
    /// Gets or creates a unique variable name for the given base name.
    /// </summary>
    private string GetUniqueVariable(string baseName)
    {
        if (!_variableMap.ContainsKey(baseName))
        {
            _variableMap[baseName] = Uniquify(baseName);
        }
        return _variableMap[baseName];
    }

    /// <summary>
    /// Reset variable context for new SQL generation session.
    /// </summary>
    public void ResetVariableContext()
    {
        _variableCounter = 0;
        _variableMap.Clear();
    }

    /// <summary>
    /// Set the current batch context for batch-aware SQL generation.
    /// </summary>
    public void SetCurrentBatch(MigrationBatch batch)
    {
        _currentBatch = batch;
    }

    /// <summary>
    /// Override the main Generate method to reset context per operation batch.
    /// </summary>
    public override IReadOnlyList<MigrationCommand> Generate(
        IReadOnlyList<MigrationOperation> operations,
        IModel? model = null,
        MigrationsSqlGenerationOptions options = MigrationsSqlGenerationOptions.Default)
    {
        // Reset variable context for each generation session
        ResetVariableContext();

        // Call the base implementation
        return base.Generate(operations, model, options);
    }

    /// <summary>
    /// Generate optimized batch checking SQL that applies multiple migrations in a single BEGIN...END block.
    /// </summary>
    public string GenerateBatchCheckSql(MigrationBatch batch)
    {
        var sb = new StringBuilder();
        
        // Declare batch-level variable
        var batchVariable = GetUniqueVariable($"@batch{batch.Number}Applied");
        sb.AppendLine($"DECLARE {batchVariable} INT;");
        sb.AppendLine($"SELECT {batchVariable} = COUNT(*)");
        sb.AppendLine("FROM [__EFMigrationsHistory]");
        
        var migrationPlaceholders = string.Join(", ", batch.MigrationIds.Select(id => $"'{id?.Replace("'", "''")}'"));
        sb.AppendLine($"WHERE [MigrationId] IN ({migrationPlaceholders});");
        sb.AppendLine();
        
        // Start batch conditional block
        sb.AppendLine($"IF {batchVariable} < {batch.ExpectedCount}");
        sb.AppendLine("BEGIN");

        return sb.ToString();
    }

    /// <summary>
    /// Close the batch check block and finish migration script.
    /// </summary>
    public string GenerateBatchCloseSql()
    {
        return "END" + Environment.NewLine + "GO" + Environment.NewLine;
    }

    /// <summary>
    /// Generate EXISTS check SQL for a single migration.
    /// </summary>
    public string GenerateIndividualMigrationCheck(string migrationId)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"    IF NOT EXISTS(SELECT 1 FROM [__EFMigrationsHistory] WHERE [MigrationId] = '{migrationId?.Replace("'", "''")}')");
        sb.AppendLine("    BEGIN");
        return sb.ToString();
    }

    /// <summary>
    /// Close individual migration check block.
    /// </summary>
    public string GenerateIndividualMigrationClose()
    {
        return "    END" + Environment.NewLine;
    }

    /// <summary>
    /// Generates SQL for a single operation using the base implementation.
    /// </summary>
    protected override void Generate(MigrationOperation operation, IModel? model, MigrationCommandListBuilder builder)
    {
        base.Generate(operation, model, builder);
    }

    /// <summary>
    /// Generate timing comments for debugging performance issues.
    /// </summary>
    public string GenerateTimingComment(string operationName)
    {
        GetUniqueVariable("@timestamp"); // This creates the variable that would be used in SQL
        return $"-- Performance: {operationName} started at {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC{Environment.NewLine}";
    }

    /// <summary>
    /// Enhanced version that allows custom variable naming for uniqueness.
    /// </summary>
    protected string GetUniqueSchemaVariable()
    {
        return GetUniqueVariable("@defaultSchema");
    }

    /// <summary>
    /// Enhanced version for table operations with unique variables.
    /// </summary>
    protected string GetUniqueTableVariable()
    {
        return GetUniqueVariable("@tableName");
    }

    /// <summary>
    /// Enhanced version for constraint operations with unique variables.
    /// </summary>
    protected string GetUniqueConstraintVariable()
    {
        return GetUniqueVariable("@constraint");
    }
}
