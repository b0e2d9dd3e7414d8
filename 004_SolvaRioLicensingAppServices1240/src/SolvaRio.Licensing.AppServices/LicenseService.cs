/*
 * Resolves a verified license key for each requested product descriptor of an app, escalating from
 * local storage to network renewal. GetKeyAsync verifies stored containers first and returns them
 * when all succeed. Otherwise it awaits renewal of the app's stored items and re-reads storage. If
 * keys still fail, it renews the storage's online items, adds them under the app and reads once
 * more. Every read pairs each key with its storage item so renewal times can be checked.
 */
namespace SolvaRio.Licensing.AppServices;

using SolvaRio.Licensing.Parser;
using KeyHandlerOrAbsent = System.Collections.Generic.IReadOnlyDictionary<ProductInstanceDescriptor, KeyHandler>;

public class LicenseService : ILicenseService
{
    public LicenseService(
        ILogger<LicenseService> logger,
        ILicenseStorage storage,
        IKeyStore keyStore,
        ILicenseRenewClient renewClient )
    {
        this._logger = logger;
        this._storage = storage;
        _keyStore = keyStore;
        this._renewClient = renewClient;
    }

    #region -- Fields & Properties --------------------------------------------

    private readonly ILogger<LicenseService> _logger;
    private readonly ILicenseStorage _storage;
    private readonly IKeyStore _keyStore;
    private readonly ILicenseRenewClient _renewClient;

    #endregion

    #region -- Methods --------------------------------------------------------

    /// <summary>
    /// Returns one entry per descriptor, failed ones included with their flags, so callers must
    /// check flags rather than presence. With an empty descriptor list All is true and Any is
    /// false, so an empty dictionary comes back with no renewal.
    /// </summary>
    public async Task<KeyHandlerOrAbsent> GetKeyAsync(
        String app,
        IReadOnlyList<ProductInstanceDescriptor> descriptors,
        CancellationToken ct )
    {
        /// Сначала получим ключи по дескрипторам продуктов и хардварных ключей из хранилища
        var keyOrAbsentDict = await GetKeyFromStorageInternalAsync( app, descriptors, ct );

        // Если есть валидные ключи для всех продуктов и срок просрочки куда-то ушёл -> вернем то что есть.
        // Концепция такая: если есть валдиный ключ, пусть он будет.
        // Ключи будут обновляться в фоне стремясь к бесконечности срока продления

        // Если все ключи успешные
        if( keyOrAbsentDict.All( static a => a.Value.Item1.Flags.IsSuccess() ) )
        {
            // Если есть ключи, срок продления которых просрочен
            if( keyOrAbsentDict.Values.Any( static a => (a.Item2!.RenewedUtc + TimeSpan.FromHours( 1 )) < DateTime.UtcNow ) )
                _ = ForceRenewAllAsync( app, descriptors, ct );

            // Reached when every key verified. If any item's RenewedUtc plus one hour is earlier
            // than now, renewal starts without being awaited: renewed at 10:00 and checked at
            // 11:30 gives 11:00 < 11:30. The current keys return at once while storage is
            // refreshed in the background.
            return keyOrAbsentDict.ToDictionary( static a => a.Key, static a => a.Value.Item1 );
        }

        /// Если есть неуспешные ключи из-за ошибок продления ключей (из-за истекшего срока или онлайн проверки) -> обновим всё принудительно  
        await ForceRenewAllAsync( app, descriptors, ct );

        // Renewal only rewrote containers in storage, so keys must be verified again to see its
        // effect.
        keyOrAbsentDict = await GetKeyFromStorageInternalAsync( app, descriptors, ct );

        /// Если после обновления есть неуспешные ключи -> то сделаем всё
        /// тоже принудительно, но только прогоним через онлайна хранилище
        if( keyOrAbsentDict.Any( static a => !a.Value.Item1.Flags.IsSuccess() ) )
        {
            await RentOnlineAsync( app, descriptors, ct );

            keyOrAbsentDict = await GetKeyFromStorageInternalAsync( app, descriptors, ct );
        }

        /// Псоле всех обновлений если остались неуспешные ключи -> то вернем как есть со статусами
        return keyOrAbsentDict.ToDictionary( static a => a.Key, static a => a.Value.Item1 );
    }

