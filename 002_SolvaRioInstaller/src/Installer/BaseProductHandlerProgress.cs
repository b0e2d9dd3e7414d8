using System.Diagnostics;
using SolvaRio.Installer.Commands;
using SolvaRio.Installer.Model;
using Microsoft.Extensions.Logging;

namespace SolvaRio.Installer;

/// <summary>
/// Progress used when no other is registered: logs each step.
/// </summary>
public class BaseProductHandlerProgress : IProductHandlerProgress
{
    private readonly ILogger _logger;

    public BaseProductHandlerProgress(ILogger logger)
    {
        _logger = logger;
    }

    public virtual Task OnStartedAsync(Product product, CancellationToken ct)
    {
        _logger?.LogInformation($"\"{product.Code}\" [{product.Version}] started");
        return Task.CompletedTask;
    }

    public virtual Task OnFinishedAsync(Product product, CancellationToken ct)
    {
        _logger?.LogInformation($"\"{product.Code}\" [{product.Version}] finished");
        return Task.CompletedTask;
    }

    public virtual Task OnFailedAsync(Product product, InstallerException exception, CancellationToken ct)
    {
        _logger?.LogError(exception, $"\"{product.Code}\" [{product.Version}] failed: {exception.Message}");
        return Task.CompletedTask;
    }

    public virtual Task OnPropertiesAsync(Product product, IReadOnlyDictionary<string, string> properties, CancellationToken ct)
    {
        foreach (var property in properties)
            _logger?.LogInformation($"Property {property.Key}={property.Value}");
        return Task.CompletedTask;
    }

    public virtual Task OnModulesAsync(Product product, IReadOnlyDictionary<Module, ModuleStatus> modules, CancellationToken ct)
    {
        foreach (var module in modules)
            _logger?.LogInformation($"Module {module.Key.Code}: {module.Value}");
        return Task.CompletedTask;
    }

    public virtual Task OnStageStartedAsync(Product product, CommandStage stage, int count, CancellationToken ct)
    {
        _logger?.LogInformation($"Stage {stage} started, commands: {count}");
        return Task.CompletedTask;
    }

    public virtual Task OnStageProgressAsync(Product product, CommandStage stage, int count, int index, ICommand? command, long? completed, long? total, CancellationToken ct)
    {
        if (completed == null)
            _logger?.LogInformation($"Stage {stage} [{index + 1}/{count}] {command}");
        else
            _logger?.LogDebug($"Stage {stage} [{index + 1}/{count}] {command}: {completed} of {total?.ToString() ?? "---"} bytes");
        return Task.CompletedTask;
    }

    public virtual Task OnProcessWaiting(Product product, IEnumerable<Process> processes, TimeSpan elapsed, TimeSpan left, CancellationToken ct)
    {
        _logger?.LogInformation($"Waiting for processes: {string.Join(", ", processes.Select(a => a.ProcessName).Distinct())}. Elapsed {elapsed:mm\\:ss}, left {left:mm\\:ss}");
        return Task.CompletedTask;
    }

    public virtual Task OnInformationAsync(string message)
    {
        _logger?.LogInformation(message);
        return Task.CompletedTask;
    }
}
