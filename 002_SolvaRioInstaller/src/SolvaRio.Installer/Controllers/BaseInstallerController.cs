/*
 * Base class for installer controllers. The constructor picks one blob source from the configured
 * mode. The protected helpers then run install, update, uninstall and offline packaging: each
 * builds HandlerOptions, creates the matching product handler and awaits ExecuteAsync. Installed
 * products, feeds and in-progress operations live in the shared LocalConfiguration, which is
 * changed in place and saved with StoreLocalConfiguration. Install (unless only preparing an
 * update) and uninstall record a CurrentOperations entry and save before the handler runs, then
 * clear it and save again once it succeeds. If a run fails or is interrupted, that entry stays
 * behind.
 */
using SolvaRio.Extensions;
using SolvaRio.Installer.Json;
using SolvaRio.Installer.Model;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Diagnostics;
using System.Reflection;

namespace SolvaRio.Installer;

public abstract class BaseInstallerController : IController
{
    protected readonly ControllerOptions _options;
    /// <summary>
    /// Options snapshot value taken once per controller instance. Every helper below edits this
    /// same object and persists it with StoreLocalConfiguration.
    /// </summary>
    protected readonly LocalConfiguration _localConfiguration;
    protected readonly IBlobSource _blobSource;
    protected readonly ILogger<IController> _logger;
    protected readonly IServiceProvider _serviceProvider;

    public abstract Task ViewAsync(string productCode, string? productVersion, string? channel, CancellationToken ct);
    public abstract Task ViewAllAsync(string? channel, CancellationToken ct);
    public abstract Task InstallAsync(string productCode, string? productVersion, string? channel, Dictionary<string, bool>? modules, Dictionary<string, string>? properties, string? exePathToStartOnCompleted, RequiredProduct? requiredProduct, CancellationToken ct);
    public abstract Task UpdateAsync(string? productCode, string? productVersion, string? channel, bool isServiceMode, string? exePathToStartOnCompleted, bool prepareUpdate, bool noDownload, CancellationToken ct);
    public abstract Task UninstallAsync(string productCode, bool isServiceMode, CancellationToken ct);
    public abstract Task MakeOfflineAsync(string productCode, string? productVersion, string? channel, CancellationToken ct);
    public abstract Task VerifyAsync(CancellationToken ct);
    public abstract Task FeedViewAsync(CancellationToken cancellationToken);
    public abstract Task<int> CheckForUpdatesAsync(string productCode, CancellationToken ct);

    public BaseInstallerController(
        ILogger<IController> logger,
        IServiceProvider serviceProvider,
        IOptions<ControllerOptions> options,
        IOptionsSnapshot<LocalConfiguration> localConfigurationOptions)
    {
        _logger = logger;
        _serviceProvider = serviceProvider;
        _options = options.Value;
        _localConfiguration = localConfigurationOptions.Value;
        // An unrecognised mode throws here, so a controller never exists without a source. Install
        // and update read every product through this source.
        _blobSource = _options.Mode switch
        {
            ControllerMode.Offline => serviceProvider.GetRequiredService<OfflineBlobSource>(),
            ControllerMode.Mixed => serviceProvider.GetRequiredService<MixedBlobSource>(),
            ControllerMode.Cloud => serviceProvider.GetRequiredService<CloudBlobSource>(),
            _ => throw new InvalidOperationException($"Source mode \"{_options.Mode}\" - unsupported.")
        };
    }

    // The console installer has nothing of its own to set up before it starts; the UI's controller installs or updates itself here
    public virtual Task InitInstallersAsync(string channel, CancellationToken ct) => Task.CompletedTask;

    /// <summary>
    /// Goes through the configured product codes in order, one at a time. A code with no installed
    /// record is installed; a code that is installed is updated with no version, channel or
    /// options. If one product throws, the remaining products are not processed.
    /// </summary>
    public async Task InstallOrUpdateKnownProductsAsync(CancellationToken ct)
    {
        foreach (var appCode in _options.Products)
        {
            var instApp = _localConfiguration.InstalledProducts?.FirstOrDefault(a => a.Code == appCode);

            if (instApp is null)
                await InstallAsync(appCode, null, null, null, null, null, null, ct);
            else
                await UpdateAsync(appCode, null, null, false, null, false, false, ct);
        }
    }

