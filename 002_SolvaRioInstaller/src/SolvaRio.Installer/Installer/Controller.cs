/*
 * Implements the installer's console commands on top of the base installer controller: viewing
 * products, installing, updating, uninstalling, building and verifying an offline copy, listing
 * feeds and checking for updates. Most commands accept a null product code and then call
 * themselves once per code taken from the configured products, the installed products, or their
 * union with offline products. Product references come from the inherited blob source or, for
 * offline work, from OfflineBlobSource and CloudBlobSource resolved from the service provider.
 * Versions are compared as System.Version, so 1.10 ranks above 1.9, and the local configuration
 * supplies installed versions, channels, modules and properties.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolvaRio.Extensions;
using SolvaRio.Installer.Model;
using File = System.IO.File;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

#nullable enable

namespace SolvaRio.Installer
{
    public class Controller : BaseInstallerController
    {
        private readonly IOptions<CloudBlobSourceOptions> _cloudBlobSourceOptions;
        /// <summary>
        /// Logger, service provider, controller options and local configuration go to the base
        /// class; the commands below read the inherited fields _options, _blobSource,
        /// _localConfiguration, _serviceProvider and _logger.
        /// </summary>
        public Controller(
            ILogger<Controller> logger,
            IServiceProvider serviceProvider,
            IOptions<ControllerOptions> options,
            IOptions<CloudBlobSourceOptions> cloudBlobSourceOptions,
            IOptionsSnapshot<LocalConfiguration> localConfigurationOptions)
            : base(logger, serviceProvider, options, localConfigurationOptions)
        {
            _cloudBlobSourceOptions = cloudBlobSourceOptions;
        }

        #region IController

        /// <summary>
        /// Prints mode, channel, available and local versions, the manifest's modules and
        /// properties, and the locally saved module and property choices for one product; an empty
        /// code switches to the ViewAllAsync summary table.
        /// </summary>
        public override async Task ViewAsync(
            string productCode,
            string? productVersion,
            string? channel,
            CancellationToken ct)
        {
            // A missing channel defaults to "primary" for both the summary table and the
            // single-product lookup.
            if(channel == null) channel = "primary";

            if (string.IsNullOrEmpty(productCode))
            {
                await ViewAllAsync(channel, ct);
                return;
            }

            Console.WriteLine($"Mode: {_options.Mode}");
            Console.WriteLine($"Channel: {channel}");

            // Resolves the requested version, or the channel's current one when productVersion is
            // null; a null result means the product is unknown to the source.
            var productRef = await _blobSource.GetProductRefAsync(productCode, productVersion, channel, ct);
            if (productRef == null) throw new InstallerException($"The Product \"{productCode}\" could not be found");
            // The format version is checked before the manifest is fetched, so an incompatible
            // package fails here rather than while reading its contents.
            InstallerVersion.Validate(productRef.FormatVersion);

            // Null-conditional access copes with a missing configuration or installed list;
            // localProduct is then null and the local lines print ---.
            var localProduct = _localConfiguration?.InstalledProducts?
                .Where(a => a.Code == productCode).FirstOrDefault();

            Console.WriteLine($"Product: {productCode}");
            Console.WriteLine($"Available: {productRef?.Version ?? "---"}");
            Console.WriteLine($"Local Installed: {localProduct?.Version ?? "---"}");
            Console.WriteLine($"Installed: {localProduct?.Installed ?? "---"}");
            Console.WriteLine($"Installed from channel: {localProduct?.Channel ?? "---"}");

            var product = await _blobSource.GetProductAsync(productRef, ct);

            Console.WriteLine($"Modules:");
            foreach (var module in product.Modules)
            {
                // Legend: + enabled, * required, X forbidden, - any other status.
                var prefix = module.Status switch
                {
                    ModuleStatus.Enabled => "+",
                    ModuleStatus.Required => "*",
                    ModuleStatus.Forbidden => "X",
                    _ => "-",
                };
                Console.WriteLine($"  {prefix}{module.Code}");
            }

            Console.WriteLine($"Product properties:");
            foreach (var p in product.Properties)
                Console.WriteLine($"  {p.Key}={p.Value}");

            if (localProduct != null)
            {
                Console.WriteLine($"Installed Modules configuration:");
                // A missing dictionary counts as zero entries, so it prints the same empty-list
                // marker as an empty one.
                if ((localProduct.Modules?.Count() ?? 0) == 0)
                    Console.WriteLine($"  --empty list--");
                else foreach (var module in localProduct!.Modules!)
                    {
                        // Saved module choices are booleans: true prints +code, false prints
                        // -code.
                        Console.WriteLine($"  {(module.Value ? "+" : "-")}{module.Key}");
                    }

                Console.WriteLine($"Installed properties configuration:");
                if ((localProduct.Properties?.Count() ?? 0) == 0)
                    Console.WriteLine($"  --empty list--");
                else foreach (var property in localProduct!.Properties!)
                        Console.WriteLine($"  {property.Key}={property.Value}");
            }
        }

        /// <summary>
        /// Shows one row per product code found anywhere (installed locally, listed in the
        /// controller options, or present offline) with its latest cloud version for the channel,
        /// latest offline version, and local version, channel and Installed value.
        /// </summary>
        public override async Task ViewAllAsync(
            string? channel,
            CancellationToken ct)
        {
            // Both sources are queried directly, not through the inherited blob source, so the
            // table compares them side by side.
            var offlineSource = _serviceProvider.GetRequiredService<OfflineBlobSource>();
            var cloudSource = _serviceProvider.GetRequiredService<CloudBlobSource>();

            Console.WriteLine($"Mode: {_options.Mode}");
            Console.WriteLine($"Channel: {channel}");

            var products = _options.Products?.ToList() ?? new List<string>();
            var localProducts = _localConfiguration?.InstalledProducts?.ToList() ?? new List<LocalConfiguration.Product>();
            // Keyed by product code; each value holds the cloud reference, the offline reference
            // and the local record, any of which may be null.
            var items = new Dictionary<string, (ProductRef? cloudProductRef, ProductRef? offlieProductRef, LocalConfiguration.Product? local)>();

            Func<string, LocalConfiguration.Product?, Task> addItem = async (code, local) =>
            {
                // First insertion wins. Local products are added first, so an installed "A" that
                // also appears in Products returns here and keeps its local record.
                if (items.ContainsKey(code)) return;
                ProductRef? cloudProductRef = null;
                // Any lookup failure is swallowed, so an unreachable cloud or a product missing
                // from a source shows --- in that column instead of aborting the table.
                try { cloudProductRef = await cloudSource.GetProductRefAsync(code, null, channel!, ct); } catch { }
                ProductRef? offlieProductRef = null;
                // The offline lookup passes neither channel nor version, taking whatever latest
                // reference the offline source reports.
                try { offlieProductRef = await offlineSource.GetProductRefAsync(code, null, null, ct); } catch { }
                items.Add(code, (cloudProductRef, offlieProductRef, local));
            };
            // Each await completes before the next code is added, so the dictionary is filled
            // sequentially.
            foreach (var localProduct in localProducts) await addItem(localProduct.Code!, localProduct);
            foreach (var product in products) await addItem(product, null);
            foreach (var productRef in await offlineSource.GetProductRefsAsync(ct)) await addItem(productRef.Code!, null);

            Console.WriteLine("Products:");
            // The product column is left-aligned in 30 characters, the version and channel columns
            // right-aligned in 15; the row format below uses the same widths.
            Console.WriteLine($"  {"Product",-30} | {"Cloud",15} | {"Offline",15} | {"Local",15} | {"From channel",15} | {"Installed"}");
            if (items.Count == 0)
                Console.WriteLine($"  --empty list--");
            else foreach (var (productCode, (cloudProductRef, offlieProductRef, local)) in items)
            {
                Console.WriteLine($"  {productCode,-30} | {cloudProductRef?.Version ?? "---",15} | {offlieProductRef?.Version ?? "---",15} | {local?.Version ?? "---",15} | {local?.Channel ?? "---",15} | {local?.Installed ?? "---"}");
            }
        }

        /// <summary>
        /// Installs one product, or with a null code every configured product with the same module
        /// and property choices. Order: resolve the reference, check any required product, validate
        /// the format, refuse downgrades, install the self-updater first when the target is the
        /// installer itself, then install the product.
        /// </summary>
        public override async Task InstallAsync(
            string? productCode,
            string? productVersion,
            string? channel,
            Dictionary<string, bool>? modules,
            Dictionary<string, string>? properties,
            string? exePathToStartOnCompleted,
            RequiredProduct? requiredProduct,
            CancellationToken ct)
        {
            if (channel == null) channel = "primary";

            if (productCode == null)
            {
                // Recursive calls share the channel, modules, properties and requiredProduct but
                // drop exePathToStartOnCompleted.
                foreach (var code in _options.Products!)
                    await InstallAsync(code, null, channel, modules, properties, null, requiredProduct, ct);
                return;
            }

            Console.WriteLine($"Mode: {_options.Mode}");
            Console.WriteLine($"Channel: {channel}");
            Console.WriteLine($"Product: {productCode}");

            try
            {
                // The channel is passed only when no explicit version is requested; with a
                // version, the lookup receives that version and a null channel.
                var productRef = await _blobSource.GetProductRefAsync(productCode, productVersion, productVersion == null ? channel : null, ct);
                if (productRef == null)
                    throw new InstallerException($"The Product \"{productCode}\" could not be found");
                // Without a caller-supplied requirement, the manifest's own RequiredProduct is
                // used if it has one.
                if (requiredProduct == null)
                {
                    var product = await _blobSource.GetProductAsync(productRef, ct);
                    requiredProduct = product?.RequiredProduct ?? requiredProduct;
                }

                if (requiredProduct != null)
                {
                    // Runs before the format check and before any part of this product is
                    // installed.
                    await CheckRequiredProduct(requiredProduct, channel, ct);
                }

                InstallerVersion.Validate(productRef.FormatVersion);

                Console.WriteLine($"Installing version: {productRef.Version}");

                var localProduct = _localConfiguration.InstalledProducts?.FirstOrDefault(a => a.Code == productCode);
                if (localProduct != null)
                {
                    Console.WriteLine($"Installed version: {localProduct.Version}");
                    var newVer = new Version(productRef.Version);
                    var oldVer = new Version(localProduct.Version);
                    // Only strict downgrades are refused: 1.3.0 over 1.4.0 throws, while 1.4.0
                    // over 1.4.0 proceeds; an unparsable version string throws from the Version
                    // constructor.
                    if (newVer < oldVer)
                    {
                        throw new InstallerException($"Version \"{newVer}\" must be greater than \"{oldVer}\"");
                    }
                }

                // When the target is the installer or its UI, the "InstallerSelfUpdater" product
                // from the same channel is installed first, without modules, properties or a local
                // record.
                if (productRef.Guid == Product.InstallerGuid || productRef.Guid == Product.InstallerUIGuid)
                {
                    var selfUpdaterRef = await _blobSource.GetProductRefAsync("InstallerSelfUpdater", null, channel, ct);
                    await InstallProductAsync(selfUpdaterRef!, channel, null, null, null, false, false, ct);
                }
                // The two false arguments occupy the positions where UpdateAsync passes
                // prepareUpdate and noDownload.
                await InstallProductAsync(productRef!, channel, localProduct, modules, properties, false, false, ct);
            }
            catch (DownloadException ex)
            {
                // Download failures get a connection hint on the console and are then passed on to
                // the caller.
                Console.WriteLine("Error while downloading. Please check your internet connection.");
                throw ex;
            }
        }

        /// <summary>
        /// Updates one installed product to the channel's latest version (or productVersion), or
        /// with a null code every installed product. Afterwards, and also when nothing newer
        /// exists, the program named in exePathToStartOnCompleted is started.
        /// </summary>
        public override async Task UpdateAsync(
            string? productCode,
            string? productVersion,
            string? channel,
            bool isServiceMode,
            string? exePathToStartOnCompleted,
            bool prepareUpdate,
            bool noDownload,
            CancellationToken ct)
        {
            if (productCode == null)
            {
                if (_localConfiguration.InstalledProducts == null) return;
                foreach (var installedProduct in _localConfiguration.InstalledProducts)
                    await UpdateAsync(installedProduct.Code, null, channel, isServiceMode, null, prepareUpdate, noDownload, ct);
                return;
            }

            Console.WriteLine($"Mode: {_options.Mode}");

            var localProduct = _localConfiguration.InstalledProducts?.FirstOrDefault(a => a.Code == productCode);
            // Updating requires a local record; its saved channel and version drive the rest of
            // the method.
            if (localProduct == null) throw new InstallerException($"The Product \"{productCode}\" could not be found");
            // Channel fallback: explicit argument, then the channel saved with the installation,
            // then "primary".
            if (channel == null)
                channel = string.IsNullOrEmpty(localProduct.Channel) ? "primary" : localProduct.Channel;
            Console.WriteLine($"Channel: {channel}");
            Console.WriteLine($"Product: {productCode}");

            var productRef = await _blobSource.GetProductRefAsync(productCode, productVersion, channel, ct);
            if (productRef == null) throw new InstallerException($"The Product \"{productCode}\" could not be found");
            InstallerVersion.Validate(productRef.FormatVersion);

            // prepareUpdate only changes the messages here; otherwise it is forwarded to
            // InstallProductAsync together with noDownload.
            if (prepareUpdate)
            {
                Console.WriteLine($"Prepare update for version: {productRef.Version}");
                _logger.LogInformation($"PrepareUpdateAsync \"{productCode}\" [{localProduct?.Version ?? "---"}] => [{productRef.Version}]");
            }
            else
            {
                Console.WriteLine($"Installing version: {productRef.Version}");
                _logger.LogInformation($"UpdateAsync \"{productCode}\" [{localProduct?.Version ?? "---"}] => [{productRef.Version}]");
            }

            if (localProduct != null)
            {
                Console.WriteLine($"Installed version: {localProduct.Version}");
                // Версия на сервере должна быть больше установленной локально
                var newVer = new Version(productRef.Version);
                var oldVer = new Version(localProduct.Version);
                // An equal or older server version ends the update here, yet the requested program
                // still starts; e.g. server 2.1.0 against local 2.1.0 installs nothing.
                if (newVer <= oldVer)
                {
                    EnsureOpenAppAfterUpdate();
                    return;
                }
            }

            // The installer updating itself in service mode hands the work to the separate
            // self-updater process and returns without launching exePathToStartOnCompleted.
            if (productRef.Guid == Product.InstallerGuid && isServiceMode)
            {
                await UpdateSelfAsync(channel, ct);
                return;
            }
            await InstallProductAsync(productRef!, channel, localProduct, null, null, prepareUpdate, noDownload, ct);

            EnsureOpenAppAfterUpdate();

            // Splits the command line on "--": the first part is the executable, and each later
            // part gets "--" back before all are joined with spaces. E.g. "C:\Apps\app.exe -- mode
            // x -- quiet" starts app.exe in C:\Apps with "--mode x --quiet".
            void EnsureOpenAppAfterUpdate()
            {
                if (!string.IsNullOrWhiteSpace(exePathToStartOnCompleted))
                {
                    var parts = exePathToStartOnCompleted.Split("--", StringSplitOptions.TrimEntries);
                    using var process = new Process();
                    process.StartInfo.FileName = parts[0];
                    process.StartInfo.WorkingDirectory = Path.GetDirectoryName(parts[0]);
                    process.StartInfo.CreateNoWindow = false;
                    process.StartInfo.UseShellExecute = true;
                    process.EnableRaisingEvents = true;
                    if (parts.Length > 1)
                    {
                        process.StartInfo.Arguments = string.Join(" ", parts.Skip(1).Select(x => ("--" + x)));
                    }
                    // Disposing the Process object after Start only releases its handle; the
                    // launched program keeps running.
                    process.Start();
                }
            }

        }

        /// <summary>
        /// After the base class's self-update step, requires the InstallerSelfUpdater product in
        /// the local configuration and its executable at a fixed path, starts it hidden with
        /// "update Installer" plus an optional --channel, then waits 60 seconds before returning.
        /// </summary>
        protected override async Task UpdateSelfAsync(string? channel, CancellationToken ct)
        {
            await base.UpdateSelfAsync(channel, ct);

            var productSelfUpdater = _localConfiguration.InstalledProducts?.FirstOrDefault(a => a.Code == "InstallerSelfUpdater");

            if (productSelfUpdater == null)
            {
                var message = $"Self-Updater cannot be found. " +
                    $"Your installation may be corrupted, please uninstall Installer and install it again.";
                throw new InstallerException(message);
            }

            // The executable path is fixed and not taken from the local configuration record
            // checked above.
            var exe = "C:\\Program Files\\DalviVia.net\\Installer.SelfUpdater\\Installer.exe";
            if (!File.Exists(exe))
            {
                var message = $"Self-Updater executable cannot be found. " +
                    $"Your installation may be corrupted, please uninstall Installer and install it again.";
                throw new InstallerException(message);
            }

            using var process = new Process();
            process.StartInfo.FileName = exe;
            process.StartInfo.WorkingDirectory = Path.GetDirectoryName(exe);
            // ArgumentList quotes each entry separately, so a channel containing spaces still
            // arrives as one argument.
            process.StartInfo.ArgumentList.Add("update");
            process.StartInfo.ArgumentList.Add("Installer");
            if (!string.IsNullOrEmpty(channel))
            {
                process.StartInfo.ArgumentList.Add("--channel");
                process.StartInfo.ArgumentList.Add(channel);
            }
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.EnableRaisingEvents = true;
            process.Start();
            // The delay honours ct, so cancelling throws TaskCanceledException instead of waiting
            // the full minute.
            await Task.Delay(TimeSpan.FromSeconds(60), ct);
        }

        /// <summary>
        /// Uninstalls one installed product, or with a null code each configured product in turn; a
        /// configured product that is not installed throws and stops the loop.
        /// </summary>
        public override async Task UninstallAsync(
            string? productCode,
            bool isServiceMode,
            CancellationToken ct)
        {
            if (productCode == null)
            {
                foreach (var code in _options.Products!)
                    await UninstallAsync(code, isServiceMode, ct);
                return;
            }

            Console.WriteLine($"Mode: {_options.Mode}");
            Console.WriteLine($"Product: {productCode}");

            var localProduct = _localConfiguration.InstalledProducts
                ?.FirstOrDefault(a => a.Code == productCode);

            // Only products with a local record can be uninstalled; that record is what
            // UninstallProductAsync receives.
            if (localProduct == null)
                throw new InstallerException($"Product \"{productCode}\" had not installed");

            Console.WriteLine($"Installed version: {localProduct.Version}");

            try
            {
                await UninstallProductAsync(localProduct, ct);
            }
            catch (Exception ex)
            {
                // The full exception is printed, then rethrown with throw;, which keeps its
                // original stack trace.
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Copies product packages from the cloud source into the offline source. With a null code
        /// it covers every configured product and every product already offline, each at its latest
        /// version.
        /// </summary>
        public override async Task MakeOfflineAsync(
            string? productCode,
            string? productVersion,
            string? channel,
            CancellationToken ct)
        {
            var offlineSource = _serviceProvider.GetRequiredService<OfflineBlobSource>();

            if (productCode == null)
            {
                var productCodes = new List<string>();
                if (_options?.Products != null)
                {
                    productCodes.AddRange(_options.Products);
                }

                var localProductCodes = await offlineSource.GetProductRefsAsync(ct);
                productCodes.AddRange(localProductCodes.Select(a => a.Code!));

                // Distinct removes codes that are both configured and already offline, so each is
                // processed once.
                foreach (var code in productCodes.Distinct())
                    await MakeOfflineAsync(code, null, channel, ct);
                return;
            }

            var cloudSource = _serviceProvider.GetRequiredService<CloudBlobSource>();

            Console.WriteLine($"Product: {productCode}");

            // The channel is passed as given, possibly null; unlike install and update there is no
            // "primary" default here.
            var productRef = await cloudSource.GetProductRefAsync(productCode, productVersion, channel, ct);
            if (productRef == null)
                throw new InstallerException($"The Product \" {productCode} \" could not be found");

            // Only for latest-version requests: an offline copy strictly newer than the cloud one
            // is kept, e.g. offline 1.5 against cloud 1.4 returns here, while equal versions are
            // rebuilt.
            if (productVersion == null)
            {
                var localProductRef = await offlineSource.GetProductRefAsync(productCode, null, null, ct);
                if (localProductRef != null && new Version(localProductRef.Version!) > new Version(productRef.Version!))
                {
                    Console.WriteLine($"Offline version is newer than cloud version");
                    return;
                }
            }

            try
            {
                await MakeOfflineProductAsync(productRef, ct);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Checks every blob of every offline product against its manifest; the first invalid blob
        /// throws, so later products go unchecked.
        /// </summary>
        public override async Task VerifyAsync(CancellationToken ct)
        {
            var offlineSource = _serviceProvider.GetRequiredService<OfflineBlobSource>();

            var productRefs = await offlineSource.GetProductRefsAsync(ct);
            // An empty offline source only prints a notice; the loop below then has nothing to do.
            if (productRefs.Count == 0) Console.WriteLine("Empty list");
            foreach (var productRef in productRefs)
            {
                Console.WriteLine($"Product: {productRef.Code}");
                Console.WriteLine($"Available: {productRef.Version}");

                var product = await offlineSource.GetProductAsync(productRef, ct);
                foreach (var blob in product.Blobs)
                {
                    Console.Write($"  {blob.Key}");
                    if (offlineSource.ValidateBlob(product, blob.Key, blob.Value))
                        Console.WriteLine($" - Ok");
                    else
                    {
                        Console.WriteLine($" - Error");
                        throw new InstallerException($"Offline installer corrupted. Run \"Make offline installer\" again");
                    }
                }

            }
        }

        /// <summary>
        /// Lists the feeds from GetFeeds with the code padded to 30 characters; the work is
        /// synchronous, so an already completed task is returned.
        /// </summary>
        public override Task FeedViewAsync(CancellationToken cancellationToken)
        {
            Console.WriteLine("Feeds:");
            Console.WriteLine($"  {"Name",-30} | Uri");
            foreach (var feed in GetFeeds())
                Console.WriteLine($"  {feed.Code,-30} | {feed.Uri}");

            return Task.CompletedTask;
        }

        #endregion

        #region IController 2.0

        /// <summary>
        /// Returns 1 when at least one checked product has a newer version on its channel and 0
        /// otherwise. With a null code every installed product is checked against the channel and
        /// version saved with it.
        /// </summary>
        public override async Task<int> CheckForUpdatesAsync(
            string? productCode,
            CancellationToken ct)
        {
            if (productCode == null)
            {
                if (_localConfiguration.InstalledProducts == null)
                {
                    Console.WriteLine($"Installed products could not be found");
                    return 0;
                }

                var needUpdate = new List<string>();
                foreach (var p in _localConfiguration.InstalledProducts)
                {
                    // A product no longer found in the source throws from
                    // CheckForUpdateProductAsync, ending the whole check.
                    if (await CheckForUpdateProductAsync(p.Code!, p.Channel!, p.Version!, ct))
                    {
                        needUpdate.Add($"\"{p.Code}\"");
                    }
                }

                if(needUpdate.Count > 0)
                {
                    // Singular and plural wording; the codes are already quoted and are joined
                    // with commas.
                    if(needUpdate.Count == 1)
                        Console.WriteLine($"An available update has been found for product {needUpdate.First()}");
                    else
                        Console.WriteLine($"Available updates found for products: {string.Join(", ", needUpdate)}");
                    return 1;
                }

                Console.WriteLine($"No updates available");
                return 0;
            }

            // A specific code must be installed locally, since its saved channel and version are
            // the comparison inputs.
            var product = _localConfiguration.InstalledProducts?.Where(p => p.Code == productCode).FirstOrDefault();
            if (product == null)
            {
                throw new InstallerException($"The Product \"{productCode}\" could not be found");
            }

            if (await CheckForUpdateProductAsync(product.Code!, product.Channel!, product.Version!, ct))
            {
                Console.WriteLine($"An available update has been found for product \"{product.Code}\"");
                return 1;
            }

            Console.WriteLine($"No updates available");
            return 0;
        }

        /// <summary>
        /// True only when the source's current version on the channel is strictly greater: 1.10
        /// beats 1.9, while 2.0 against 2.0 is false.
        /// </summary>
        private async Task<bool> CheckForUpdateProductAsync(
            string productCode,
            string channel,
            string version,
            CancellationToken ct)
        {
            var productRef = await _blobSource.GetProductRefAsync(productCode, null, channel, ct);
            if (productRef != null)
                return new Version(productRef.Version!) > new Version(version);
            else
                throw new InstallerException($"The Product \"{productCode}\" could not be found");

        }

        #endregion
    }
}
