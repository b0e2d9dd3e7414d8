/*
 * Logs the progress callbacks: each event becomes a log line, and every method returns a completed
 * task, so the caller never waits on it. Started, finished and stage-start events and step changes
 * are logged at Information level, byte counts at Debug. Properties and modules are logged one
 * line per entry. The failure and process-waiting callbacks do nothing.
 */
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

    public Task OnStartedAsync(Product product, CancellationToken ct)
    {
        _logger.LogInformation($"\"{product.Code}\" [{product.Version}] started");
        return Task.CompletedTask;
    }

    public Task OnFinishedAsync(Product product, CancellationToken ct)
    {
        _logger.LogInformation($"\"{product.Code}\" [{product.Version}] finished");
        return Task.CompletedTask;
    }

    // Ошибку и ожидание процессов уже записал в лог сам обработчик
    public Task OnFailedAsync(Product product, InstallerException exception, CancellationToken ct) => Task.CompletedTask;

    public Task OnPropertiesAsync(Product product, IReadOnlyDictionary<string, string> properties, CancellationToken ct)
    {
        foreach (var property in properties)
            _logger.LogInformation($"Property {property.Key}={property.Value}");
        return Task.CompletedTask;
    }

    public Task OnModulesAsync(Product product, IReadOnlyDictionary<Module, ModuleStatus> modules, CancellationToken ct)
    {
        foreach (var module in modules)
            _logger.LogInformation($"Module {module.Key.Code}: {module.Value}");
        return Task.CompletedTask;
    }

    public Task OnStageStartedAsync(Product product, CommandStage stage, int count, CancellationToken ct)
    {
        _logger.LogInformation($"Stage {stage} started, commands: {count}");
        return Task.CompletedTask;
    }

    /// <summary>
    /// A null completed marks a step change and is logged at Information level; byte progress goes
    /// to Debug. The index is zero-based, so index 2 of count 5 prints [3/5], and an unknown total
    /// prints ---.
    /// </summary>
    public Task OnStageProgressAsync(Product product, CommandStage stage, int count, int index, ICommand? command, long? completed, long? total, CancellationToken ct)
    {
        if (completed == null)
            _logger.LogInformation($"Stage {stage} [{index + 1}/{count}] {command}");
        else
            _logger.LogDebug($"Stage {stage} [{index + 1}/{count}] {command}: {completed} of {total?.ToString() ?? "---"} bytes");
        return Task.CompletedTask;
    }

    public Task OnProcessWaiting(Product product, IEnumerable<Process> processes, TimeSpan elapsed, TimeSpan left, CancellationToken ct) => Task.CompletedTask;

    /// <summary>
    /// Replaces the interface's default, which discards the message, so these messages reach the
    /// log.
    /// </summary>
    public Task OnInformationAsync(string message)
    {
        _logger.LogInformation(message);
        return Task.CompletedTask;
    }
}