    /// <summary>
    /// Returns true when the product is not installed. It also returns true when the TargetPath in
    /// the saved manifest is a different path from the directory this process runs from. It returns
    /// false only when the running copy sits at the installed location.
    /// </summary>
    public bool CheckPortable(string? app)
    {
        var appInstalled =  _localConfiguration.InstalledProducts?.FirstOrDefault(p => p.Code == app);
        if (appInstalled is null)
        {
            return true;
        }
        var product = JsonProductSerializer.Deserialize(appInstalled.Manifest);
        return !PathExt.IsEqual(product?.TargetPath, AppDomain.CurrentDomain.BaseDirectory);
    }

    /// <summary>
    /// A null localProduct means a first install, handled by ProductInstaller; otherwise
    /// ProductUpdater updates the existing record. When prepareUpdate is true, the running-process
    /// check is skipped and nothing is written to CurrentOperations. The method also returns before
    /// the installed record is refreshed.
    /// </summary>
    protected async Task InstallProductAsync(ProductRef productRef, string channel, LocalConfiguration.Product? localProduct, Dictionary<string, bool>? modules, Dictionary<string, string>? properties, bool prepareUpdate, bool noDownload, CancellationToken ct)
    {
        var processType = prepareUpdate ? "Prepare Installation" : "Installation";

        var installerVersion = GetType().Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
        _logger.LogInformation($"{processType} started \"{productRef.Code}\" [{productRef.Version}]. Installer version: {installerVersion}");

        var product = await _blobSource.GetProductAsync(productRef, ct);

        // A missing product is logged and then thrown, so no handler or configuration change
        // happens.
        if (product == null)
        {
            _logger.LogError("Can't get product \"" + productRef.Code + "\"");
            throw new Exception("Can't get product \"" + productRef.Code + "\"");
        }

        if (!prepareUpdate)
        {
            // The word passed in only changes the error text: "installation" for a new product,
            // "updating" for an existing one.
            CheckProcessesRunning(product, localProduct == null ? "installation" : "updating");
        }

        // Explicit arguments win, then the values saved with the installed product, then defaults.
        // For example, an update called with modules null and a saved {A: true} reuses {A: true}.
        // Properties fall back to the manifest's own Properties, and modules to an empty set.
        modules ??= localProduct?.Modules ?? new Dictionary<string, bool>();
        properties ??= localProduct?.Properties ?? product.Properties;

        var handlerOptions = new HandlerOptions { };
        handlerOptions.Properties.Merge(properties);
        handlerOptions.Modules = modules.Select(x => new HandlerOptionsModule { ModuleCode = x.Key, IsEnabled = x.Value }).ToList();
        handlerOptions.BlobSource = _blobSource;
        handlerOptions.PrepareInstall = prepareUpdate;
        handlerOptions.NoDownload = noDownload;

        // Every module in the manifest goes through EvaluateHandlerOptionModule with
        // ProcessType.Install, even during an update, and the result is stored in handlerOptions.
        // The final module set therefore depends on the manifest, the installed record and the
        // requested options together.
        foreach (var module in product.Modules)
        {
            handlerOptions.UpdateHandlerOptionModule(
                module.Code,
                module.Code.EvaluateHandlerOptionModule(
                    product, localProduct, handlerOptions, _logger, ProcessType.Install));
        }

        // Both handlers receive the ProductInstaller logger and diagnostics type. Diagnostics use
        // GetService, so they may be null when none are registered.
        var productInstaller = localProduct == null
                ? new ProductInstaller(
                    _serviceProvider,
                    _serviceProvider.GetRequiredService<ILogger<ProductInstaller>>(),
                    _serviceProvider.GetRequiredService<ICurrentUser>(), product, handlerOptions,
                    _localConfiguration,
                    _serviceProvider.GetService<InstallerDiagnostics<ProductInstaller>>())
                : new ProductUpdater(
                    _serviceProvider,
                    _serviceProvider.GetRequiredService<ILogger<ProductInstaller>>(),
                    _serviceProvider.GetRequiredService<ICurrentUser>(),
                    product, handlerOptions,
                    _localConfiguration,
                    _serviceProvider.GetService<InstallerDiagnostics<ProductInstaller>>());

        // Null when no progress reporter is registered.
        productInstaller.Progress = _serviceProvider.GetService<IProductHandlerProgress>();

        if (!prepareUpdate)
        {
            // Reuses this product's existing operation entry, or adds one. Saving it before
            // ExecuteAsync leaves the channel, options, version and operation type on disk if the
            // run throws.
            if (!_localConfiguration.CurrentOperations.TryGetValue(product.Code!, out var currentOperation))
            {
                currentOperation = new LocalConfiguration.Operation();
                _localConfiguration.CurrentOperations.TryAdd(product.Code!, currentOperation);
            }

            currentOperation.Channel = channel;
            currentOperation.Options = handlerOptions;
            currentOperation.Version = productRef.Version;
            currentOperation.OperationType = localProduct == null ? ProcessType.Install : ProcessType.Update;

            _localConfiguration.StoreLocalConfiguration();
        }

        // If this throws, nothing below runs. The operation entry stays recorded and the installed
        // record is left unchanged.
        await productInstaller.ExecuteAsync(ct);

        if (localProduct == null)
        {
            // A first install creates its record here and adds it to InstalledProducts. The list
            // is created if it is null.
            localProduct = new LocalConfiguration.Product();
            (_localConfiguration.InstalledProducts ??= new()).Add(localProduct);
        }

        // A prepare-only run ends here, without setting record fields, clearing the operation or
        // saving.
        if (prepareUpdate)
        {
            return;
        }

        localProduct.Code = product.Code;
        localProduct.ProductCodeForLicensing = product.ProductCodeForLicensing;
        localProduct.Version = product.Version;
        localProduct.Channel = channel;
        // The install date is today's local date written as a year-month-day string.
        localProduct.Installed = DateOnly.FromDateTime(DateTime.Today).ToString("yyyy-MM-dd");
        localProduct.Properties = properties;
        // Saves the evaluated module states rather than the requested dictionary. ToDictionary
        // throws if two entries share a ModuleCode.
        localProduct.Modules = handlerOptions.Modules.ToDictionary(x => x.ModuleCode, x => x.IsEnabled);
        // The serialized manifest is what UninstallProductAsync and CheckPortable read later.
        localProduct.Manifest = JsonProductSerializer.Serialize(product);
        // The operation entry is removed and the configuration saved only after a successful run.
        _localConfiguration.CurrentOperations.Remove(product.Code!);
        _localConfiguration.StoreLocalConfiguration();
        _logger.LogInformation(processType + " completed");
    }

