/*
 * Base class for license controllers. It holds license storage, hardware info, the renew client
 * and the service provider, and derived classes implement the public commands. RenewAsync asks the
 * renew client for a new container for a serial number and stores the result with the storage's
 * Update. The request carries product-instance descriptors: for a "Floating" license, only this
 * machine's hardware. For any other model, one descriptor per installed product that has a
 * licensing code. If no product qualifies, it falls back to a single hardware-only descriptor.
 */
using SolvaRio.Extensions;
using SolvaRio.Licensing;
using SolvaRio.Licensing.AppServices;
using SolvaRio.Licensing.AppServices.Client;
using SolvaRio.Licensing.Hardware;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SolvaRio.Installer;

public abstract class BaseLicenseController : ILicenseController
{
    protected readonly ILicenseStorage _storage;
    protected readonly HardwareInfo _hardwareInfo;
    protected readonly ILicenseRenewClient _renewClient;
    private readonly IServiceProvider _serviceProvider;

    public abstract Task AddAsync(Guid serialNumber, CancellationToken ct);
    public abstract Task AddAsync(FileInfo file, CancellationToken ct);
    public abstract Task AttachAsync(Guid serialNumber, CancellationToken ct);
    public abstract Task RemoveAsync(Guid serialNumber, CancellationToken ct);
    public abstract Task RenewAllAsync(CancellationToken ct);
    public abstract Task RenewAsync(Guid serialNumber, CancellationToken ct);
    public abstract Task ViewAsync(CancellationToken ct);

    public BaseLicenseController(ILicenseStorage licenseStorage, HardwareInfo hardwareInfo, ILicenseRenewClient renewClient, IServiceProvider serviceProvider)
    {
        _storage = licenseStorage;
        _hardwareInfo = hardwareInfo;
        _renewClient = renewClient;
        _serviceProvider = serviceProvider;
    }

    protected async Task RenewAsync(ILicenseStorageItem item, CancellationToken ct)
    {
        IReadOnlyCollection<ProductInstanceDescriptor>? descriptors = null;
        // The model check compares the exact string "Floating", so case matters.
        if (item.Container.LicenseModel != "Floating")
        {
            descriptors = GetInstalledProductsDescriptors();
        }
        else
        {
            descriptors = new[] { new ProductInstanceDescriptor { Hardware = _hardwareInfo } };
        }

        var container = await _renewClient.RenewAsync(item.SerialNumber, descriptors, null, ct);
        _storage.Update(null, item.SerialNumber, container);
    }

    /// <summary>
    /// Never returns an empty collection: it falls back to a hardware-only descriptor when nothing
    /// is installed or no installed product has a licensing code.
    /// </summary>
    private IReadOnlyCollection<ProductInstanceDescriptor> GetInstalledProductsDescriptors()
    {
        // Resolves LocalConfiguration through a snapshot at call time rather than in the
        // constructor.
        var installedProducts = _serviceProvider.GetRequiredService<IOptionsSnapshot<LocalConfiguration>>().Value.InstalledProducts;
        if (installedProducts == null || installedProducts.Count == 0)
        {
            return new[] { new ProductInstanceDescriptor { Hardware = _hardwareInfo } };
        }
        var descriptors = new List<ProductInstanceDescriptor>();

        foreach (var product in installedProducts)
        {
            if (product.ProductCodeForLicensing != null)
                descriptors.Add(new ProductInstanceDescriptor
                {
                    Hardware = _hardwareInfo,
                    ProductCode = product.ProductCodeForLicensing,
                    ProductVersion = System.Version.Parse(product.Version)
                });
        }

        if (descriptors.Count == 0)
        {
            descriptors.Add(new ProductInstanceDescriptor { Hardware = _hardwareInfo });
        }

        return descriptors;
    }
}
