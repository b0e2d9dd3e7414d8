using System.Diagnostics;
using SolvaRio.Installer.Commands;
using SolvaRio.Installer.Model;

namespace SolvaRio.Installer;

/// <summary>
/// Receives the progress of a <see cref="ProductHandler"/> (install, update, uninstall) or of <see cref="ProductMakeOffline"/>.
/// </summary>
public interface IProductHandlerProgress
{
    Task OnStartedAsync(Product product, CancellationToken ct);
    Task OnFinishedAsync(Product product, CancellationToken ct);
    Task OnFailedAsync(Product product, InstallerException exception, CancellationToken ct);
    Task OnPropertiesAsync(Product product, IReadOnlyDictionary<string, string> properties, CancellationToken ct);
    Task OnModulesAsync(Product product, IReadOnlyDictionary<Module, ModuleStatus> modules, CancellationToken ct);
    Task OnStageStartedAsync(Product product, CommandStage stage, int count, CancellationToken ct);
    /// <summary>
    /// Index counts from 0 within the stage. Completed and total are null on the first report for
    /// each command, then repeat about once a second for IProgressViewer commands.
    /// </summary>
    Task OnStageProgressAsync(Product product, CommandStage stage, int count, int index, ICommand? command, long? completed, long? total, CancellationToken ct);
    /// <summary>
    /// Reported about every 10 seconds while processes hold the target files; left is the 3-minute
    /// limit minus elapsed.
    /// </summary>
    Task OnProcessWaiting(Product product, IEnumerable<Process> processes, TimeSpan elapsed, TimeSpan left, CancellationToken ct);

    /// <summary>
    /// A line of information (the making of an offline installer reports each blob); a viewer may leave it out.
    /// </summary>
    Task OnInformationAsync(string message) => Task.CompletedTask;
}
