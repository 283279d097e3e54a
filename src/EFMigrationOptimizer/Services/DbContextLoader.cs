using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using EFMigrationOptimizer.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace EFMigrationOptimizer.Services;

/// <summary>
/// Service for loading DbContext types and extracting migration information from assemblies.
/// </summary>
public class DbContextLoader
{
    private readonly ILogger<DbContextLoader> _logger;

    public DbContextLoader(ILogger<DbContextLoader> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Loads a DbContext type from the specified assembly.
    /// </summary>
    /// <param name="assemblyPath">Path to the assembly containing the DbContext</param>
    /// <param name="contextTypeName">Optional specific DbContext type name to load</param>
    /// <param name="startupAssemblyPath">Optional path to startup assembly for connection string resolution</param>
    /// <returns>The DbContext type</returns>
    public Type LoadDbContextType(string assemblyPath, string? contextTypeName = null, string? startupAssemblyPath = null)
    {
        if (!File.Exists(assemblyPath))
        {
            throw new FileNotFoundException($"Assembly not found: {assemblyPath}");
        }

        _logger.LogInformation($"Loading assembly from: {assemblyPath}");

        // Resolve dependencies from the assembly's own directory
        var assemblyDirectory = Path.GetDirectoryName(assemblyPath);
        SetupAssemblyResolution(assemblyDirectory!);

        // If startup assembly is provided, load it first for dependency resolution
        if (!string.IsNullOrEmpty(startupAssemblyPath) && File.Exists(startupAssemblyPath))
        {
            _logger.LogDebug($"Loading startup assembly: {startupAssemblyPath}");
            var startupDirectory = Path.GetDirectoryName(startupAssemblyPath);
            SetupAssemblyResolution(startupDirectory!);
            try
            {
                Assembly.LoadFrom(startupAssemblyPath);
                _logger.LogDebug("Startup assembly loaded successfully");
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"Could not load startup assembly: {ex.Message}");
            }
        }

        // Load the assembly
        var assembly = Assembly.LoadFrom(assemblyPath);
        _logger.LogDebug($"Loaded assembly: {assembly.FullName}");

        // Find DbContext types
        var dbContextTypes = assembly.GetTypes()
            .Where(t => t.IsSubclassOf(typeof(DbContext)) && !t.IsAbstract)
            .ToList();

        if (!dbContextTypes.Any())
        {
            throw new InvalidOperationException($"No DbContext types found in assembly: {assemblyPath}");
        }

        Type? selectedContextType;
        
        if (!string.IsNullOrEmpty(contextTypeName))
        {
            // Find specific DbContext type
            selectedContextType = dbContextTypes.FirstOrDefault(t => 
                t.FullName == contextTypeName || t.Name == contextTypeName);
            
            if (selectedContextType == null)
            {
                var availableTypes = string.Join(", ", dbContextTypes.Select(t => t.FullName));
                throw new InvalidOperationException($"DbContext type '{contextTypeName}' not found in assembly. Available types: {availableTypes}");
            }
        }
        else
        {
            if (dbContextTypes.Count > 1)
            {
                var availableTypes = string.Join(", ", dbContextTypes.Select(t => t.FullName));
                throw new InvalidOperationException($"Multiple DbContext types found. Please specify one using --context parameter: {availableTypes}");
            }
            
            selectedContextType = dbContextTypes.First();
        }

        _logger.LogInformation($"Using DbContext type: {selectedContextType.FullName}");
        return selectedContextType;
    }

