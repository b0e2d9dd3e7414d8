/*
 * Runs a product installation as a series of command stages. ExecuteAsync first creates a named
 * mutex so a second installer cannot start, then reports start, runs ExecuteCoreAsync, and reports
 * finish or failure. ExecuteCoreAsync checks elevation and builds commands from the enabled
 * modules' features through the abstract per-feature GetCommandsAsync overloads that subclasses
 * supply. It adds the cache-delete commands and any blob download commands, then runs the commands
 * in a fixed stage order. Before each stage, the stage is written to the local configuration.
 * InterpolateString fills {key} placeholders in paths from the product, module and option
 * properties.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using SolvaRio.Installer.Commands;
using SolvaRio.Installer.Model;
using Microsoft.Extensions.Logging;

namespace SolvaRio.Installer;

public abstract class ProductHandler
{
    /// <summary>
    /// The "Global\" prefix puts the mutex in the machine-wide namespace on Windows, so installers
    /// in other sessions also see it.
    /// </summary>
    private const string _mutexName = "Global\\SolvaRio.Installer";

    private readonly ILogger _logger;
    private readonly Diagnostics.DiagnosticsBase _diag;
    private readonly ICurrentUser _currentUser;
    private readonly LocalConfiguration _localConfiguration;

    private IProductHandlerProgress _progress;

    public ProductHandler(IServiceProvider serviceProvider, ILogger logger, ICurrentUser currentUser, Model.Product product, HandlerOptions options, LocalConfiguration localConfiguration, Diagnostics.DiagnosticsBase diag)
    {
        ServiceProvider = serviceProvider;
        _logger = logger;
        _diag = diag;
        _currentUser = currentUser;
        _localConfiguration = localConfiguration;

        Product = product;
        Options = options;
    }

    public IServiceProvider ServiceProvider { get; }

    protected Model.Product Product { get; }
    protected HandlerOptions Options { get; }

    public IProductHandlerProgress Progress
    {
        // A default progress sink is created lazily, and the setter replaces null with one, so
        // Progress never returns null.
        get => _progress ?? (_progress = new BaseProductHandlerProgress(_logger));
        set => _progress = value ?? new BaseProductHandlerProgress(_logger);
    }

    public async Task ExecuteAsync(CancellationToken ct)
    {
        // The using keeps the mutex handle open until the whole run ends. If an installer is
        // already running, this throws before any progress event is raised.
        using var mutex = CreateMutex();

        await Progress.OnStartedAsync(Product, ct);

        try
        {
            await ExecuteCoreAsync(ct);
            await Progress.OnFinishedAsync(Product, ct);
        }
        catch (InstallerException e)
        {
            _logger.LogWarning(e, "Unexpected exception");
            await Progress.OnFailedAsync(Product, e, ct);
            throw;
        }
    }

    public async Task ExecuteCoreAsync(CancellationToken ct)
    {
        AssertPrivileges();

        await Progress.OnPropertiesAsync(Product, Options.Properties, ct);
        // Only option modules whose code matches a product module are reported. Two option entries
        // with the same code would give a duplicate dictionary key, and ToDictionary would throw.
        await Progress.OnModulesAsync(Product, Options.Modules
                .Where(module => Product.Modules.Any(x => x.Code == module.ModuleCode))
                .ToDictionary(module => Product.Modules.First(x => x.Code == module.ModuleCode),
                              module => module.CalculatedModuleStatus),
            ct);

        // A product module is selected only when the first option entry with its code has
        // IsEnabled true. Modules with no option entry are skipped.
        var modules = Product.Modules.Where(a => Options.Modules.FirstOrDefault(m => m.ModuleCode == a.Code)?.IsEnabled ?? false).ToList();
        var commands = await GetCommandsAsync(modules, ct);
        // Within a stage, commands run in list order, so cache-delete commands run after the
        // feature commands of the same stage.
        commands.AddRange(await GetCacheDeleteCommandAsync(ct));

        if (Options.BlobSource != null)
        {
            // The blob source receives the commands built so far, so it can derive download
            // commands from them.
            commands.AddRange(await Options.BlobSource.CreateBlobDownloadCommandsAsync(Product, commands, ct));
        }

        // With NoDownload set, any pending download fails the run before any stage executes,
        // including Prerequirements.
        if (commands.Where(c => c.Priority == CommandStage.Download).ToList().Count > 0 && Options.NoDownload)
        {
            throw new InstallerExceptionNotDownloaded();
        }

        await ExecuteCommandsAsync(commands, CommandStage.Prerequirements, ct);
        await ExecuteCommandsAsync(commands, CommandStage.Download, ct);

        // PrepareInstall stops after Download, leaving the fetched content in place without
        // installing it.
        if (Options.PrepareInstall)
        {
            return;
        }

        await ExecuteCommandsAsync(commands, CommandStage.Start, ct);

        // Content is added only after no process holds any file referenced by a command.
        await WaitForUnblockFiles(commands, ct);

        await ExecuteCommandsAsync(commands, CommandStage.ContentAdd, ct);

        // Portable deployments skip the Configuring stage only. The content and finish stages
        // still run.
        if (!_currentUser.PortableDeployment)
        {
            await ExecuteCommandsAsync(commands, CommandStage.Configuring, ct);
        }

        await ExecuteCommandsAsync(commands, CommandStage.ContentDelete, ct);
        await ExecuteCommandsAsync(commands, CommandStage.Finish, ct);
    }
    /// <summary>
    /// Polls every 10 seconds and gives up after 3 minutes. If the files stay blocked, the checks
    /// at roughly 0, 10, …, 180 seconds all find processes, and the first check past 180 seconds
    /// throws and lists the distinct process names. Cancellation interrupts the delay.
    /// </summary>
    private async Task WaitForUnblockFiles(List<ICommand> commands, CancellationToken ct)
    {
        // The activity is null when no diagnostics object exists or CreateActivity returns null,
        // and the using statement tolerates null.
        using var activity = _diag?.CreateActivity("WaitForUnblockFiles", "WaitForUnblockFiles")?.Start();

        var files = commands
                    .OfType<IFileReference>()
                    .Select(a => a.FileInfo)
                    .ToList();

        var processes = FileUsageFinder.FindProcesses(files);
        var sw = Stopwatch.StartNew();
        var limit = TimeSpan.FromMinutes(3);

        while (processes.Count > 0)
        {
            if (sw.Elapsed > limit)
            {
                throw new InstallerException("Installation blocked by: " + string.Join(", ", processes.Select(a => a.ProcessName).Distinct()));
            }

            _logger.LogInformation("Waiting 10 seconds. Installation blocked by: " + string.Join(", ", processes.Select(a => a.ProcessName).Distinct()));

            await Progress.OnProcessWaiting(Product, processes, sw.Elapsed, limit - sw.Elapsed, ct);

            await Task.Delay(TimeSpan.FromSeconds(10), ct);

            processes = FileUsageFinder.FindProcesses(files);
        }
    }

    private async Task ExecuteCommandsAsync(List<ICommand> commands, CommandStage priority, CancellationToken ct)
    {
        // The stage is stored before any of its commands run, so the persisted configuration shows
        // the stage being entered. Without an operation entry, execution continues and only a
        // warning is logged.
        if (_localConfiguration.CurrentOperations.TryGetValue(Product.Code, out var operation))
        {
            operation.Stage = priority;
            _localConfiguration.StoreLocalConfiguration();
    }
        else
    {
            _logger.LogWarning($"Current operation for {Product.Code} not found!");
        }

        var cmds = commands.Where(a => a.Priority == priority).ToList();

        await Progress.OnStageStartedAsync(Product, priority, cmds.Count, ct);
        for (var index = 0; index < cmds.Count; ++index)
        {
            ct.ThrowIfCancellationRequested();

            var cmd = cmds[index];
            // The first report for each command carries default completed and total values,
            // because nothing has run yet.
            await Progress.OnStageProgressAsync(Product, priority, cmds.Count, index, cmd, default, default, ct);

            if (cmd is not IProgressViewer progressViewer)
            {
                await cmd.ExecuteAsync(ct);
            }
            else
            {
                // Commands that expose progress are raced against a one-second delay. Each time
                // the delay wins, their Completed/Total counts are reported. Awaiting the finished
                // task rethrows the command's exception, if any.
                var executeTask = cmd.ExecuteAsync(ct);
                while (true)
                {
                    var completedTask = await Task.WhenAny(executeTask, Task.Delay(TimeSpan.FromSeconds(1)));
                    await completedTask;
                    if (ReferenceEquals(completedTask, executeTask))
                    {
                        break;
                    }
                    await Progress.OnStageProgressAsync(Product, priority, cmds.Count, index, cmd, progressViewer.Completed, progressViewer.Total, ct);
                }
            }
        }
    }

    /// <summary>
    /// Virtual, so a subclass can relax or replace the elevation check.
    /// </summary>
    protected virtual void AssertPrivileges()
    {
        if (!_currentUser.IsElevated)
        {
            throw new InstallerException("Failed to run installer" + Environment.NewLine + "The installer must be run with administrator privileges");
        }
    }

    protected async Task<List<ICommand>> GetCommandsAsync(List<Module> modules, CancellationToken ct)
    {
        // Every feature of every enabled module is processed concurrently. The results are
        // flattened in module-then-feature order regardless of completion order, because the task
        // list keeps that order. A feature type not in the switch faults with
        // NotImplementedException, which WhenAll rethrows.
        var tasks = modules.SelectMany(a => a.Features.Select(b => GetCommandsAsync(a, modules, b, ct))).ToList();
        await Task.WhenAll(tasks);
        return tasks.SelectMany(a => a.Result).ToList();
    }

    protected Task<List<ICommand>> GetCommandsAsync(Module module, List<Module> modules, IFeature feature, CancellationToken ct)
        => feature switch
        {
            ContentFeature a => this.GetCommandsAsync(module, modules, a, ct),
            ProcessingFeature a => this.GetCommandsAsync(module, a, ct),
            DesktopLinkFeature a => this.GetCommandsAsync(module, a, ct),
            StartMenuLinkFeature a => this.GetCommandsAsync(module, a, ct),
            ServiceFeature a => this.GetCommandsAsync(module, a, ct),
            RunOnInstallFeature a => this.GetCommandsAsync(module, a, ct),
            KeepFileOnUpdateFeature => Task.FromResult(new List<ICommand>()),
            KeepFilesOnUpdateFeature => Task.FromResult(new List<ICommand>()),
            UninstallMsiFeature a => this.GetCommandsAsync(module, a, ct),
            UninstallDesktopDeploymentFeature a => this.GetCommandsAsync(module, a, ct),
            GrantFolderPermissionsFeature a => this.GetCommandsAsync(module, a, ct),
            RegisterAppInstallationFeature a => this.GetCommandsAsync(module, a, ct),
            _ => Task.FromException<List<ICommand>>(new NotImplementedException())
        };

    protected abstract Task<List<ICommand>> GetCommandsAsync(Module module, List<Module> modules, ContentFeature feature, CancellationToken ct);

    protected abstract Task<List<ICommand>> GetCommandsAsync(Module module, ProcessingFeature feature, CancellationToken ct);

    protected abstract Task<List<ICommand>> GetCommandsAsync(Module module, DesktopLinkFeature feature, CancellationToken ct);

    protected abstract Task<List<ICommand>> GetCommandsAsync(Module module, StartMenuLinkFeature feature, CancellationToken ct);

    protected abstract Task<List<ICommand>> GetCommandsAsync(Module module, ServiceFeature feature, CancellationToken ct);

    protected abstract Task<List<ICommand>> GetCommandsAsync(Module module, RunOnInstallFeature feature, CancellationToken ct);

    protected abstract Task<List<ICommand>> GetCommandsAsync(Module module, UninstallMsiFeature feature, CancellationToken ct);

    protected abstract Task<List<ICommand>> GetCommandsAsync(Module module, UninstallDesktopDeploymentFeature feature, CancellationToken ct);

    protected abstract Task<List<ICommand>> GetCommandsAsync(Module module, GrantFolderPermissionsFeature feature, CancellationToken ct);

    protected abstract Task<List<ICommand>> GetCommandsAsync(Module module, RegisterAppInstallationFeature feature, CancellationToken ct);

    protected abstract Task<List<ICommand>> GetCacheDeleteCommandAsync(CancellationToken ct);

    protected string GetDirectoryPath(Module module, Model.Directory dir) => InterpolateString(module, dir.TargetPath);
    /// <summary>
    /// Path.Combine drops the directory part if RelPath is rooted. GetFullPath then resolves any
    /// ".." segments.
    /// </summary>
    protected string GetFilePath(Module module, Model.Directory dir, Model.File file) => Path.GetFullPath(Path.Combine(GetDirectoryPath(module, dir), file.RelPath));

    protected string InterpolateString(Module module, string? str)
    {
        return InterpolateString(module, Product, Options, str);
    }

    [return: NotNullIfNotNull(nameof(str))]
    public static string? InterpolateString(Module? module, Model.Product product, HandlerOptions options, string? str)
    {
        if (str == null)
        {
            return str;
        }

        var props = new Dictionary<string, string>();
        // Product and module may be null here. Only their properties are skipped.
        AddProps(props, product?.Properties);
        AddProps(props, module?.Properties);
        AddProps(props, options.Properties);

        var propKeys = props.Keys.ToList();
        for (var i = 0; i < propKeys.Count; i++)
        {
            var pos = str.IndexOf("{" + propKeys[i] + "}");
            if (pos != -1)
            {
                str = str.Replace("{" + propKeys[i] + "}", props[propKeys[i]]);
                propKeys.RemoveAt(i);
                // re-check all properties
                i = -1;
            }
        }
        return str;

        void AddProps(IDictionary<string, string> props, IDictionary<string, string> propsToAdd)
        {
            if (propsToAdd == null)
            {
                return;
            }
            foreach (var pair in propsToAdd!)
            {
                props[pair.Key] = pair.Value;
            }
        }
    }

    private Mutex CreateMutex()
    {
        // An existing mutex means another installer holds it open. The probe handle is released
        // before throwing.
        if (Mutex.TryOpenExisting(_mutexName, out var existing))
        {
            existing.Dispose();
            throw new InstallerAlreadyRunningException();
        }

        try
        {
            // The mutex is not acquired. Keeping the handle open is enough to make TryOpenExisting
            // succeed for other instances.
            return new Mutex(false, _mutexName);
        }
        catch (WaitHandleCannotBeOpenedException e)
        {
            throw new InstallerAlreadyRunningException(e);
        }
    }
}