    /// <summary>
    /// Verification only: no renewal or network call, so stale or failed keys are returned as they
    /// are.
    /// </summary>
    public async Task<KeyHandlerOrAbsent> GetKeyFromStorageAsync(
        String app,
        IReadOnlyList<ProductInstanceDescriptor> descriptors,
        CancellationToken ct )
    {
        var keyOrAbsentDict = await GetKeyFromStorageInternalAsync( app, descriptors, ct );

        return keyOrAbsentDict.ToDictionary( static a => a.Key, static a => a.Value.Item1 );
    }

    Task<IReadOnlyDictionary<ProductInstanceDescriptor, (KeyHandler, ILicenseStorageItem?)>> GetKeyFromStorageInternalAsync(
        String app,
        IReadOnlyList<ProductInstanceDescriptor> descriptors,
        CancellationToken ct )
    {
        // Read once and shared by all descriptors; each descriptor re-verifies every item against
        // itself.
        var items = this._storage.GetAll( app );

        // Descriptors must be distinct, as ToDictionary throws on a duplicate key.
        var dict = descriptors.ToDictionary( static d => d, d =>
        {
            var itemsAndContainers = items
                .Where( static a => a.Container != null )
                .Select( a => (item: a, key: LicenseParser.VerifyProduct2( a.Container!, _keyStore, d )) )
                .ToList();

            // Storage order decides which item wins when several verify for the same descriptor.
            var successful = itemsAndContainers
                .FirstOrDefault( static a => a.key.Success );

            if( successful.item != null )
                return (
                    new KeyHandler( successful.item.SerialNumber, successful.item.Container!, successful.key.Key!, successful.key.Flags ),
                    successful.item );

            // Fallback keeps a hardware-bound key that parsed but failed, so its flags and serial
            // reach the caller instead of a bare WrongFormat.
            var withHardware = itemsAndContainers
                .FirstOrDefault( static a => a.key.Flags.HasFlag(LicenseFlags.Hardware) && !a.key.Flags.HasFlag(LicenseFlags.WrongFormat) );

            if( withHardware.item != null )
                return (
                    new KeyHandler( withHardware.item.SerialNumber, withHardware.item.Container!, withHardware.key.Key!, withHardware.key.Flags ),
                    withHardware.item );

            // Placeholder when no item matches: empty serial, no container or key, WrongFormat
            // flag and a null storage item.
            return (new KeyHandler( Guid.Empty, null, null, LicenseFlags.WrongFormat), (ILicenseStorageItem?)null);
        } );

        // All work here is synchronous; the result is wrapped in a completed task.
        return Task.FromResult<IReadOnlyDictionary<ProductInstanceDescriptor, (KeyHandler, ILicenseStorageItem?)>>( dict );
    }

    /// <summary>
    /// Renews every stored item of the app, not just those behind failed keys, and writes each new
    /// container back in place.
    /// </summary>
    async Task ForceRenewAllAsync(
        String app,
        IReadOnlyCollection<ProductInstanceDescriptor> descriptors,
        CancellationToken ct )
    {
        var items = this._storage.GetAll( app );

        foreach ( var item in items )
        {
            try
            {
                var container = await this._renewClient.RenewAsync( item.SerialNumber, descriptors, item.RenewOptions, ct );

                this._storage.Update( app, item.SerialNumber, container );
            }
            catch ( Exception e )
            {
                // A failure on one serial is logged and skipped so the others still renew;
                // cancellation thrown by RenewAsync is caught here as well.
                _logger.LogWarning( e, $"Error renew license {item.SerialNumber}" );
            }
        }
    }

    async Task RentOnlineAsync(
        String app,
        IReadOnlyList<ProductInstanceDescriptor> descriptors,
        CancellationToken ct )
    {
        // Online items are not filtered by app; each renewed one is then added to this app's
        // storage with its own renew options.
        var items = this._storage.GetAllOnline();

        foreach ( var item in items )
        {
            try
            {
                var container = await this._renewClient.RenewAsync( item.SerialNumber, descriptors, item.RenewOptions, ct );

                this._storage.Add( app, item.SerialNumber, container, item.RenewOptions );
            }
            catch ( Exception e )
            {
                _logger.LogWarning( e, $"Error renew license {item.SerialNumber}" );
            }
        }
    }

    #endregion
}