    /// <summary>
    /// Builds everything from the installed record and its saved manifest, so the blob source is
    /// never read. The record is removed from InstalledProducts only after the uninstaller finishes
    /// without throwing.
    /// </summary>
    protected async Task UninstallProductAsync(LocalConfiguration.Product localProduct, CancellationToken ct)
    {
        var installerVersion = GetType().Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
        _logger.LogInformation($"Uninstallation started \"{localProduct.Code}\" [{localProduct.Version}]. Installer version: {installerVersion}");

        var product = JsonProductSerializer.Deserialize(localProduct.Manifest)!;

        CheckProcessesRunning(product, "uninstalling");

        var handlerOptions = new HandlerOptions();

        if (localProduct.Properties != null)
        {
            foreach (var prop in localProduct.Properties)
            {
                // Copies properties one by one, so a saved key overwrites any existing value for
                // the same key.
                handlerOptions.Properties[prop.Key] = prop.Value;
            }
        }

        if (localProduct.Modules != null)
        {
            // Creates the module list if HandlerOptions starts without one.
            handlerOptions.Modules ??= new();

            foreach (var module in localProduct.Modules)
            {
                handlerOptions.Modules.Add(new HandlerOptionsModule { ModuleCode = module.Key, IsEnabled = module.Value });
            }
        }

        // Same per-module evaluation as install, but with ProcessType.Uninstall.
        foreach (var module in product.Modules)
        {
            handlerOptions.UpdateHandlerOptionModule(
                module.Code,
                module.Code.EvaluateHandlerOptionModule(
                    product, localProduct, handlerOptions, _logger, ProcessType.Uninstall));
        }

        var uninstaller = new ProductUninstaller(
            _serviceProvider,
            _serviceProvider.GetRequiredService<ILogger<ProductUninstaller>>(),
            _serviceProvider.GetRequiredService<ICurrentUser>(),
            product, handlerOptions,
            _localConfiguration,
            _serviceProvider.GetService<InstallerDiagnostics<ProductUninstaller>>());

        uninstaller.Progress = _serviceProvider.GetService<IProductHandlerProgress>();

        // Records the uninstall in CurrentOperations and saves before running, the same way
        // install does.
        if (!_localConfiguration.CurrentOperations.TryGetValue(product.Code!, out var currentOperation))
        {
            currentOperation = new LocalConfiguration.Operation();
            _localConfiguration.CurrentOperations.TryAdd(product.Code!, currentOperation);
        }

        currentOperation.Channel = localProduct.Channel;
        currentOperation.Options = handlerOptions;
        currentOperation.Version = product.Version;
        currentOperation.OperationType = ProcessType.Uninstall;

        _localConfiguration.StoreLocalConfiguration();

        await uninstaller.ExecuteAsync(ct);

        _localConfiguration.InstalledProducts!.Remove(localProduct);
        _localConfiguration.CurrentOperations.Remove(product.Code!);
        _localConfiguration.StoreLocalConfiguration();
        _logger.LogInformation("Uninstallation completed");
    }

