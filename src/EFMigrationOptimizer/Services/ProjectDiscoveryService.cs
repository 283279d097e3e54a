using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace EFMigrationOptimizer.Services;

/// <summary>
/// Handles project discovery, assembly location, and build management.
/// Supports dotnet ef-like CLI interface with --project, --startup-project, --no-build options.
/// </summary>
public class ProjectDiscoveryService
{
    private readonly ILogger<ProjectDiscoveryService> _logger;

    public ProjectDiscoveryService(ILogger<ProjectDiscoveryService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Discovers project and startup project, builds them if needed, and locates assemblies.
    /// </summary>
    public async Task<ProjectInfo> DiscoverProjectAsync(string? projectPath, string? startupProjectPath, bool noBuild = false)
    {
        var result = new ProjectInfo();

        // If project path is empty, try to find it automatically
        if (string.IsNullOrEmpty(projectPath))
        {
            projectPath = FindProjectInDirectory(Directory.GetCurrentDirectory());
            if (string.IsNullOrEmpty(projectPath))
            {
                throw new InvalidOperationException("No project file found in current directory. Specify --project.");
            }
        }

        // Paths are made absolute so that the equality check before building compares like with
        // like.
        result.ProjectPath = Path.GetFullPath(projectPath);
        _logger.LogDebug("Using project: {Project}", result.ProjectPath);

        // If startup project is empty, use the main project
        if (string.IsNullOrEmpty(startupProjectPath))
        {
            result.StartupProjectPath = result.ProjectPath;
        }
        else
        {
            result.StartupProjectPath = Path.GetFullPath(startupProjectPath);
        }
        _logger.LogDebug("Using startup project: {StartupProject}", result.StartupProjectPath);

        // Build projects unless --no-build is specified
        if (!noBuild)
        {
            await BuildProjectAsync(result.ProjectPath);
            // Ordinal string comparison. The same project reached through differently cased paths
            // is built twice.
            if (result.StartupProjectPath != result.ProjectPath)
            {
                await BuildProjectAsync(result.StartupProjectPath);
            }
        }
        else
        {
            _logger.LogDebug("Skipping build as --no-build option was specified");
        }

        // Get assembly paths
        result.AssemblyPath = await GetAssemblyPathAsync(result.ProjectPath, noBuild);
        result.StartupAssemblyPath = await GetAssemblyPathAsync(result.StartupProjectPath, noBuild);

        return result;
    }

    /// <summary>
    /// Finds the single project file in the specified directory.
    /// </summary>
    private string? FindProjectInDirectory(string directory)
    {
        var projectFiles = Directory.GetFiles(directory, "*.csproj");
        // Returns null when there are zero or several .csproj files, which the caller turns into
        // an error asking for --project.
        return projectFiles.Length == 1 ? projectFiles[0] : null;
    }

    /// <summary>
    /// Builds the specified project using dotnet build.
    /// </summary>
    private async Task BuildProjectAsync(string projectPath)
    {
        _logger.LogInformation("Building project: {Project}", Path.GetFileName(projectPath));

        // --no-restore means package restore must already have happened, or the build exits
        // non-zero.
        var startInfo = new ProcessStartInfo
        {
            FileName = "dotnet",
            ArgumentList = { "build", projectPath, "--no-restore" },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using var process = Process.Start(startInfo);
        if (process == null)
        {
            throw new InvalidOperationException("Failed to start dotnet build process");
        }

        // Both pipes are drained before waiting on exit. Otherwise a child that fills a redirected
        // pipe's buffer would block and never exit.
        var outputTask = process.StandardOutput.ReadToEndAsync();
        var errorTask = process.StandardError.ReadToEndAsync();

        await process.WaitForExitAsync();
        await outputTask;

        // On failure, only standard error goes into the exception message. Standard output is read
        // but dropped.
        if (process.ExitCode != 0)
        {
            var errorOutput = await errorTask;
            throw new InvalidOperationException($"Build failed for {projectPath}: {errorOutput}");
        }

        _logger.LogDebug("Successfully built {Project}", Path.GetFileName(projectPath));
    }

    /// <summary>
    /// Attempts to locate the assembly (.dll) for the specified project.
    /// </summary>
    private async Task<string> GetAssemblyPathAsync(string projectPath, bool noBuild = false)
    {
        _logger.LogDebug("Getting assembly path for: {ProjectPath}", projectPath);
        
        // Try to get output directory from project file
        if (!noBuild)
        {
            // With builds enabled, this runs dotnet build on the project a second time, only to
            // read the output path from its log.
            var startInfo = new ProcessStartInfo
            {
                FileName = "dotnet",
                ArgumentList = { "build", projectPath, "--no-restore", "--verbosity", "minimal", "--property:GenerateFullPaths=true" },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = Process.Start(startInfo);
            if (process == null)
            {
                throw new InvalidOperationException("Failed to start dotnet build process");
            }

            var outputTask = process.StandardOutput.ReadToEndAsync();
            var errorTask = process.StandardError.ReadToEndAsync();

            await process.WaitForExitAsync();
            await errorTask;

            // Parse build output to find the assembly path
            var output = await outputTask;
            // Splitting on '\n' with TrimEntries also strips the '\r' left by CRLF line endings,
            // so the EndsWith(".dll") test still matches.
            var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            foreach (var line in lines)
            {
                // Only the "Name -> path.dll" line is used, and Name must equal the project file
                // name. An assembly renamed in the project never matches here and falls through to
                // the directory probing below.
                if (line.StartsWith($"{Path.GetFileNameWithoutExtension(projectPath)} ->") && line.EndsWith(".dll"))
                {
                    var parts = line.Split("->");
                    if (parts.Length > 1)
                    {
                        var dllPath = parts[1].Trim();
                        // A parsed path that does not exist on disk is ignored rather than
                        // returned, so the fallback search still runs.
                        if (File.Exists(dllPath))
                        {
                            _logger.LogDebug("Found assembly: {AssemblyPath}", dllPath);
                            return dllPath;
                        }
                    }
                }
            }
        }

        // If no-build was requested or we couldn't find assembly during build,
        // try to locate it in common output directories
        var projectDir = Path.GetDirectoryName(projectPath)!;
        var assemblyName = Path.GetFileNameWithoutExtension(projectPath);

        // Get target frameworks from project file
        var targetFrameworks = GetPossibleTargetFrameworks(projectPath);
        
        var possiblePaths = new List<string>();
        foreach (var tf in targetFrameworks)
        {
            // For each framework, Release is probed before Debug, so an older Release build wins
            // over a newer Debug one of the same framework.
            possiblePaths.Add(Path.Combine(projectDir, "bin", "Release", tf, assemblyName + ".dll"));
            possiblePaths.Add(Path.Combine(projectDir, "bin", "Debug", tf, assemblyName + ".dll"));
        }

        foreach (var path in possiblePaths)
        {
            if (File.Exists(path))
            {
                _logger.LogDebug("Found assembly ({Mode}): {AssemblyPath}", noBuild ? "no-build" : "fallback", path);
                return path;
            }
        }

        // Last resort: search all bin directories
        var buildOutputDir = Path.Combine(projectDir, "bin");
        if (Directory.Exists(buildOutputDir))
        {
            var dllFiles = Directory.GetFiles(buildOutputDir, assemblyName + ".dll", SearchOption.AllDirectories);
            if (dllFiles.Length > 0)
            {
                // Get the most recent build
                var mostRecent = dllFiles.OrderByDescending(File.GetLastWriteTime).First();
                _logger.LogDebug("Found assembly (wildcard search): {AssemblyPath}", mostRecent);
                return mostRecent;
            }
        }

        // Reached only when the build log, the framework probes and the recursive bin search all
        // find nothing.
        throw new InvalidOperationException($"Could not locate assembly for project: {projectPath}. Ensure the project has been built.");
    }

    /// <summary>
    /// Gets possible target frameworks by reading the project file.
    /// </summary>
    private string[] GetPossibleTargetFrameworks(string projectPath)
    {
        try
        {
            var projectContent = File.ReadAllText(projectPath);
            // The optional 's' matches both TargetFramework and TargetFrameworks. Only the first
            // element found is used. For example, "net8.0; net6.0" yields ["net8.0", "net6.0"].
            var match = Regex.Match(projectContent, @"<TargetFrameworks?[^>]*>([^<]+)</TargetFrameworks?>");
            
            if (match.Success)
            {
                var frameworks = match.Groups[1].Value.Split(';', StringSplitOptions.RemoveEmptyEntries)
                    .Select(f => f.Trim())
                    .ToArray();
                
                _logger.LogDebug("Detected target frameworks from project: {Frameworks}", string.Join(", ", frameworks));
                return frameworks;
            }
        }
        catch (Exception ex)
        {
            // A read failure only logs and falls back to the fixed framework list. It never
            // throws.
            _logger.LogDebug("Could not read target framework from project file: {Error}", ex.Message);
        }

        // Fallback to common frameworks if detection fails
        return new[] { "net8.0", "net7.0", "net6.0", "net5.0", "netcoreapp3.1", "netstandard2.1", "netstandard2.0", "net48", "net472" };
    }
}

/// <summary>
/// Contains information about discovered projects and assemblies.
/// </summary>
public class ProjectInfo
{
    public string ProjectPath { get; set; } = string.Empty;
    public string StartupProjectPath { get; set; } = string.Empty;
    public string AssemblyPath { get; set; } = string.Empty;
    public string StartupAssemblyPath { get; set; } = string.Empty;
}
