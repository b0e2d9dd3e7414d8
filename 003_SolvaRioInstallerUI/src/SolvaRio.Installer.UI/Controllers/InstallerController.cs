/*
 * Runs install, update, uninstall, offline-package and listing operations for an installer UI.
 * Results go to the UI through ApplicationViewModel's InstalledApps and AvailableApps lists and
 * through WeakReferenceMessenger messages; most failures are not thrown to the caller. Product
 * metadata comes from the base class's _blobSource and from CloudBlobSource and OfflineBlobSource
 * taken from the service provider. Installed state lives in _localConfiguration, which the base
 * install writes and UninstallAsync edits and stores. Most operations that change state end by
 * calling ViewAllAsync to rebuild both lists. Self-update and self-uninstall start the separate
 * updater found by CheckSelfUpdaterPersist and then stop the host.
 */
using CommunityToolkit.Mvvm.Messaging;
using SolvaRio.Installer.Json;
using SolvaRio.Installer.Model;
using SolvaRio.Installer.UI.Components;
using SolvaRio.Installer.UI.Helpers;
using SolvaRio.Installer.UI.Models;
using SolvaRio.Installer.UI.Models.Messages;
using SolvaRio.Installer.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SolvaRio.Installer.UI.Controllers
{
    public class InstallerController : BaseInstallerController
    {
        /// <summary>
        /// Holds the InstalledApps and AvailableApps collections that the methods below edit in
        /// place or, in ViewAllAsync, clear and refill.
        /// </summary>
        private ApplicationViewModel _applicationViewModel;
        /// <summary>
        /// Per-product flow state; only ViewAsync reads it, to fill the flow for one product code.
        /// </summary>
        private readonly InstallerFlowContext _context;
        private readonly ILogger<InstallerController> _logger;
        /// <summary>
        /// Used to end this host after another process has been started to take over, as in
        /// RestartApp, UninstallSelfAsync and UpdateSelfAsync.
        /// </summary>
        private readonly IHostApplicationLifetime _applicationLifetime;

        /// <summary>
        /// Makes the configured product codes (_options.Products) and the stored available codes
        /// (_localConfiguration.AvailableProducts) into the same union, so later loops over
        /// _options.Products also cover products that were only remembered locally.
        /// </summary>
        public InstallerController(
            IServiceProvider serviceProvider,
            IOptions<ControllerOptions> options,
            IOptionsSnapshot<LocalConfiguration> localConfigurationOptions,
            ApplicationViewModel applicationViewModel,
            InstallerFlowContext context,
            ILogger<InstallerController> logger,
            IHostApplicationLifetime applicationLifetime)
            : base(logger, serviceProvider, options, localConfigurationOptions)
        {
            _applicationViewModel = applicationViewModel;
            _context = context;
            _logger = logger;
            _applicationLifetime = applicationLifetime;
            // Both lists may be null from configuration; they are set to empty lists so the LINQ
            // and AddRange calls below can run.
            _localConfiguration.AvailableProducts ??= new List<string>();
            _options.Products ??= new List<string>();

            // Finds configured codes the local store lacks. With options [A, B] and local [B],
            // this gives [A]; local becomes [B, A] and is saved.
            var restoredProductCodes = _options.Products.Where(x => !_localConfiguration.AvailableProducts.Contains(x)).Select(x => x).ToList();
            if (restoredProductCodes.Any())
            {
                _localConfiguration.AvailableProducts.AddRange(restoredProductCodes);
                // Saves only when new codes were added, so a start with nothing new causes no
                // write.
                _localConfiguration.StoreLocalConfiguration();
            }
            // Copies codes known only locally back into the options. With local [B, C] and options
            // [B], C is appended and options becomes [B, C].
            _options.Products.AddRange(_localConfiguration.AvailableProducts.Where(x => !_options.Products.Contains(x)).Select(x => x));
        }

        /// <summary>
        /// Starts the installed InstallerUI entrypoint as an elevated process through the shell
        /// "runas" verb, then asks the host to stop. If there is no InstallerUI record or its
        /// manifest has no entrypoint, nothing happens and this process keeps running.
        /// </summary>
        private void RestartApp()
        {
            var localProductInstaller = _localConfiguration.InstalledProducts?.FirstOrDefault(a => a.Code == "InstallerUI");
            if (localProductInstaller != null)
            {
                var productInstaller = JsonProductSerializer.Deserialize(localProductInstaller.Manifest);
                if (!string.IsNullOrEmpty(productInstaller.ProductEntrypoint))
                {
                    var processInfo = new ProcessStartInfo()
                    {
                        FileName = ProductHandler.InterpolateString(null, productInstaller, new HandlerOptions(), productInstaller.ProductEntrypoint),
                        Arguments = string.IsNullOrEmpty(productInstaller.ProductEntrypointArguments) ? $"--channel {Settings.DefaultChannel}" : productInstaller.ProductEntrypointArguments,
                        UseShellExecute = true,
                        Verb = "runas",
                    };
                    Process.Start(processInfo);
                    _applicationLifetime.StopApplication();
                }
            }
        }

        /// <summary>
        /// Startup check for the installer itself. If no InstallerUI record exists, it installs one
        /// and restarts into it. If the recorded version is newer than this running assembly, it
        /// restarts into the installed copy. Otherwise it asks UpdateAsync, in service mode, for a
        /// newer version.
        /// </summary>
        public override async Task InitInstallersAsync(string channel, CancellationToken ct)
        {
            try
            {
                const string productCode = "InstallerUI";
                var localProductInstaller = _localConfiguration.InstalledProducts?.FirstOrDefault(a => a.Code == productCode);
                if (localProductInstaller == null)
                {
                    // InstallAsync reports its own errors by message and does not throw.
                    // RestartApp therefore always runs next, and it does nothing if the install
                    // wrote no InstallerUI record.
                    await InstallAsync(productCode, null, channel, null, null, null, null, ct);
                    RestartApp();
                    return;
                }
                var localProductVersion = new Version(localProductInstaller.Version);
                var localInstallerVersion = Assembly.GetExecutingAssembly().GetName().Version;
                if (localProductVersion > localInstallerVersion)
                {
                    RestartApp();
                    return;
                }
                // Service mode lets UpdateAsync hand an InstallerUI update to UpdateSelfAsync and
                // the external updater instead of updating in process.
                await UpdateAsync(productCode, null, channel, true, null, false, false, ct);
            }
            catch(Exception)
            {
                //Something wrong
            }
        }

        /// <summary>
        /// Installs one product, or every configured product when productCode is null. Each failure
        /// becomes an InstallationProcessErrorMessage instead of an exception. The app entry is
        /// shown as Installing before any download starts, and a version older than the installed
        /// one is rejected.
        /// </summary>
        public override async Task InstallAsync(string? productCode, string? productVersion, string? channel, Dictionary<string, bool>? modules, Dictionary<string, string>? properties, string? exePathToStartOnCompleted, RequiredProduct? requiredProduct, CancellationToken ct)
        {
            channel ??= Settings.DefaultChannel;
            try
            {
                if (productCode is null)
                {
                    // Each recursive call catches its own errors, so one failing product does not
                    // stop the rest of the loop.
                    foreach (var x in _options.Products)
                    {
                        await InstallAsync(x, null, channel, modules, properties, null, requiredProduct, ct);
                    }
                    return;
                }

                _logger.LogInformation($"Mode: {_options.Mode}");
                _logger.LogInformation($"Channel: {channel}");
                _logger.LogInformation($"Product: {productCode}");
                var productRef = await _blobSource.GetProductRefAsync(productCode, productVersion, channel, ct);
                if (productRef == null)
                {
                    throw new InstallerException($"Product \"{productCode}\" had not found");
                }
                // Reuses the existing installed entry if there is one, so a reinstall updates the
                // same row. A new entry is added only after all its fields are set.
                var app = _applicationViewModel.InstalledApps.FirstOrDefault(x => x.ProductCode == productCode) ?? new AppItemModel(productCode);
                app.AppTitle = productRef.Title;
                app.AppVersion = productRef.Version;
                app.Channel = channel;
                app.AppState = AppState.Installing;
                app.AppDescription = productRef.Description;
                app.InstallationDate = DateTime.Now;
                app.Icon = UIHelper.ConvertBase64ToBitmapImage(productRef.IconBase64Encoded);
                if (_applicationViewModel.InstalledApps.All(x => x.ProductCode != productCode))
                {
                    _applicationViewModel.InstalledApps.Add(app);
                }
                await Task.Delay(50);

                _logger.LogInformation($"Installing version: {productRef.Version}");
                var localProduct = _localConfiguration.InstalledProducts?.FirstOrDefault(a => a.Code == productCode);
                if (localProduct != null)
                {
                    _logger.LogInformation($"Installed version: {localProduct.Version}");
                    var productRefVersion = new Version(productRef.Version);
                    var localProductVersion = new Version(localProduct.Version);
                    // Only a downgrade is rejected here. Reinstalling the same version is allowed:
                    // ref 1.3.0 with local 1.3.0 passes, while ref 1.2.0 with local 1.3.0 throws.
                    // UpdateAsync instead returns quietly on equal versions.
                    if (productRefVersion < localProductVersion)
                    {
                        throw new InstallerException($"Version \"{productRefVersion}\" must be greater than \"{localProductVersion}\"");
                    }
                }
                // Installing the installer UI also installs or refreshes the InstallerSelfUpdater
                // product from the same channel first. UpdateSelfAsync and UninstallSelfAsync
                // later depend on it through CheckSelfUpdaterPersist.
                if (productRef.Guid == Product.InstallerUIGuid)
                {
                    var updaterProductRef = await _blobSource.GetProductRefAsync("InstallerSelfUpdater", null, channel, ct);
                    await InstallProductAsync(updaterProductRef, channel, _localConfiguration.InstalledProducts?.FirstOrDefault(x => x.Code == "InstallerSelfUpdater"), null, null, false, false, ct);
                }

                await InstallProductCore(productCode, productRef, app, localProduct, ProcessType.Install, modules, properties, channel, ct);
            }
            catch (Exception ex)
            {
                // Errors caught here include product not found, downgrade, format-version and
                // cancellation failures. All of them are sent as the exception's message for this
                // product code, and none is rethrown.
                WeakReferenceMessenger.Default.Send(new InstallationProcessErrorMessage()
                {
                    MessageText = ex.Message,
                    ProductCode = productCode!,
                });
            }
        }

        /// <summary>
        /// Shared tail of InstallAsync and UpdateAsync. It checks the manifest format version and
        /// cancellation, tags the progress reporter with the process type, and runs the base
        /// InstallProductAsync. It then reads the stored record again to set the app's start file.
        /// Last, it rebuilds the lists through ViewAllAsync.
        /// </summary>
        private async Task InstallProductCore(string productCode, ProductRef productRef, AppItemModel app, LocalConfiguration.Product? localProduct, ProcessType processType, Dictionary<string, bool>? modules, Dictionary<string, string>? properties, string channel, CancellationToken ct)
        {
            InstallerVersion.Validate(productRef.FormatVersion);
            ct.ThrowIfCancellationRequested();

            // The resolved progress service is cast to ProductHandlerUIProgress, so the process
            // type it shows matches this operation. The cast needs that type to be the registered
            // implementation.
            var progress = _serviceProvider.GetService<IProductHandlerProgress>();
            ((ProductHandlerUIProgress)progress).ProcessType = processType;

            await InstallProductAsync(productRef, channel, localProduct, modules, properties, false, false, ct);

            // The local record is looked up again after installing, so the manifest used below is
            // the one just written for the new version and not the localProduct passed in.
            localProduct = _localConfiguration.InstalledProducts?.FirstOrDefault(a => a.Code == productCode);
            var product = JsonProductSerializer.Deserialize(localProduct.Manifest);

            // UpdateAsync may pass a null app when the product has no installed entry. In that
            // case only the lookup and the list refresh below take effect.
            if (app != null)
            {
                // A start file is set only when the manifest has an entrypoint and marks it
                // public. Its placeholders are resolved by ProductHandler.InterpolateString.
                app.StartFile = !string.IsNullOrEmpty(product.ProductEntrypoint) && product.IsPublicProductEntrypoint ? ProductHandler.InterpolateString(null, product, new HandlerOptions(), product.ProductEntrypoint) : null;
                app.StartFileArguments = product.ProductEntrypointArguments;
            }

            await ViewAllAsync(channel, ct);
        }

        /// <summary>
        /// Builds an offline package for a product from the cloud source. It runs the
        /// ProductMakeOffline handler, writes the manifest to the offline source, and replaces that
        /// code's entry in the offline ref list. The row shows Downloading while this runs, and on
        /// cancellation it goes back to its earlier state.
        /// </summary>
        public override async Task MakeOfflineAsync(string productCode, string? productVersion, string? channel, CancellationToken ct)
        {
            var offlineSource = _serviceProvider.GetRequiredService<OfflineBlobSource>();
            var cloudSource = _serviceProvider.GetRequiredService<CloudBlobSource>();

            _logger.LogInformation($"Mode: {_options.Mode}");
            _logger.LogInformation($"Channel: {channel}");
            _logger.LogInformation($"Product: {productCode}");

            var previousAppState = AppState.Available;
            AppItemModel? app = null;
            try
            {
                WeakReferenceMessenger.Default.Send(new ShowWaitPopupMessage()
                {
                    Header = "Prepare download...",
                });
                var productRef = await cloudSource.GetProductRefAsync(productCode, productVersion, channel, ct);
                if (productRef == null)
                {
                    WeakReferenceMessenger.Default.Send(new ShowInfoPopupMessage()
                    {
                        MessageText = $"Product \"{productCode}\" had not found",
                        InfoPopupType = InfoPopupType.Error,
                    });
                    return;
                }

                // When no version is requested, a stored offline copy newer than the cloud ref
                // stops the operation with the same error popup. A missing offline ref counts as
                // 0.0.0. Offline 2.0.0 against cloud 1.9.0 stops; equal versions go on and rebuild
                // the package.
                if (productVersion == null && new Version((await offlineSource.GetProductRefAsync(productCode, productVersion, null, ct))?.Version ?? "0.0.0") > new Version(productRef.Version))
                {
                    WeakReferenceMessenger.Default.Send(new ShowInfoPopupMessage()
                    {
                        MessageText = $"Product \"{productCode}\" had not found",
                        InfoPopupType = InfoPopupType.Error,
                    });
                    return;
                }

                var product = await cloudSource.GetProductAsync(productRef, ct);
                var handlerOptions = new HandlerOptions() { BlobSource = _blobSource };
                var handler = new ProductMakeOffline(_serviceProvider, _serviceProvider.GetRequiredService<ILogger<ProductMakeOffline>>(), product, handlerOptions);
                handler.Progress = _serviceProvider.GetService<IProductHandlerProgress>();
                ((ProductHandlerUIProgress)handler.Progress).ProcessType = ProcessType.MakeOffline;

                // Looks in the available list first, then the installed list, so both installed
                // and not-installed products can be packaged.
                app = _applicationViewModel.AvailableApps.FirstOrDefault(x => x.ProductCode == productCode);
                if (app == null)
                {
                    app = _applicationViewModel.InstalledApps.FirstOrDefault(x => x.ProductCode == productCode);
                    if (app == null)
                    {
                        WeakReferenceMessenger.Default.Send(new ShowInfoPopupMessage()
                        {
                            MessageText = $"Product \"{productCode}\" had not found",
                            InfoPopupType = InfoPopupType.Error,
                        });
                        return;
                    }
                }
                // The earlier state is kept so the cancellation handler can restore the row.
                previousAppState = app.AppState;
                app.AppState = AppState.Downloading;

                // The wait popup is closed before the long-running handler starts, so progress
                // comes from the handler's progress reporter.
                WeakReferenceMessenger.Default.Send(new CloseWaitPopupMessage());

                await handler.ExecuteAsync(ct);

                await offlineSource.SetProductAsync(product, ct);

                var productRefs = await offlineSource.GetProductRefsAsync(ct);
                // Removes every ref with this code before adding the cloud ref, so the list ends
                // with one entry for the product.
                productRefs.RemoveAll(a => a.Code == productCode);
                productRefs.Add(productRef);
                await offlineSource.SetProductRefsAsync(productRefs, ct);

                WeakReferenceMessenger.Default.Send(new ShowMessagePopupMessage()
                {
                    Caption = $"Prepare offline install",
                    MessageText=$"Prepare offline install \"{productCode}\" successfully end. Do you want to open the folder?",
                    MessagePopupButtons = DownloadFinalizerButtons,
                });
                app.AppDescription = product.Description;
                // Refreshes with the default channel, not with the channel argument used for the
                // lookup.
                await ViewAllAsync(Settings.DefaultChannel, ct);
            }
            catch (OperationCanceledException ex)
            {
                // If the row was already marked Downloading, cancellation only restores its
                // earlier state and sends no error. Before that point, the wait popup may still be
                // open, so it is closed and an error is sent.
                if (app != null)
                {
                    app.AppState = previousAppState;
                }
                else
                {
                    WeakReferenceMessenger.Default.Send(new CloseWaitPopupMessage());
                    WeakReferenceMessenger.Default.Send(new InstallationProcessErrorMessage()
                    {
                        MessageText = ex.Message,
                        ProductCode = productCode,
                    });
                }
            }
            catch (Exception ex)
            {
                // In all other failures the row keeps whatever state it had reached, while the
                // popup is closed and the error is reported.
                WeakReferenceMessenger.Default.Send(new CloseWaitPopupMessage());
                WeakReferenceMessenger.Default.Send(new InstallationProcessErrorMessage()
                {
                    MessageText = ex.Message,
                    ProductCode = productCode,
                });
            }
        }

        /// <summary>
        /// Each read builds a new collection with two buttons: "Open folder" and "Cancel". Both
        /// hide the "MessagePopup" window, and only the first also sends OpenDownloadFolderMessage.
        /// Brushes come from application resources; a key that cannot be found gives a null brush.
        /// </summary>
        public ObservableCollection<MessagePopupControl.MessagePopupButton> DownloadFinalizerButtons
        {
            get
            {
                var buttons = new List<MessagePopupControl.MessagePopupButton>();
                buttons.Add(new MessagePopupControl.MessagePopupButton()
                {
                    ButtonText = "Open folder",
                    ButtonForegroundBrush = Brushes.White,
                    ButtonBackgroundBrush = Application.Current.TryFindResource("StateNegative") as Brush,
                    ButtonBorderBrush = Application.Current.TryFindResource("StateNegative") as Brush,
                    ButtonAction = () =>
                    {
                        TogglePopupWindow.Hide("MessagePopup");
                        WeakReferenceMessenger.Default.Send(new OpenDownloadFolderMessage());
                    },
                });
                buttons.Add(new MessagePopupControl.MessagePopupButton()
                {
                    ButtonText = "Cancel",
                    ButtonForegroundBrush = Application.Current.TryFindResource("TextIconsBackgroundPrimary") as Brush,
                    ButtonBackgroundBrush = Application.Current.TryFindResource("LightControlsSolidPrimary") as Brush,
                    ButtonBorderBrush = Application.Current.TryFindResource("LightStrokesSecondary") as Brush,
                    ButtonAction = () =>
                    {
                        TogglePopupWindow.Hide("MessagePopup");
                    },
                });
                return new ObservableCollection<MessagePopupControl.MessagePopupButton>(buttons);
            }
        }

        /// <summary>
        /// Works out the offline-package state shown for a product. Non-portable mode always
        /// returns DownloadBlocked. If there is no offline ref, the result is IncorrectOrNotExists.
        /// A cloud version newer than the offline one gives Outdated before any blob is checked.
        /// After that, all blobs must validate for Correct.
        /// </summary>
        private async Task<AppOfflineInstallerState> CheckOfflineInstallerStateAsync(OfflineBlobSource offlineSource, CloudBlobSource cloudSource, Product? product, ProductRef? cloudProductRef, ProductRef? offlineProductRef, CancellationToken ct)
        {
            if (!_applicationViewModel.IsPortable)
            {
                return AppOfflineInstallerState.DownloadBlocked;
            }

            // Callers that pass no manifest get one from the cloud ref first, then the offline
            // ref. If neither ref exists, there is nothing to check.
            if (product == null)
            {
                if (cloudProductRef != null)
                {
                    product = await cloudSource.GetProductAsync(cloudProductRef, ct);
                }
                else if (offlineProductRef != null)
                {
                    product = await offlineSource.GetProductAsync(offlineProductRef, ct);
                }
                else
                {
                    return AppOfflineInstallerState.IncorrectOrNotExists;
                }
            }

            var cloudVersion = cloudProductRef?.Version;
            var offlineVersion = offlineProductRef?.Version;
            if (offlineVersion != null)
            {
                // For example, cloud 1.5.0 against offline 1.4.0 returns Outdated. Equal versions
                // go on to blob validation.
                if (cloudVersion != null && new Version(cloudVersion) > new Version(offlineVersion))
                {
                    return AppOfflineInstallerState.Outdated;
                }
                foreach (var blobItem in product.Blobs)
                {
                    // The first blob that fails validation ends the check, so the rest are not
                    // examined.
                    var isValid = offlineSource.ValidateBlob(product, blobItem.Key, blobItem.Value);
                    if (!isValid)
                    {
                        return AppOfflineInstallerState.IncorrectOrNotExists;
                    }
                }
                return AppOfflineInstallerState.Correct;
            }
            return AppOfflineInstallerState.IncorrectOrNotExists;
        }


        /// <summary>
        /// Uninstalls the installer itself through the updater's Installer.exe, started by cmd.exe
        /// in the updater's folder. If the updater is missing, CheckSelfUpdaterPersist has already
        /// sent the error, and the method just returns.
        /// </summary>
        protected async Task UninstallSelfAsync(CancellationToken cancellationToken)
        {
            var path = CheckSelfUpdaterPersist();
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            using var p = new Process()
            {
                StartInfo =
                {
                    FileName = $"cmd.exe",
                    WorkingDirectory = Path.GetDirectoryName(path),
                    Arguments = "/C Installer.exe uninstall InstallerUI",
                    CreateNoWindow = false,
                    UseShellExecute = true,
                },
                EnableRaisingEvents = true
            };
            // StopApplication only requests shutdown, so Start on the next line still runs.
            // Disposing the Process object when the method ends does not end the started process.
            _applicationLifetime.StopApplication();
            p.Start();
        }

        /// <summary>
        /// Uninstalls one product, or each configured product when productCode is null. If the
        /// product's processes must be closed, the user is asked through a request message, and the
        /// reply decides whether to kill them or report an error.
        /// </summary>
        public override async Task UninstallAsync(string? productCode, bool isServiceMode, CancellationToken ct)
        {
            if (productCode is null)
            {
                // This loop goes over _options.Products, not the installed list. A code that is
                // configured but not installed throws below and ends the loop.
                foreach (var x in _options.Products)
                {
                    await UninstallAsync(x, isServiceMode, ct);
                }
                return;
            }

            _logger.LogInformation($"Mode: {_options.Mode}");
            _logger.LogInformation($"Product: {productCode}");

            var productInstalled = _localConfiguration.InstalledProducts?.FirstOrDefault(a => a.Code == productCode);
            if (productInstalled == null)
            {
                // This throw comes before the try block, so it reaches the caller instead of
                // becoming an error message.
                throw new InstallerException($"Product \"{productCode}\" had not installed");
            }

            _logger.LogInformation($"Installed version: {productInstalled.Version}");
            var product = JsonProductSerializer.Deserialize(productInstalled.Manifest);

            var handlerOptions = new HandlerOptions();

            // The uninstaller gets the properties and module switches stored at install time, so
            // it runs with the same settings the product was installed with.
            if (productInstalled.Properties != null)
            {
                foreach (var x in productInstalled.Properties)
                {
                    handlerOptions.Properties[x.Key] = x.Value;
                }
            }

            if (productInstalled.Modules != null)
            {
                handlerOptions.Modules ??= new List<HandlerOptionsModule>();
                foreach (var x in productInstalled.Modules)
                {
                    handlerOptions.Modules.Add(new HandlerOptionsModule { ModuleCode = x.Key, IsEnabled = x.Value });
                }
            }

            var handler = new ProductUninstaller(_serviceProvider, _serviceProvider.GetRequiredService<ILogger<ProductUninstaller>>(), _serviceProvider.GetRequiredService<ICurrentUser>(), product, handlerOptions, _localConfiguration, _serviceProvider.GetService<InstallerDiagnostics<ProductUninstaller>>());
            handler.Progress = _serviceProvider.GetService<IProductHandlerProgress>();

            try
            {
                // The running processes of the product are checked before the handler runs. The
                // PromptProductClosingException handler below deals with the case where they must
                // be closed.
                CheckProcessesRunning(product, "uninstalling");
                ((ProductHandlerUIProgress)handler.Progress).ProcessType = ProcessType.Uninstall;

                // First throws if the product has no installed row. The general catch then turns
                // that into an error message.
                var app = _applicationViewModel.InstalledApps.First(x => x.ProductCode == productCode);
                app.AppState = AppState.Installing;

                await handler.ExecuteAsync(ct);

                // The view-model row and the local record are removed only after the handler
                // succeeds. The change is then saved.
                _applicationViewModel.InstalledApps.Remove(app);
                _localConfiguration.InstalledProducts.Remove(productInstalled);
                _localConfiguration.StoreLocalConfiguration();

                await ViewAllAsync(Settings.DefaultChannel, ct);
            }
            catch (PromptProductClosingException ex)
            {
                // The closing prompt is a request message. Its bool reply is read through the
                // toolkit's implicit conversion in the if below.
                var res = WeakReferenceMessenger.Default.Send(new InstallationPromptAppClosingMessage()
                {
                    ProductCode = productCode!,
                });
                // Polls every 50 ms with no timeout, waiting until some recipient has replied.
                while (!res.HasReceivedResponse)
                {
                    await Task.Delay(50);
                }
                if (res)
                {
                    // When the user agrees to close the installer itself, uninstalling is handed
                    // to the external updater, because this process is the one to be closed.
                    if (productCode == "InstallerUI")
                    {
                        await UninstallSelfAsync(ct);
                        return;
                    }
                    // After the processes are killed, only InstallationAppClosedMessage is sent;
                    // this method does not run the uninstall again.
                    KillProcesses(product);
                    WeakReferenceMessenger.Default.Send(new InstallationAppClosedMessage()
                    {
                        ProductCode = productCode!,
                    });
                }
                else
                {
                    WeakReferenceMessenger.Default.Send(new InstallationProcessErrorMessage()
                    {
                        MessageText = ex.Message,
                        ProductCode = productCode!,
                    });
                    return;
                }
            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new InstallationProcessErrorMessage()
                {
                    MessageText = ex.Message,
                    ProductCode = productCode!,
                });
                return;
            }
        }

        /// <summary>
        /// Updates one product, or each installed product when productCode is null. It installs
        /// only when the source has a strictly newer version. An InstallerUI update in service mode
        /// goes to the external updater. The process-closing prompt and errors are reported by
        /// message, as in UninstallAsync.
        /// </summary>
        public override async Task UpdateAsync(string? productCode, string? productVersion, string? channel, bool isServiceMode, string? exePathToStartOnCompleted, bool prepareUpdate, bool noDownload, CancellationToken ct)
        {
            ProductRef? productRef = null;
            try
            {
                if (productCode is null)
                {
                    // With nothing installed, there is nothing to update. Each recursive call
                    // catches its own errors, so the loop goes on past a failing product.
                    if (_localConfiguration.InstalledProducts is null) 
                    {
                        return;
                    }
                    foreach (var x in _localConfiguration.InstalledProducts)
                    {
                        await UpdateAsync(x.Code, null, channel, isServiceMode, null, prepareUpdate, noDownload, ct);
                    }
                    return;
                }

                _logger.LogInformation($"Mode: {_options.Mode}");
                var localProduct = _localConfiguration.InstalledProducts?.FirstOrDefault(a => a.Code == productCode);

                // An explicit channel wins. Otherwise the default channel is used, unless it is
                // empty; then the product's stored channel is used. With an empty default and a
                // stored channel "beta", "beta" is used.
                channel ??= string.IsNullOrEmpty(Settings.DefaultChannel) ? localProduct?.Channel : Settings.DefaultChannel;
                _logger.LogInformation($"Channel: {channel}");
                _logger.LogInformation($"Product: {productCode}");
                productRef = await _blobSource.GetProductRefAsync(productCode, productVersion, channel, ct);
                if (productRef == null)
                {
                    throw new InstallerException($"Product \"{productCode}\" had not found");
                }

                InstallerVersion.Validate(productRef.FormatVersion);
                _logger.LogInformation($"Installing version: {productRef.Version}");
                _logger.LogTrace($"UpdateAsync \"{productCode}\" [{localProduct?.Version ?? "---"}] => [{productRef.Version}]");
                if (localProduct != null)
                {
                    _logger.LogInformation($"Installed version: {localProduct.Version}");
                    var productRefVersion = new Version(productRef.Version);
                    var localProductVersion = new Version(localProduct.Version);
                    // Equal or older versions end the call quietly. For example, ref 1.3.0 against
                    // installed 1.3.0 does nothing, while 1.4.0 goes on.
                    if (productRefVersion <= localProductVersion)
                    {
                        return;
                    }
                }

                // Outside service mode, an InstallerUI update falls through and is installed in
                // process like any other product.
                if (productRef.Guid == Product.InstallerUIGuid && isServiceMode)
                {
                    await UpdateSelfAsync(channel, ct);
                    return;
                }
            
                // The row may not exist, for example for a product that is installed but not
                // listed yet. InstallProductCore accepts the resulting null.
                var app = _applicationViewModel.InstalledApps.FirstOrDefault(x => x.ProductCode == productCode);
                if (app != null)
                {
                    app.AppState = AppState.Installing;
                }
                await Task.Delay(50);

                await InstallProductCore(productCode, productRef, app, localProduct, ProcessType.Update, null, null, channel, ct);
            }
            catch (PromptProductClosingException ex)
            {
                var res = WeakReferenceMessenger.Default.Send(new InstallationPromptAppClosingMessage()
                {
                    ProductCode = productCode!,
                });
                while (!res.HasReceivedResponse)
                {
                    await Task.Delay(50);
                }
                if (res)
                {
                    // productRef was set before the exception, so the manifest can be fetched to
                    // find the processes to kill. The update is not retried here.
                    var product = await _blobSource.GetProductAsync(productRef, ct);
                    KillProcesses(product);
                    WeakReferenceMessenger.Default.Send(new InstallationAppClosedMessage()
                    {
                        ProductCode = productCode!,
                    });
                }
                else
                {
                    WeakReferenceMessenger.Default.Send(new InstallationProcessErrorMessage()
                    {
                        MessageText = ex.Message,
                        ProductCode = productCode!,
                    });
                }
            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new InstallationProcessErrorMessage()
                {
                    MessageText = ex.Message,
                    ProductCode = productCode!,
                });
            }
        }

        /// <summary>
        /// After the base self-update, starts the updater's Installer.exe with "update
        /// InstallerUI", the channel and an --onCompleted value. That value is the installer UI's
        /// own resolved entrypoint followed by its arguments, or by "--channel" and the channel if
        /// the manifest has no arguments. The updater is started before the host is stopped.
        /// </summary>
        protected override async Task UpdateSelfAsync(string channel, CancellationToken ct)
        {
            await base.UpdateSelfAsync(channel, ct);
            var path = CheckSelfUpdaterPersist();
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            var localProductInstaller = _localConfiguration.InstalledProducts?.FirstOrDefault(a => a.Code == "InstallerUI");
            var productInstaller = JsonProductSerializer.Deserialize(localProductInstaller.Manifest);
            // With a single argument, Path.Combine returns the interpolated path unchanged.
            var productInstallerPath = Path.Combine(ProductHandler.InterpolateString(null, productInstaller, new HandlerOptions(), productInstaller.ProductEntrypoint));
            var onCompletedArg = string.IsNullOrEmpty(productInstaller.ProductEntrypointArguments) ? $"--channel {channel}" : productInstaller.ProductEntrypointArguments;
            using var p = new Process()
            {
                StartInfo =
                {
                    FileName = Path.Combine(Path.GetDirectoryName(path) ?? string.Empty, "Installer.exe"),
                    WorkingDirectory = Path.GetDirectoryName(path),
                    ArgumentList = { "update", "InstallerUI", "--channel", channel ?? string.Empty, "--onCompleted", $"{productInstallerPath} {onCompletedArg}" },
                    CreateNoWindow = false,
                    UseShellExecute = true,
                },
                EnableRaisingEvents = true
            };
            p.Start();
            _applicationLifetime.StopApplication();
        }

        /// <summary>
        /// Returns the resolved path of the updater's entrypoint. Null is returned in two cases:
        /// there is no InstallerSelfUpdater record, or its executable file does not exist. In both
        /// cases an InstallationProcessErrorMessage for InstallerUI has already been sent, so
        /// callers just stop.
        /// </summary>
        private string CheckSelfUpdaterPersist()
        {
            var localProductUpdater = _localConfiguration.InstalledProducts?.FirstOrDefault(a => a.Code == "InstallerSelfUpdater");
            if (localProductUpdater == null)
            {
                WeakReferenceMessenger.Default.Send(new InstallationProcessErrorMessage()
                {
                    MessageText = $"Self-Updater cannot be found. Your installation may be corrupted, please uninstall Cloud Installer and install it again.",
                    ProductCode = "InstallerUI",
                });
                return null;
            }
            var productUpdater = JsonProductSerializer.Deserialize(localProductUpdater.Manifest);
            var productUpdaterPath = Path.Combine(ProductHandler.InterpolateString(null, productUpdater, new HandlerOptions(), productUpdater.ProductEntrypoint));
            if (!System.IO.File.Exists(productUpdaterPath))
            {
                WeakReferenceMessenger.Default.Send(new InstallationProcessErrorMessage()
                {
                    MessageText = $"Self-Updater executable cannot be found. Your installation may be corrupted, please uninstall Cloud Installer and install it again.",
                    ProductCode = "InstallerUI",
                });
                return null;
            }
            return productUpdaterPath;
        }

        /// <summary>
        /// Loads one product's manifest, stored record and icon into that product's installer flow.
        /// An empty code falls back to rebuilding the full lists.
        /// </summary>
        public override async Task ViewAsync(string productCode, string? productVersion, string? channel, CancellationToken ct)
        {
            channel ??= Settings.DefaultChannel;
            if (string.IsNullOrEmpty(productCode))
            {
                await ViewAllAsync(channel, ct);
                return;
            }
            var productRef = await _blobSource.GetProductRefAsync(productCode, productVersion, channel, ct);
            if (productRef == null)
            {
                // A missing product is reported through the settings error message and not by
                // throwing.
                WeakReferenceMessenger.Default.Send(new InstallationSettingsErrorMessage()
                {
                    MessageText = "Product cannot be found at given channel",
                });
                return;
            }
            InstallerVersion.Validate(productRef.FormatVersion);
            var local = _localConfiguration?.InstalledProducts?.FirstOrDefault(a => a.Code == productCode);
            var product = await _blobSource.GetProductAsync(productRef, ct);
            var flow = _context.GetInstallerFlowForProduct(productCode);
            flow.Product = product;
            flow.LocalProduct = local;
            flow.Icon = UIHelper.ConvertBase64ToBitmapImage(productRef.IconBase64Encoded);
            // Success is signalled with the same message type carrying empty text.
            WeakReferenceMessenger.Default.Send(new InstallationSettingsErrorMessage()
            {
                MessageText = string.Empty,
            });
        }

        /// <summary>
        /// Rebuilds both app lists. Candidate codes come from installed records, then configured
        /// codes, then offline refs, and the first source to add a code keeps it. Each candidate
        /// gets its cloud and offline refs. Installed codes go to InstalledApps; others with at
        /// least one ref go to AvailableApps.
        /// </summary>
        public override async Task ViewAllAsync(string channel, CancellationToken ct)
        {
            var offlineSource = _serviceProvider.GetRequiredService<OfflineBlobSource>();
            var cloudSource = _serviceProvider.GetRequiredService<CloudBlobSource>();
            var products = _options.Products?.ToList() ?? new List<string>();
            var localProducts = _localConfiguration?.InstalledProducts?.ToList() ?? new List<LocalConfiguration.Product>();
            var items = new Dictionary<string, (ProductRef? CloudProductRef, ProductRef? OfflineProductRef, LocalConfiguration.Product? LocalProduct, BitmapImage Icon)>();

            // A code already present is skipped, so an installed product keeps its local record
            // even if it is also configured or offline. Lookup failures are swallowed and give a
            // null ref. The offline source is queried with no channel.
            Func<string, LocalConfiguration.Product?, Task> addItem = async (code, local) =>
            {
                if (items.ContainsKey(code))
                {
                    return;
                }
                ProductRef? cloudProductRef = null;
                try
                {
                    cloudProductRef = await cloudSource.GetProductRefAsync(code, null, channel, ct);
                }
                catch
                {
                }
                ProductRef? offlineProductRef = null;
                try
                {
                    offlineProductRef = await offlineSource.GetProductRefAsync(code, null, null, ct);
                }
                catch
                {
                }
                // The icon comes from the cloud ref if there is one, otherwise from the offline
                // ref.
                items.Add(code, (cloudProductRef, offlineProductRef, local, UIHelper.ConvertBase64ToBitmapImage(cloudProductRef?.IconBase64Encoded ?? offlineProductRef?.IconBase64Encoded)));
            };

            // The loops await addItem one call at a time, so the dictionary is never written by
            // two calls at once.
            foreach (var l in localProducts)
            {
                await addItem(l.Code, l);
            }

            foreach (var p in products)
            {
                await addItem(p, null);
            }

            foreach (var offlineProduct in (await offlineSource.GetProductRefsAsync(ct)))
            {
                await addItem(offlineProduct.Code, null);
            }

            // Both lists are cleared and refilled with new AppItemModel objects, so rows held from
            // before this call are no longer in the collections.
            _applicationViewModel.InstalledApps.Clear();
            _applicationViewModel.AvailableApps.Clear();
            foreach (var (productCode, (cloudProductRef, offlineProductRef, local, icon)) in items)
            {
                // The self-updater is never shown as an app.
                if (productCode == "InstallerSelfUpdater") continue; 

                if (local != null)
                {
                    var localProduct = JsonProductSerializer.Deserialize(local.Manifest);
                    // The latest known version is the cloud ref, else the offline ref, else the
                    // stored record. Cloud 1.3.0 against a manifest version of 1.2.0 gives
                    // UpdateAvailable. With no refs at all, the stored version is compared and the
                    // row normally shows Installed.
                    var productRefVersion = new Version(cloudProductRef?.Version ?? offlineProductRef?.Version ?? local.Version);
                    var localProductVersion = new Version(localProduct.Version);
                    _applicationViewModel.InstalledApps.Add(new AppItemModel(productCode)
                    {
                        AppTitle = localProduct.Title,
                        AppVersion = localProduct.Version,
                        Icon = icon,
                        AvailableAppVersion = cloudProductRef?.Version ?? offlineProductRef?.Version,
                        AppDescription = localProduct.Description,
                        Channel = local.Channel,
                        AppState = productRefVersion > localProductVersion ? AppState.UpdateAvailable : AppState.Installed,
                        AppOfflineInstallerState = await CheckOfflineInstallerStateAsync(offlineSource, cloudSource, localProduct, cloudProductRef, offlineProductRef, ct),
                        InstallationDate = DateTime.Parse(local.Installed),
                        StartFile = !string.IsNullOrEmpty(localProduct.ProductEntrypoint) && localProduct.IsPublicProductEntrypoint ? ProductHandler.InterpolateString(null, localProduct, new HandlerOptions(), localProduct.ProductEntrypoint) : null,
                        StartFileArguments = localProduct.ProductEntrypointArguments,
                    });
                }
                else if ((cloudProductRef ?? offlineProductRef) != null)
                {
                    _applicationViewModel.AvailableApps.Add(new AppItemModel(productCode)
                    {
                        AppTitle = cloudProductRef?.Title ?? offlineProductRef?.Title,
                        AppVersion = cloudProductRef?.Version ?? offlineProductRef?.Version,
                        AppDescription = cloudProductRef?.Description ?? offlineProductRef?.Description,
                        AppOfflineInstallerState = await CheckOfflineInstallerStateAsync(offlineSource, cloudSource, null, cloudProductRef, offlineProductRef, ct),
                        Icon = icon,
                    });
                }
            }
        }

        /// <summary>
        /// Checks every stored offline package. It throws InstallerException for the first product
        /// with a blob that fails validation, and unlike the other operations it does not turn this
        /// into a message.
        /// </summary>
        public override async Task VerifyAsync(CancellationToken ct)
        {
            var offlineSource = _serviceProvider.GetRequiredService<OfflineBlobSource>();
            foreach (var productRef in await offlineSource.GetProductRefsAsync(ct))
            {
                var product = await offlineSource.GetProductAsync(productRef, ct);
                if (product.Blobs.Any(x => !offlineSource.ValidateBlob(product, x.Key, x.Value)))
                {
                    throw new InstallerException($"Offline installer \"{productRef.Code}\" corrupted. Run \"Make offline installer\" again");
                }
            }
        }

        /// <summary>
        /// Only writes each feed's code and URI to the log; it does no other work and completes
        /// synchronously.
        /// </summary>
        public override Task FeedViewAsync(CancellationToken cancellationToken)
        {
            foreach (var feed in GetFeeds())
            {
                _logger.LogInformation($"Feed: {feed.Code} | {feed.Uri}");
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns 1 as soon as any matching installed product has a newer version on its own
        /// stored channel, and 0 otherwise. A null code checks all installed products. A missing
        /// ref counts as no update, and lookup or version-parse errors reach the caller.
        /// </summary>
        public override async Task<int> CheckForUpdatesAsync(string productCode, CancellationToken ct)
        {
            var localProducts = _localConfiguration.InstalledProducts?.Where(x => productCode == null || x.Code == productCode).ToList() ?? new List<LocalConfiguration.Product>();
            foreach (var local in localProducts)
            {
                var productRef = await _blobSource.GetProductRefAsync(local.Code, null, local.Channel, ct);
                if (productRef != null && new Version(productRef.Version) > new Version(local.Version))
                {
                    return 1;
                }
            }
            return 0;
        }
    }
}