    /// <summary>
    /// Updates the product code "InstallerSelfUpdater" in service mode, with no version, on the
    /// given channel. Derived controllers can override this.
    /// </summary>
    protected virtual async Task UpdateSelfAsync(string? channel, CancellationToken ct)
    {
        await UpdateAsync(
            "InstallerSelfUpdater",
            null,
            channel,
            true,
            null,
            false,
            false,
            ct);
    }

    /// <summary>
    /// Always reads the product from the cloud source, whatever the configured mode. It then runs
    /// ProductMakeOffline with the configured source in the handler options. Finally it calls
    /// CleanupAsync on the offline source. Local configuration is not touched.
    /// </summary>
    public async Task MakeOfflineProductAsync(ProductRef productRef, CancellationToken ct)
    {
        var installerVersion = GetType().Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
        _logger.LogInformation($"Making offline installation started \"{productRef.Code}\" [{productRef.Version}]. Installer version: {installerVersion}");

        var cloudSource = _serviceProvider.GetRequiredService<CloudBlobSource>();
        var offlineSource = _serviceProvider.GetRequiredService<OfflineBlobSource>();

        var product = await cloudSource.GetProductAsync(productRef, ct)!;

        var handlerOptions = new HandlerOptions { BlobSource = _blobSource };

        var proccess = new ProductMakeOffline(
            _serviceProvider,
            _serviceProvider.GetRequiredService<ILogger<ProductMakeOffline>>(),
            product!, handlerOptions);

        proccess.Progress = _serviceProvider.GetService<IProductHandlerProgress>();

        await proccess.ExecuteAsync(ct);

        await offlineSource.CleanupAsync(ct);

        _logger.LogInformation($"Making offline installation completed");
    }

    /// <summary>
    /// Has two paths. With an entrypoint, only processes named after the entrypoint file are
    /// checked, and the running product's policy decides what happens. Without one, every .exe
    /// listed in any module is checked by name. The scan is skipped entirely when any module has a
    /// ServiceFeature.
    /// </summary>
    protected void CheckProcessesRunning(Product product, string processType)
    {
        var handlerOptions = new HandlerOptions();

        if (!string.IsNullOrEmpty(product.ProductEntrypoint))
        {
            var targetPath = ProductHandler.InterpolateString(null, product, handlerOptions, product.ProductEntrypoint);
            // For example, an entrypoint resolving to a path ending in app.exe is looked up as
            // process name "app".
            var processName = Path.GetFileNameWithoutExtension(targetPath);
            var opened = Process.GetProcessesByName(processName);
            if (opened.Length > 0)
            {
                // Only the first process found is compared, by its full executable path against
                // the resolved target.
                var opApp = opened[0].MainModule!.FileName;
                if (Path.GetFullPath(targetPath).IsEqualRelPath(opApp))
                {
                    switch (product.ProductUpdatePolicy)
                    {
                        // PromptClosing throws PromptProductClosingException for the caller to
                        // handle. AutoClosing kills the processes and lets the operation continue.
                        // Any other policy cancels with an InstallerException.
                        case RunningProductUpdatePolicy.PromptClosing:
                            throw new PromptProductClosingException($"User refused to close the app");

                        case RunningProductUpdatePolicy.AutoClosing:
                            KillProcesses(product);
                            break;

                        default:
                            throw new InstallerException($"Process(es) \"{processName}\" is running, {processType} cancelled. Please close application before {processType}");
                    }
                }
            }
        }
        else
        {
            // Products with any service feature are not checked by process name at all.
            if (product.Modules.Any(a => a.Features.OfType<ServiceFeature>().Any()))
            {
                return;
            }
            var processNames = new List<string>();
            foreach (var module in product.Modules)
            {
                processNames.AddRange(
                    module.Directories
                        .SelectMany(x => x.Files)
                        .Where(x => x.RelPath.EndsWith(".exe"))
                        .Select(x => Path.GetFileNameWithoutExtension(
                            ProductHandler.InterpolateString(module, product, handlerOptions, x.RelPath))));
            }

            // Distinct makes each name get queried once. Here the first running name throws with a
            // fixed "installation" message, whatever processType says, and no path comparison is
            // made.
            foreach (var processName in processNames.Distinct())
            {
                var opened = Process.GetProcessesByName(processName);
                if (opened.Length > 0)
                {
                    throw new InstallerException(
                        $"Process(es) \"{processName}\" is running, installation cancelled. " +
                        $"Please close application before installation");
                }
            }
        }
    }

