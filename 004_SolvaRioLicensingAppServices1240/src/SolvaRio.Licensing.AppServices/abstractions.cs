/*
 * Contracts for the licensing application services. They cover delays, storage of license
 * containers per app and serial number, key lookup for product instance descriptors, and renewal
 * or hardware attachment against the license server. Storage items keep the client options used to
 * add them, so a renewal can be sent to the same server later.
 */
namespace SolvaRio.Licensing.AppServices;

using SolvaRio.Licensing.AppServices.Client;

using KeyHandlerOrAbsent = System.Collections.Generic.IReadOnlyDictionary<ProductInstanceDescriptor, KeyHandler>;

public interface ITimeProvider
{
    Task Delay( TimeSpan delay, CancellationToken ct, String aspect );
}

public interface ILicenseStorageBriefItem
{
    Guid SerialNumber { get; }

    DateTime? RenewedUtc { get; }

    string? ExpirationDate { get; }

    string? LicenseModel { get; }
}

/// <summary>
/// The full item carries the container and the renew options; the brief item exposes only summary
/// fields across all apps.
/// </summary>
public interface ILicenseStorageItem
{
    Guid SerialNumber { get; }

    LicenseContainer? Container { get; }

    LicenseClientOptions? RenewOptions { get; }

    DateTime? RenewedUtc { get; }
}

/// <summary>
/// The storage is disposable, so whoever creates it must dispose it.
/// </summary>
public interface ILicenseStorage : IDisposable
{
    IReadOnlyList<ILicenseStorageBriefItem> GetAll();

    IReadOnlyList<string> GetApps();

    IReadOnlyList<ILicenseStorageItem> GetAll( string app );

    IReadOnlyList<ILicenseStorageItem> GetAllOnline();

    ILicenseStorageItem Add( string app, Guid serialNumber, LicenseContainer container, LicenseClientOptions clientOptions );

    ILicenseStorageItem Update( string app, Guid serialNumber, LicenseContainer container );

    void Remove( string app, Guid serialNumber );

    IDisposable RegisterOnUpdate( Action<ILicenseStorage> action );
}

public interface ILicenseService
{
    /// <summary>
    /// Results come as a read-only map from descriptor to KeyHandler, so callers look up each
    /// requested descriptor in the map and do not rely on position.
    /// </summary>
    Task<KeyHandlerOrAbsent> GetKeyAsync( String app, IReadOnlyList<ProductInstanceDescriptor> descriptors, CancellationToken ct );

    Task<KeyHandlerOrAbsent> GetKeyFromStorageAsync( String app, IReadOnlyList<ProductInstanceDescriptor> descriptors, CancellationToken ct );
}

public interface ILicenseRenewClient
{
    Task<LicenseContainer> RenewAsync( Guid serialNumber, IReadOnlyCollection<ProductInstanceDescriptor> descriptors, LicenseClientOptions clientOptions = null, CancellationToken ct = default );

    Task<LicenseContainer> RenewSafeAsync( Guid serialNumber, IReadOnlyCollection<ProductInstanceDescriptor> descriptors, LicenseClientOptions clientOptions = null, CancellationToken ct = default );

    Task<HardwareAttachStatus> AttachAsync( Guid serialNumber, HardwareInfo hardwareInfo, LicenseClientOptions clientOptions = null, CancellationToken ct = default );
}