    /// <summary>
    /// Creates a DbContext instance using dependency injection or parameterless constructor.
    /// </summary>
    /// <param name="contextType">The DbContext type to create</param>
    /// <returns>A DbContext instance</returns>
    public DbContext CreateDbContext(Type contextType)
    {
        _logger.LogDebug($"Creating DbContext instance for type: {contextType.FullName}");

        // 1) Prefer the project's design-time factory (IDesignTimeDbContextFactory<T>),
        //    the same place EF tools resolve the DbContext from.
        var factoryContext = TryCreateFromDesignTimeFactory(contextType);
        if (factoryContext != null)
        {
            _logger.LogDebug("DbContext instance created via IDesignTimeDbContextFactory");
            return factoryContext;
        }

        // 2) Parameterless constructor that configures itself.
        var selfConfiguringContext = TryCreateFromSelfConfiguringConstructor(contextType);
        if (selfConfiguringContext != null)
        {
            _logger.LogDebug("DbContext instance created via self-configuring parameterless constructor");
            return selfConfiguringContext;
        }

        // 3) Last resort: DI activation over the type's own constructors.
        var services = new ServiceCollection();
        services.AddLogging(builder => builder.AddConsole());
        
        // Add EF Core services
        services.AddEntityFrameworkSqlServer();
        
        // Register non-generic DbContext options
        var optionsBuilder = new DbContextOptionsBuilder();
        optionsBuilder.UseSqlServer("Server=localhost;Database=dummy;Trusted_Connection=true;");
        optionsBuilder.EnableSensitiveDataLogging(true);
        
        services.AddSingleton<DbContextOptions>(optionsBuilder.Options);
        
        // Register typed DbContext options for the context
        var optionsType = typeof(DbContextOptionsBuilder<>).MakeGenericType(contextType);
        var typedOptionsBuilder = (DbContextOptionsBuilder)Activator.CreateInstance(optionsType)!;
        
        typedOptionsBuilder
            .UseSqlServer("Server=localhost;Database=dummy;Trusted_Connection=true;")
            .EnableSensitiveDataLogging(true);
        
        var typedOptions = optionsType
            .GetProperty("Options", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public)!
            .GetValue(typedOptionsBuilder);
        services.AddSingleton(typeof(DbContextOptions<>).MakeGenericType(contextType), typedOptions!);

        var serviceProvider = services.BuildServiceProvider();
        
        try
        {
            // Create DbContext instance
            var context = (DbContext)ActivatorUtilities.GetServiceOrCreateInstance(serviceProvider, contextType);
            _logger.LogDebug("DbContext instance created successfully");
            return context;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create DbContext instance");
            throw new InvalidOperationException($"Failed to create DbContext instance. Ensure the DbContext has a parameterless constructor or can be created with dependency injection: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Instantiates the project's IDesignTimeDbContextFactory&lt;T&gt; and asks it to build
    /// the context. Returns null when the project defines no factory for the type.
    /// The factory may live in the target assembly or any other assembly already loaded
    /// into the app domain (e.g. the startup project), so all loaded assemblies are scanned.
    /// </summary>
    private DbContext? TryCreateFromDesignTimeFactory(Type contextType)
    {
        var factoryInterface = typeof(IDesignTimeDbContextFactory<>).MakeGenericType(contextType);

        var candidateAssemblies = new List<Assembly> { contextType.Assembly };
        candidateAssemblies.AddRange(AppDomain.CurrentDomain.GetAssemblies());

        foreach (var assembly in candidateAssemblies.Distinct())
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(t => t != null).ToArray()!;
            }
            catch
            {
                continue;
            }

            var factoryType = types.FirstOrDefault(t =>
                t != null && !t.IsAbstract && !t.IsInterface && factoryInterface.IsAssignableFrom(t));
            if (factoryType == null)
            {
                continue;
            }

            _logger.LogInformation($"Using design-time factory: {factoryType.FullName}");

            try
            {
                // Construct the factory with its parameterless constructor, then call
                // CreateDbContext(string[]) without arguments.
                var factory = Activator.CreateInstance(factoryType)!;
                var createMethod = factoryInterface.GetMethod(nameof(IDesignTimeDbContextFactory<DbContext>.CreateDbContext))!;
                return (DbContext)createMethod.Invoke(factory, [Array.Empty<string>()])!;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, $"Design-time factory '{factoryType.FullName}' threw; falling back to DI activation");
                return null;
            }
        }

        return null;
    }

    /// <summary>
    /// Instantiates the type's parameterless constructor to see whether it configures
    /// itself already. A context whose options contain no provider is not
    /// self-configuring, so it is disposed here and the caller falls through to
    /// DI activation.
    /// </summary>
    private DbContext? TryCreateFromSelfConfiguringConstructor(Type contextType)
    {
        var parameterlessConstructor = contextType.GetConstructor(Type.EmptyTypes);
        if (parameterlessConstructor == null)
        {
            return null;
        }

        DbContext? candidate = null;
        try
        {
            candidate = (DbContext)parameterlessConstructor.Invoke(null);

            // A configured provider means the context can serve EF tooling
            if (!string.IsNullOrEmpty(candidate.Database.ProviderName))
            {
                return candidate;
            }

            candidate.Dispose();
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogDebug($"Parameterless constructor not usable for {contextType.FullName}; " +
                             $"falling back to DI activation: {ex.Message}");
            candidate?.Dispose();
            return null;
        }
    }

