/*
 * Product and feed operations offered to the installer front ends: initializing installers for a
 * channel, viewing, installing, updating, uninstalling, making offline copies, verifying, and
 * viewing, setting and deleting named feed URIs. Version and channel are nullable in most calls,
 * so callers may leave them unspecified.
 */
using SolvaRio.Installer.Model;

namespace SolvaRio.Installer;

public interface IController
{
    Task InitInstallersAsync(string channel, CancellationToken ct);
    Task ViewAsync(string productCode, string? productVersion, string? channel, CancellationToken ct);
    Task ViewAllAsync(string? channel, CancellationToken ct);
    Task<Product?> GetProductAsync(string productCode, string? productVersion, string? channel, CancellationToken ct);
    /// <summary>
    /// Besides the product, install takes optional module selections, property values, an
    /// executable to start when done and a required product.
    /// </summary>
    Task InstallAsync(string productCode, string? productVersion, string? channel, Dictionary<string, bool>? modules, Dictionary<string, string>? properties, string? exePathToStartOnCompleted, RequiredProduct? requiredProduct, CancellationToken ct);
    Task UpdateAsync(string? productCode, string? productVersion, string? channel, bool isServiceMode, string? exePathToStartOnCompleted, bool prepareUpdate, bool noDownload, CancellationToken ct);
    Task InstallOrUpdateKnownProductsAsync(CancellationToken ct);
    Task UninstallAsync(string productCode, bool isServiceMode, CancellationToken ct);
    Task MakeOfflineAsync(string productCode, string? productVersion, string? channel, CancellationToken ct);
    Task VerifyAsync(CancellationToken ct);
    Task FeedViewAsync(CancellationToken cancellationToken);
    Task FeedSetAsync(string name, Uri uri, CancellationToken cancellationToken);
    Task FeedDeleteAsync(string name, CancellationToken cancellationToken);
    Task<int> CheckForUpdatesAsync(string productCode, CancellationToken ct);
    bool CheckPortable(string? app);
}