    /// <summary>
    /// Kills every process whose name matches the entrypoint file, without checking its path, and
    /// blocks until all of them have exited.
    /// </summary>
    protected void KillProcesses(Product product)
    {
        var processName = Path.GetFileNameWithoutExtension(ProductHandler.InterpolateString(null, product, new HandlerOptions(), product.ProductEntrypoint));
        // Nothing to kill when the entrypoint resolves to no file name.
        if (string.IsNullOrEmpty(processName))
        {
            return;
        }

        var processes = Process.GetProcessesByName(processName);

        if (processes.Length == 0)
        {
            return;
        }

        _logger.LogInformation("Killing processes with name \"" + processName + "\"");

        // The exit waits are started before any Kill call, so an exit that happens right away is
        // still observed.
        var waitProcesses = processes
            .Select(x => x.WaitForExitAsync())
            .ToArray();

        foreach (var process in processes)
        {
            try
            {
                process.Kill();
            }
            catch (InvalidOperationException) { }
        }

        Task.WaitAll(waitProcesses);

    }

    /// <summary>
    /// Adds or updates a feed, matching its name case-insensitively through ToLower. An existing
    /// entry keeps its original Code casing and gets the new Uri string. A relative URI is rejected
    /// before anything changes. The configuration is saved immediately.
    /// </summary>
    public Task FeedSetAsync(string name, Uri uri, CancellationToken cancellationToken)
    {
        if (!uri.IsAbsoluteUri)
            throw new ArgumentException("Uri must be absolute");

        _localConfiguration.Feeds ??= new();
        var entry = _localConfiguration.Feeds.FirstOrDefault(a => a.Code.ToLower() == name.ToLower());
        if (entry == null)
        {
            entry = new LocalConfiguration.Feed { Code = name };
            _localConfiguration.Feeds.Add(entry);
        }
        entry.Uri = uri.ToString();
        _localConfiguration.StoreLocalConfiguration();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Always uses the cloud source. It first resolves the code, version and channel to a
    /// ProductRef, then loads that product. Any failure is rethrown as a plain Exception with the
    /// same message, with the original exception kept as the inner exception.
    /// </summary>
    public async Task<Product?> GetProductAsync(string productCode, string? productVersion, string? channel, CancellationToken ct)
    {
        var cloudSource = _serviceProvider.GetRequiredService<CloudBlobSource>();

        try
        {
            var productRef = await cloudSource.GetProductRefAsync(productCode, productVersion, channel, ct);

            return await cloudSource.GetProductAsync(productRef, ct);
        }
        catch (Exception e)
        {
            throw new Exception(e.Message, e);
        }
    }

    /// <summary>
    /// Removes every feed whose name matches case-insensitively. It does nothing if none match, but
    /// still saves.
    /// </summary>
    public Task FeedDeleteAsync(string name, CancellationToken cancellationToken)
    {
        _localConfiguration.Feeds ??= new();
        _localConfiguration.Feeds.RemoveAll(a => a.Code.ToLower() == name.ToLower());
        _localConfiguration.StoreLocalConfiguration();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns a copy of the configured feeds, so adding to it leaves the configuration unchanged.
    /// A built-in "Primary" feed is appended only when no feed is named "primary" in any casing, so
    /// a user entry with that name replaces it.
    /// </summary>
    protected List<LocalConfiguration.Feed> GetFeeds()
    {
        var result = (_localConfiguration.Feeds ?? new()).ToList();
        if (result.All(a => a.Code.ToLower() != "primary"))
        {
            result.Add(new LocalConfiguration.Feed { Code = "Primary", Uri = "https://assets.distribution.example/distribute/" });
        }
        return result;
    }

    protected async Task CheckRequiredProduct(RequiredProduct requiredProduct, string? channel, CancellationToken ct)
    {
        var product = _localConfiguration.InstalledProducts?.FirstOrDefault(a => a.Code == requiredProduct.ProductCode);
        // Versions are compared numerically through System.Version, so installed "1.9" against
        // required "1.10" is lower and triggers InstallAsync. A malformed version string throws
        // here. An older installed product also goes through InstallAsync, not UpdateAsync.
        if (product == null || new Version(product.Version) < new Version(requiredProduct.ProductVersion))
        {
            await InstallAsync(requiredProduct.ProductCode, null, channel, null, null, null, null, ct);
        }
    }
}