    /// <summary>
    /// Loads migrations from the DbContext using EF Core's migration services.
    /// </summary>
    /// <param name="context">The DbContext instance</param>
    /// <returns>List of migration information</returns>
    public List<MigrationInfo> LoadMigrations(DbContext context)
    {
        _logger.LogInformation("Loading migrations from DbContext");

        var migrationsAssembly = context.GetService<IMigrationsAssembly>();
        var migrations = new List<MigrationInfo>();

        foreach (var migration in migrationsAssembly.Migrations.OrderBy(m => m.Key))
        {
            var migrationInfo = new MigrationInfo
            {
                Id = migration.Key,
                Name = ExtractMigrationName(migration.Key),
                MigrationType = migration.Value.AsType()
            };

            // Get the Migration instance to access the actual migration data
            try
            {
                migrationInfo.Migration = (Migration)Activator.CreateInstance(migration.Value.AsType())!;
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"Could not instantiate migration {migration.Key}: {ex.Message}");
                // Continue without the Migration instance
            }

            migrations.Add(migrationInfo);
            _logger.LogDebug($"Loaded migration: {migrationInfo.Id}");
        }

        _logger.LogInformation($"Loaded {migrations.Count} migrations");
        return migrations;
    }

    /// <summary>
    /// Sets up assembly resolution to help load dependencies.
    /// </summary>
    /// <param name="assemblyDirectory">Directory containing the assemblies</param>
    private void SetupAssemblyResolution(string assemblyDirectory)
    {
        AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
        {
            var assemblyName = new AssemblyName(args.Name).Name;
            if (string.IsNullOrEmpty(assemblyName))
            {
                return null;
            }

            // Reuse an assembly that is already loaded
            var loadedAssembly = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => !a.IsDynamic && string.Equals(a.GetName().Name, assemblyName, StringComparison.OrdinalIgnoreCase));
            if (loadedAssembly != null)
            {
                _logger.LogDebug($"Reusing already-loaded assembly: {assemblyName}");
                return loadedAssembly;
            }

            var potentialPath = Path.Combine(assemblyDirectory, $"{assemblyName}.dll");
            if (File.Exists(potentialPath))
            {
                _logger.LogDebug($"Resolving dependency: {assemblyName} from {potentialPath}");
                return Assembly.LoadFrom(potentialPath);
            }

            return null;
        };
    }

    /// <summary>
    /// Extracts a readable migration name from the migration ID.
    /// EF Core migration IDs typically have format: YYYYMMDDHHMMSS_MigrationName
    /// </summary>
    /// <param name="migrationId">The full migration ID</param>
    /// <returns>The migration name without timestamp</returns>
    private string ExtractMigrationName(string migrationId)
    {
        var parts = migrationId.Split('_', 2);
        return parts.Length > 1 ? parts[1] : migrationId;
    }

    /// <summary>
    /// Validates that the DbContext has the required migration configuration.
    /// </summary>
    /// <param name="context">The DbContext to validate</param>
    /// <returns>True if migrations are properly configured</returns>
    public bool ValidateMigrationsConfiguration(DbContext context)
    {
        try
        {
            var migrationsAssembly = context.GetService<IMigrationsAssembly>();
            return migrationsAssembly.Migrations.Any();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to validate migrations configuration");
            return false;
        }
    }

    /// <summary>
    /// Gets the current model snapshot from the DbContext.
    /// </summary>
    /// <param name="context">The DbContext</param>
    /// <returns>The model snapshot or null if not available</returns>
    public ModelSnapshot? GetModelSnapshot(DbContext context)
    {
        try
        {
            var migrationsAssembly = context.GetService<IMigrationsAssembly>();
            return migrationsAssembly.ModelSnapshot;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not retrieve model snapshot");
            return null;
        }
    }
}
